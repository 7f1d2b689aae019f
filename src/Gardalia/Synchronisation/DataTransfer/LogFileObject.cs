using System.IO;
using Gardalia.Communications;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.SocketClient;

namespace Gardalia.Synchronisation.DataTransfer
{
    /// <summary>
    /// Sends a zip of the logs: UploadLog carries the details, and once the server answers Success
    /// the zip goes over a data connection. The zip is a temporary file and is removed once sent.
    /// </summary>
    public class LogFileObject : DataTransferObject
    {
        private readonly LogDetails _details;
        private readonly string _path;

        public LogFileObject(IUserSession session, LogDetails details, string path)
            : base(session, path)
        {
            _details = details;
            _path = path;
        }

        public override SyncDirection Direction { get { return SyncDirection.Up; } }
        public override string DisplayName { get { return GetResourceString("LogFileObject_DisplayName", "Sending logs"); } }
        public override string LogName { get { return "LogFileObject"; } }
        public override string Path { get { return _path; } }
        public override long Size { get { return _details.LogsSize; } }

        public override Message Message
        {
            get
            {
                if (!System.IO.File.Exists(_path))
                    return null;
                Begin(0, Size);
                return new Message(MessageCode.UploadLog, _details);
            }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            bool whole = false;
            if (msg.Code == MessageCode.Success)
            {
                using (FileStream source = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    ThrottledStreamWrapper stream = OpenDataStream(new Message(MessageCode.UploadStream, _details), ReadMode.Write);
                    if (stream == null)
                        throw new TransmissionFailedException();
                    try
                    {
                        whole = Copy(source.Read, stream.Write, _details.LogsSize, null);
                    }
                    finally
                    {
                        stream.Close();
                        CloseDataStream();
                    }
                }
                if (whole)
                    System.IO.File.Delete(_path);
            }
            else
                LogEvent("Logs refused: {0}", msg.Code);
            Finish(whole, TransferFailedReason.Unknown);
            return true;
        }
    }
}
