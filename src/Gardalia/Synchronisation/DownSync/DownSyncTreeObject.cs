/*
 * Rebuilds the local tree under one file id by streaming item records from a transfer server and
 * creating each missing item locally. The comms layer drives it through TransmissionComplete. A
 * TransferServer reply moves the connection to that server and makes GetServerTime the next
 * message. The ServerTime reply starts a worker thread, sends RebuildTree and reads
 * length-prefixed records into a queue that the worker drains, with both threads sharing the queue
 * and folder map under one lock. After the worker exits, failed items get one more try here,
 * anything still failing is queued as separate create items, and the connection goes back to the
 * configured server.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;
using Gardalia.Interfaces;
using Gardalia.Communications;
using Gardalia.Objects;
using Gardalia.Objects.Threading;
using Gardalia.SocketClient;

namespace Gardalia.Synchronisation.DownSync
{
	
	
	public class DownSyncTreeObject : SyncObject, ICompletable
	{

        private const string LOGNAME = "DownSyncTreeObject";
		/// <summary>
		/// Set by Complete and waited on by WaitForFinish.
		/// </summary>
		private WaitObject _waitEvent;
		private string _fileid;
        public bool Success { get; private set; }
        private bool _timedout = false;
        private bool _sent = false;
        private bool _abort = false;
        /// <summary>
        /// Read by both the reader loop and the worker thread, and set by either Abort, so it is
        /// volatile.
        /// </summary>
        private volatile bool _aborted = false;
        private Message _msg;

        /// <summary>
        /// Records read but not yet created; it is also the lock and monitor object for the reader
        /// and the worker.
        /// </summary>
        private Queue<File> _toprocess = new Queue<File>();
        /// <summary>
        /// Folder records by id, matched case-insensitively, so CreateFile can create a parent
        /// whose own record is still waiting in the queue.
        /// </summary>
        private Dictionary<string, File> _folders = new Dictionary<string, File>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Tells the worker that no more records will arrive, so it exits once the queue is empty.
        /// </summary>
        private volatile bool _finished = false;

        private int _processed = 0;

        /// <summary>
        /// Items that could not be created; added to by the worker and by CreateFile, and read here
        /// only after the worker has stopped.
        /// </summary>
        private List<File> _Failed = new List<File>();

        public DownSyncTreeObject(IUserSession session, string fileid) : base(session)
        {
            _waitEvent = new WaitObject(false);
            _fileid = fileid;
            // The first message asks for a transfer server; TransferServer and ServerTime then
            // move the exchange on.
            _msg = new Message(MessageCode.GetTransferServer);
        }

        public override bool CanRequeue
        {
            get { return false; }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Sync; }
        }

        public override Message Message
        {
            get { return _msg; }
        }

        public bool TimedOut
        {
            get { return _timedout; }
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }

        public void Abort()
        {
            _abort = true;
            _aborted = true;
        }

        void ICompletable.Abort()
        {
            _aborted = true;
        }

        public override bool TransmissionComplete(Message msg)
        {
            // TransferServer returns false, while ServerTime and any other code return true.
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.ServerTime:
                    return ServerTime(msg);
                case MessageCode.TransferServer:
                    return TransferServer(msg);
            }
            return true;
        }

        private bool TransferServer(Message msg)
        {
            _msg = new Message(MessageCode.GetServerTime);
            // Only the first data entry is parsed for the server and port.
            TransferServer server = new TransferServer(msg.Data[0]);
            UpdateConnectionDetails(server.Server, server.Port);
            return false;
        }

        private bool ServerTime(Message msg)
        {
            ManualResetEvent wait = new ManualResetEvent(false);
            Thread t = new Thread(CreateThread);
            t.Start(wait);
            try
            {
                // Reads on this stream yield a sequence of records, each a two-byte length
                // followed by that many bytes of a serialised File.
                ThrottledStreamWrapper[] stream = SendAdditionalData(new Message(MessageCode.RebuildTree, new FileId(_fileid, IsBackup)), ReadMode.Read);
                byte[] buf = new byte[2];
                while (!_aborted)
                {
                    //figure out how many bytes to read
                    int read = stream[0].Read(buf, 0, 2);
                    if (read == 0) break;
                    // If only one byte of the length came back, the second byte is read into
                    // buf[1].
                    if (read != 2)
                    {
                        read = stream[0].Read(buf, 1, 1);
                        if (read == 0) break;
                    }
                    // BitConverter uses machine byte order, so on a little-endian machine the
                    // bytes 0x10 0x00 give 16; a negative length ends the read.
                    short len = BitConverter.ToInt16(buf, 0);
                    if (len < 0) break;
                    byte[] objbuf = new byte[len];
                    read = stream[0].Read(objbuf, 0, objbuf.Length);
                    // Keeps reading until the record is full; if the stream ends first, the check
                    // below stops the whole read.
                    while (read < objbuf.Length)
                    {
                        int cnt = stream[0].Read(objbuf, read, objbuf.Length - read);
                        if (cnt == 0) break;
                        read += cnt;
                    }
                    if (read != objbuf.Length) break;
                    File newObj = new File(objbuf);
                    // The folder map and queue change under one lock so the worker's lookups see
                    // every folder queued so far. A repeated folder id makes Dictionary.Add throw,
                    // which leads straight to the finally block.
                    lock (_toprocess)
                    {
                        if (newObj.Type == FileType.Folder) _folders.Add(newObj.Id, newObj);
                        _toprocess.Enqueue(newObj);
                        Monitor.Pulse(_toprocess);
                    }
                }
                _finished = true;
                lock (_toprocess)
                {
                    // PulseAll wakes a worker blocked in Monitor.Wait, so it sees the empty queue
                    // with _finished set and exits.
                    Monitor.PulseAll(_toprocess);
                }
                // The worker must have stopped before this thread touches _Failed.
                wait.WaitOne();
                if(!_aborted)
                {
                    LogEvent("Retrying the failed items");
                    // The copy is taken and the list cleared because CreateFile adds items back to
                    // _Failed when they fail again.
                    File[] reprocess = _Failed.ToArray();
                    _Failed.Clear();
                    foreach (File f in reprocess)
                    {
                        CreateFile(f);
                        _processed++;
                    }
                    //get each remaining item and add them to the comms queue for processing. It does not matter if these have been processed more than once - downsync object will figure stuff out
                    LogEvent("Moving final items to the comms queue for normal processing");
                    // Only items that failed on the retry are still here.
                    foreach (File f in _Failed)
                    {
                        if (f.Type == FileType.File)
                        {
                            SynchronisationHandler.QueueSyncItem(new SyncItem(new DownSyncFileCreateObject(_usersession, new FileId(f.Id, f.Backup))), false, false);
                        }
                        else
                        {
                            SynchronisationHandler.QueueSyncItem(new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(f.Id, f.Backup))), false, false);
                        }
                    }
                }
                Success = !_aborted;
                return true;
            }
            finally
            {
                // If an exception skipped the normal shutdown, the worker is still stopped and
                // awaited before its event is closed.
                if (!_finished)
                {
                    _finished = true;
                    lock (_toprocess)
                    {
                        Monitor.PulseAll(_toprocess);
                    }
                    wait.WaitOne();
                }
                wait.Close();
                // The connection goes back to the configured server whether the rebuild worked or
                // not.
                UpdateConnectionDetails(_usersession.Config.ServerAddress, _usersession.Config.ServerPort);
            }
            
        }

        private void CreateThread(object state)
        {
            // Takes records from the queue until _finished is set and the queue is empty, or until
            // abort. It sets the event in its finally block so ServerTime can stop waiting.
            ManualResetEvent wait = (ManualResetEvent)state;
            try
            {
                while (!_aborted)
                {
                    #region Deal with the queue
                    File q = null;
                    lock (_toprocess)
                    {
                        if (_toprocess.Count != 0) q = _toprocess.Dequeue();
                        else
                        {
                            if (_finished) break;
                            // The wait lasts at most five seconds. Whether it was signalled or
                            // timed out, the loop checks the queue, _finished and _aborted again.
                            if (Monitor.Wait(_toprocess, 5000)) continue;
                        }
                    }
                    #endregion
                    #region Process the file
                    if (q == null) continue;
                    try
                    {
                        CreateFile(q);
                    }
                    catch (Exception e)
                    {
                        LogEvent(e.ToString());
                        _Failed.Add(q);
                    }
                    _processed++;
                    #endregion
                }
                return;
            }
            catch (Exception e)
            {
                LogEvent(e.ToString());
                return;
            }
            finally
            {
                wait.Set();
            }
        }

        private void CreateFile(File f)
        {
            // Skips bad names and items that already exist. A missing parent is created first when
            // it is a known folder, and any other failure adds the item to _Failed.
            LogEvent("Processing file {0}", f.Id);
            if (!IsPlainName(f.Name))
            {
                LogEvent("Invalid item name for {0}, skipping", f.Id);
                return;
            }
            GardaliaFileData fd = _usersession.MetadataHandler.LoadFileData(f.Id);
            if (fd != null)
            {
                LogEvent("File already exists, skipping");
                return;
            }
            LogEvent("File does not exist on the client, checking parent {0}", f.ParentId);
            GardaliaFileData dir = _usersession.MetadataHandler.LoadFileData(f.ParentId);
            if (dir == null)
            {
                File parent;
                bool known;
                // If file A's parent folder B has no local data yet but B's record has been seen,
                // B is created first, then A.
                lock (_toprocess) known = _folders.TryGetValue(f.ParentId, out parent);
                if (known)
                {
                    //parent needs creating
                    CreateFile(parent);
                }
                else
                {
                    //processed already, but not created, an error has occurred. Save and retry
                    LogEvent("Parent not created yet, adding to failed list");
                    _Failed.Add(f);
                    return;
                }
            }
            // Loaded again because the recursive call may itself have failed and only added the
            // parent to _Failed.
            dir = _usersession.MetadataHandler.LoadFileData(f.ParentId);
            if (dir == null)
            {
                LogEvent("Parent not created yet, adding to failed list");
                _Failed.Add(f);
                return;
            }
            //check if name exists
            if (_usersession.MetadataHandler.FileExistsUnderParentId(f.ParentId, f.Name))
            {
                LogEvent("File already exists at this location, adding to failed list");
                _Failed.Add(f);
                return;
            }
            LogEvent("Creating file item {0}, {1} ({2})", f.Name, f.Id, f.Type);
            // The parent's metadata is not enough; its physical item must exist before the child
            // is created.
            if (_usersession.MetadataHandler.PhysicalItemExists(dir))
            {
                try
                {
                    // The second argument is true for files and false for folders.
                    _usersession.MetadataHandler.CreateNewFilesystemObject(f, f.Type == FileType.File);
                }
                catch (Exception e)
                {
                    LogEvent("Error creating file in DownSyncFileCreate:\r\n {0}", e.ToString());
                    _Failed.Add(f);
                    return;
                }
                return;
            }
            else
            {
                LogEvent("Physical parent does not exist, adding to failed list");
                _Failed.Add(f);
                return;
            }
            
        }

        private static bool IsPlainName(string name)
        {
            // "." and ".." would name the folder itself or its parent, and invalid file-name
            // characters are rejected as well.
            return !string.IsNullOrEmpty(name) && name != "." && name != ".."
                && name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
        }

        #region ICompletable implementation
        public void Complete()
        {
            _waitEvent.Set();
        }
        #endregion

        public void WaitForFinish(bool timeout)
        {
            // With a timeout, _timedout records whether TIMEOUT passed before Complete was called.
            if (timeout) _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            else _waitEvent.WaitOne();
            // A timeout is ignored once _sent is set, and the wait continues with no limit.
            if (_timedout && _sent)
            {
                _timedout = false;
                _waitEvent.WaitOne();
            }
        }
	}
}
