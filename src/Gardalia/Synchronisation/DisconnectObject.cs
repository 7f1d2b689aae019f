/*
 * Asks the server to disconnect through the SyncObject pipeline, sending a message with only the
 * Disconnect code and treating a dropped connection as the expected result rather than a failure.
 */
using System.Runtime.Remoting.Messaging;
using Gardalia.Communications;
using Gardalia.Interfaces;

using Gardalia.Objects;
using Gardalia.Objects.Threading;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Class to handle disconnecting from the server
    /// </summary>
    public class DisconnectObject : SyncObject
    {
        private const string LOGNAME = "DisconnectObject";

        #region Initialise
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session">Session</param>
        public DisconnectObject(IUserSession session)
            : base(session)
        {
        }
        #endregion // initialse

        #region syncobject implementations
        /// <summary>
        /// How to decorate transmission message
        /// </summary>
        public override Message Message { get { return new Message(MessageCode.Disconnect); } }
        public override string LogName { get { return LOGNAME; } }

        public override void TransmissionFail(FailureReason reason, string message)
        {
            // A terminated connection is what a disconnect should produce, so it is only logged as
            // "Disconnected"; any other reason still goes to the base failure handling.
            if (reason != FailureReason.ConnectionTerminated)
                base.TransmissionFail(reason, message);
            else
                LogEvent("Disconnected");
        }
        #endregion
    }
}
