/*
 * Exception for refused operations, which BugCatcher answers with HTTP 403.
 */
namespace DorsaVex.Exceptions
{
    public class ForbiddenException : Exception
    {
        public ForbiddenException(string message) : base(message) { }
    }
}
