using System;
using System.IO;
using Gardalia.Interfaces;
using Gardalia.SocketClient;

namespace Gardalia.Synchronisation.DataTransfer
{
    /// <summary>
    /// The part every file data transfer shares: its progress and speed, the abort flags that the
    /// queues set and read, and the finished event, which is raised once per attempt however the
    /// attempt ends. A soft abort without requeue, and a hard abort, send the item to the back of
    /// its queue; a soft abort with requeue puts it back by priority.
    /// </summary>
    public abstract class DataTransferObject : SyncObject, IDataTransferObject
    {
        protected const int BUFFER_SIZE = (int)IDownloadHandler.CHUNK_SIZE;

        private volatile bool _softaborted;
        private volatile bool _hardaborted;
        private volatile bool _finished = true;
        private bool _completed;
        private long _position;
        private long _startposition;
        private long _totalsize;
        private DateTime _started;
        private ThrottledStreamWrapper _stream;

        public event ProgressChangedDelegate ProgressChanged;
        public event TransferFinishedDelegate TransferFinished;

        protected DataTransferObject(IUserSession session, string id)
            : base(session, id)
        {
        }

        public abstract string Path { get; }
        public abstract long Size { get; }

        public long TotalSize { get { return _totalsize > 0 ? _totalsize : Size; } }
        public long CurrentPosition { get { return _position; } }
        public bool IsPartialTransfer { get { return _startposition > 0; } }
        public bool Aborted { get { return _softaborted || _hardaborted; } }
        public bool SoftAborted { get { return _softaborted; } }
        public bool HardAborted { get { return _hardaborted; } }

        public int PercentComplete
        {
            get { return TotalSize <= 0 ? (_completed ? 100 : 0) : (int)(_position * 100 / TotalSize); }
        }

        public double CurrentBps
        {
            get
            {
                double seconds = (DateTime.Now - _started).TotalSeconds;
                return seconds <= 0 ? 0 : (_position - _startposition) / seconds;
            }
        }

        public void SoftAbort(bool requeue)
        {
            if (requeue)
                _softaborted = true;
            else
                _hardaborted = true;
        }

        public void HardAbort(bool fromFilesystem)
        {
            _hardaborted = true;
        }

        public void ResetAbortFlag()
        {
            _softaborted = false;
            _hardaborted = false;
        }

        public void Fail(TransferFailedReason reason)
        {
            Finish(false, reason);
        }

        public void UpdateStream(long throttleBytes)
        {
            ThrottledStreamWrapper stream = _stream;
            if (stream != null)
                stream.SetMaxBPS(throttleBytes);
        }

        /// <summary>
        /// Starts an attempt: the finished event may be raised again from here on.
        /// </summary>
        protected void Begin(long position, long totalsize)
        {
            _finished = false;
            _completed = false;
            _startposition = _position = position;
            _totalsize = totalsize;
            _started = DateTime.Now;
        }

        protected void Finish(bool didcomplete, TransferFailedReason reason)
        {
            if (_finished)
                return;
            _finished = true;
            _completed = didcomplete;
            if (didcomplete)
                _position = TotalSize;
            if (TransferFinished != null)
                TransferFinished(this, didcomplete, reason);
        }

        /// <summary>
        /// Copies count bytes, or to the end of the source when count is negative, raising the
        /// progress event on the way. Each block read is handed to onblock before it is written.
        /// Returns false when an abort stopped the copy.
        /// </summary>
        protected bool Copy(Func<byte[], int, int, int> read, Action<byte[], int, int> write, long count, Action<byte[], int> onblock)
        {
            byte[] buffer = new byte[BUFFER_SIZE];
            while (count != 0)
            {
                if (Aborted)
                    return false;
                int wanted = count < 0 || count > buffer.Length ? buffer.Length : (int)count;
                int read_ = read(buffer, 0, wanted);
                if (read_ <= 0)
                {
                    if (count > 0)
                        throw new EndOfStreamException("Transfer ended " + count + " bytes short");
                    break;
                }
                if (onblock != null)
                    onblock(buffer, read_);
                write(buffer, 0, read_);
                _position += read_;
                if (count > 0)
                    count -= read_;
                if (ProgressChanged != null)
                    ProgressChanged(this);
            }
            return true;
        }

        /// <summary>
        /// Opens the data connection for msg and keeps it for the throttle until it is closed.
        /// </summary>
        protected ThrottledStreamWrapper OpenDataStream(Communications.Message msg, Communications.ReadMode mode)
        {
            ThrottledStreamWrapper[] streams = SendAdditionalData(msg, mode);
            if (streams == null || streams.Length == 0)
                return null;
            _stream = streams[0];
            return _stream;
        }

        protected void CloseDataStream()
        {
            _stream = null;
            CloseDataPort();
        }
    }
}
