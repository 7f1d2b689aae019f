using System.Collections;

namespace Gardalia.Mac
{
    /// <summary>
    /// An action the native host sends. The dispatcher fills parameters with the typed values the
    /// subclass unboxes, then calls one of the four Execute members.
    /// </summary>
    public abstract class Command
    {
        protected Hashtable parameters = new Hashtable();

        public Hashtable Parameters { get { return parameters; } }

        public abstract int Execute();

        public virtual string ExecuteStringResponse()
        {
            return "Unimplemented";
        }

        public virtual string[] ExecuteArrayResponse()
        {
            return null;
        }

        public virtual object ExecuteObjectResponse()
        {
            return null;
        }
    }
}
