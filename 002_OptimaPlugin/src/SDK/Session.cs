/*
 * Holds a dynamic login and the session it creates, for subclasses.
 */
namespace OptimaPlugin.SDK
{
    public class Session
    {
        protected dynamic Login { get; private set; }
        protected dynamic Sesja  { get; private set; }
        public Session(dynamic login)
        {
            Login = login;
            // Resolved at runtime, so a login without CreateSession fails only here.
            Sesja = Login.CreateSession();
        }
    }
}
