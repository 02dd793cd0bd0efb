/*
 * PrivovioException thrown by document processing when the request body is null.
 */
namespace DorsaVex.Exceptions
{
    public class NullBodyRequestException : PrivovioException
    {
        public NullBodyRequestException(string message) : base(message) {}
    }
}
