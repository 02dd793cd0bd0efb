/*
 * Base exception for application errors; BugCatcher writes its message as JSON.
 */
namespace DorsaVex.Exceptions
{
    public class PrivovioException : Exception
    {
        public PrivovioException(string message) : base(message) {}
    }
}
