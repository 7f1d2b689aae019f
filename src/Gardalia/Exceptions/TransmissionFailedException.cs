namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown wien the download/upload fails
    /// </summary>
    public class TransmissionFailedException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public TransmissionFailedException() : base()
        {

        }
    }
}
