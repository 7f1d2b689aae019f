namespace Gardalia.Exceptions
{
    /// <summary>
    /// This exception is thrown when trying to add a new storage path that already exists
    /// </summary>
    public class StoragePathExistsException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public StoragePathExistsException() : base() { }
    }
}
