namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when a share cannot be found
    /// </summary>
    public class ShareNotFoundException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public ShareNotFoundException() : base() { }
    }
}
