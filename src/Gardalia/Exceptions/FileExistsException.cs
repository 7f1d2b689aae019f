namespace Gardalia.Exceptions
{
    /// <summary>
    /// This exception is thrown when trying to create a file
    /// that already exists.
    /// </summary>
    public class FileExistsException : GardaliaException
    {
        private string _fileid;

        /// <summary>
        /// The File Id of the file being created
        /// </summary>
        public string FileId
        {
            get { return _fileid; }
        }

        /// <summary>
        /// The base message stays the default one; the id is kept only in FileId, and null is
        /// stored as given.
        /// </summary>
        public FileExistsException(string fileid)
        {
            _fileid = fileid;
        }
    }
}
