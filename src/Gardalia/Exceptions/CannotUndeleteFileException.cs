namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when trying to undelete a file
    /// </summary>
    public class CannotUndeleteFileException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public CannotUndeleteFileException() : base() { }
    }
}
