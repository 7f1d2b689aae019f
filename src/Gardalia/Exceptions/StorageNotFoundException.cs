namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when we can not connect to the StorageNode
    /// or when endpoint is not found
    /// </summary>
    public class StorageNotFoundException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public StorageNotFoundException() : base() { }
    }
}
