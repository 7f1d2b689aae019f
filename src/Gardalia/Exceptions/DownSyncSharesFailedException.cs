namespace Gardalia.Exceptions
{
    /// <summary>
    /// The exception thrown when downsync of shares fails
    /// </summary>
    public class DownSyncSharesFailedException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public DownSyncSharesFailedException()
            : base() { }
    }
}
