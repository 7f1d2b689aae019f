/*
 * Exception carrying an integer ErrorCode; the shorter constructors chain downward, so the
 * parameterless form yields code 0 and an empty message.
 */
namespace Gardalia.Exceptions
{
    public class FilesystemException : GardaliaException
    {
        public int ErrorCode { get; private set; }
        public FilesystemException() : this(0) { }
        public FilesystemException(int errorCode) : this(errorCode, string.Empty) { }
        public FilesystemException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
    }
}
