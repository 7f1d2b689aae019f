namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown during by tcpaware connection classes doing a handover from https to tcp
    /// </summary>
    public class HandshakeException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public HandshakeException() : base() { }
    }
}
