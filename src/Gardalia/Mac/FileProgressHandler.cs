using Gardalia.Interfaces;

namespace Gardalia.Mac
{
    /// <summary>
    /// The progress of a host action on files (make online or local, queue for upload), reported
    /// to the host under the identifier the host gave the action.
    /// </summary>
    public class FileProgressHandler : IFileProgress
    {
        private readonly int _identifier;

        public FileProgressHandler(int identifier)
        {
            _identifier = identifier;
        }

        public void SetFilename(string name)
        {
            ResponseHandler.ResponseStart(ResponseType.eFileProgressSetFilename, 0);
            ResponseHandler.ResponseSetIntArgument("identifier", _identifier);
            ResponseHandler.ResponseSetArgument("filename", name);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }

        public void CloseForm()
        {
            ResponseHandler.ResponseStart(ResponseType.eFileProgressClose, 0);
            ResponseHandler.ResponseSetIntArgument("identifier", _identifier);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }
    }
}
