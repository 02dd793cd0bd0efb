/*
 * PrivovioException thrown when incoming JSON cannot become a usable document.
 */
namespace DorsaVex.Exceptions
{
    public class ObjectMappingException : PrivovioException
    {
        public ObjectMappingException(string message) : base(message) { }
    }
}
