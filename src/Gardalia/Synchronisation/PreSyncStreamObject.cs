/*
 * Performs the initial bulk download of the file tree's metadata before normal syncing. The
 * exchange asks for the server time, stored as the presync time, then asks for a transfer server
 * and switches the connection to it, then requests the item count. On the count reply, the reading
 * thread parses length-prefixed File records from a stream and queues them, while a worker thread
 * started in PreSyncCount drains the queue and creates each item locally. Items whose parent
 * cannot be placed go to _Failed, are retried once after the stream ends, and any that still fail
 * are queued as ordinary down-sync create items. Afterwards the connection is pointed back at the
 * main server.
 */
namespace Gardalia.Synchronisation
{
	using System;
	using System.Collections.Generic;
	using System.Threading;

	using Gardalia.Communications;
	using Gardalia.Exceptions;
    using Gardalia.Interfaces;
	using Gardalia.Objects;
    using Gardalia.SocketClient;
    using Gardalia.Synchronisation.DownSync;

	public class PreSyncStreamObject : SyncObject, ICompletable
	{
        public const string LOGNAME = "PreSyncStreamObject";

        private Message _msg;
        /// <summary>
        /// Item total reported by the server; it is used only for progress and TotalItems.
        /// </summary>
        private long _count = 0;
        /// <summary>
        /// Items that could not be created yet. The worker thread adds to it while streaming, and
        /// the reading thread adds to it in the retry pass, which runs only after the worker has
        /// exited.
        /// </summary>
        private List<File> _Failed = new List<File>();
        private bool _aborted = false;
        private bool _timedout;
        /// <summary>
        /// Signalled by Complete and awaited in WaitForFinish. It is separate from the per-run
        /// threaddone event.
        /// </summary>
        private ManualResetEvent _waitEvent = new ManualResetEvent(false);
        private bool _success = false;

        #region Events
        /// <summary>
        /// OnCountReceived fires once with the server's count. OnItemCompleted fires with the
        /// running _processed total, from the worker thread during streaming and from the reading
        /// thread during the retry.
        /// </summary>
        public event Action<int> OnItemCompleted;
        public event Action<int> OnCountReceived;
        #endregion

        public int TotalItems
        {
            get
            {
                return (int)_count;
            }
        }

        public bool Success
        {
            get
            {
                return _success;
            }
        }

        /// <summary>
        /// Hand-off queue between the stream reader and the worker. It also serves as the lock and
        /// the Monitor wait/pulse object that guards _folders.
        /// </summary>
        Queue<File> _toprocess = new Queue<File>();
        /// <summary>
        /// Items read before the first File-type item, keyed by id without regard to case, so that
        /// a child can create its missing parent on demand.
        /// </summary>
        Dictionary<string, File> _folders = new Dictionary<string, File>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set once the reader stops queuing; the worker exits when it is set and the queue is
        /// empty.
        /// </summary>
        volatile bool _finished = false;
        private int _processed = 0;

        public PreSyncStreamObject(IUserSession session) : base(session)
        {
            _msg = new Message(MessageCode.GetServerTime);
        }

		public override bool CanRequeue
		{
			get
			{
				// Allowing this to be requeued would be a bad, bad, bad, bad idea.
				return false;
			}
		}

        public override SyncDirection Direction
        {
            get
            {
                return SyncDirection.Down;
            }
        }

        public override string DisplayName
        {
            get
            {
                return GetResourceString("PreSync_DisplayName", "Pre-Syncing");
            }
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }

        public override Message Message
        {
            get
            {
                return _msg;
            }
        }

        public bool TimedOut
        {
            get
            {
                return _timedout;
            }
        }

        public override bool TransmissionComplete(Message msg)
        {
            // The base handler runs first for every reply. Each step handler that returns false
            // has set a new _msg for the next step, and true ends the exchange.
            base.TransmissionComplete(msg);

            switch (msg.Code)
            {
                case MessageCode.ServerTime:
                    return ServerTime(msg);
                case MessageCode.TransferServer:
                    return TransferServer(msg);
                case MessageCode.PreSyncCount:
                    return PreSyncCount(msg);
            }
            return true;
        }

        private bool TransferServer(Message msg)
        {
            // The next request is set before the reply is parsed, and the connection is switched,
            // so the count and stream requests go to the transfer server named in the reply.
            _msg = new Message(MessageCode.GetPreSyncCount);

            TransferServer transferserver = new TransferServer(msg.Data[0]);

            UpdateConnectionDetails(transferserver.Server, transferserver.Port);

            return false;
        }

        private bool ServerTime(Message msg)
        {
            TimeStamp ts = new TimeStamp(msg.Data[0], true);
            _usersession.Config.PreSyncTime = ts.Index;
            _msg = new Message(MessageCode.GetTransferServer);
            return false;
        }

        private bool PreSyncCount(Message msg)
        {
            LongWrapper lw = new LongWrapper(msg.Data[0]);
            _count = lw.Value;
            if (OnCountReceived != null)
                OnCountReceived((int)_count);

            // The worker sets threaddone when it exits, which lets the reader wait for the queue
            // to drain before retrying failures.
            ManualResetEvent threaddone = new ManualResetEvent(false);
            // first stays true until the first File-type item arrives; every item read while it is
            // true is also recorded in _folders, and that File item itself is not.
            bool first = true;

            Thread createthread = new Thread(new ParameterizedThreadStart(CreateThread));
            createthread.Start(threaddone);

            try
            {
                // Only the first returned stream is read.
                ThrottledStreamWrapper[] streams = SendAdditionalData(new Message(MessageCode.GetPreSyncStream), ReadMode.Read);
                int read, ipbuffersize;
                byte[] buffer = new byte[2], ipbuffer;

                while (!_aborted)
                {
                    // Each record is a 2-byte length, read by BitConverter in machine byte order,
                    // followed by that many bytes of File data. A zero read means the server
                    // closed the stream after the last item.
                    read = streams[0].Read(buffer, 0, 2);
                    if (read == 0)
                    {
                        // Server has closed the stream due to no items left to send
                        break;
                    }
                    else if (read != 2)
                    {
                        // A one-byte read means the prefix arrived split, so the second byte is
                        // read into position 1.
                        read = streams[0].Read(buffer, 1, 1);
                        if (read == 0)
                        {
                            // Server has closed the stream due to no items left to send
                            break;
                        }
                    }

                    // Example: bytes 0x2C 0x01 on a little-endian machine give 300, so 300 bytes
                    // of record are read next.
                    ipbuffersize = BitConverter.ToInt16(buffer, 0);
                    ipbuffer = new byte[ipbuffersize];

                    read = streams[0].Read(ipbuffer, 0, ipbuffer.Length);
                    // Reads until the record is full; if the stream closes mid-record, the record
                    // stays short and the outer loop stops.
                    while (read < ipbuffer.Length)
                    {
                        int readnow;
                        readnow = streams[0].Read(ipbuffer, read, ipbuffer.Length - read);
                        if (readnow == 0)
                        {
                            // FD closed
                            break;
                        }
                        read += readnow;
                    }
                    if (read != ipbuffer.Length)
                    {
                        break;
                    }

                    File file = new File(ipbuffer);
                    if (file.Type == FileType.File)
                    {
                        // The first item will be the root of the sync set
                        if (first)
                        {
                            first = false;
                        }
                    }
                    // Queuing under the lock and pulsing wakes the worker if it is waiting on an
                    // empty queue.
                    lock (_toprocess)
                    {
                        if (first)
                            _folders.Add(file.Id, file);
                        _toprocess.Enqueue(file);
                        Monitor.Pulse(_toprocess);
                    }
                }

                // Marks the end of input and wakes the worker so it drains the rest and exits
                // rather than waiting out its 5-second poll.
                _finished = true;
                lock (_toprocess)
                {
                    Monitor.PulseAll(_toprocess);
                }

                // The retry must not start until the worker has stopped, because both touch
                // _Failed and _processed.
                threaddone.WaitOne();

                // Attempt to create the failed ones again
                if (!_aborted)
                {
                    LogEvent("Retrying the failed items");
                    // The list is copied and cleared first because CreateFile adds any item that
                    // still cannot be created back into _Failed.
                    File[] failed = _Failed.ToArray();
                    _Failed.Clear();
                    foreach (var item in failed)
                    {
                        CreateFile(item);
                        _processed++;
                        if (OnItemCompleted != null)
                            OnItemCompleted(_processed);
                    }
                    LogEvent("Moving final items to the comms queue for normal processing");
                    // Move any remaining out to the comms queue to be sorted out later
                    foreach (var item in _Failed)
                    {
                        // Items that failed the retry go to the normal queue: File items as file
                        // creates, and every other type as folder creates.
                        if(item.Type == FileType.File)
                        {
                            SynchronisationHandler.QueueSyncItem(new SyncItem(new DownSyncFileCreateObject(_usersession, new FileId(item.Id, item.Backup))), false, false);
                        }
                        else
                        {
                            SynchronisationHandler.QueueSyncItem(new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(item.Id, item.Backup))), false, false);
                        }
                    }
                }

                // Success is false whenever Abort was called, even if every item was created.
                _success = !_aborted;

                return true;
            }
            finally
            {
                // This branch is reached without _finished when reading threw. The worker is still
                // released and awaited so it does not outlive the call.
                if (!_finished)
                {
                    _finished = true;
                    lock (_toprocess)
                    {
                        Monitor.PulseAll(_toprocess);
                    }

                    threaddone.WaitOne();
                }
                threaddone.Close();

                // Change this back to the main server now we're done with the transfer one
                UpdateConnectionDetails(_usersession.Config.ServerAddress, _usersession.Config.ServerPort);
            }
        }

        private void CreateThread(object state)
        {
            // Takes one item at a time under the lock and creates it outside the lock, so the
            // reader can keep queuing meanwhile.
            ManualResetEvent done = (ManualResetEvent)state;
            try
            {
                while (!_aborted)
                {
                    File file = null;
                    lock (_toprocess)
                    {
                        if (_toprocess.Count != 0)
                            file = _toprocess.Dequeue();
                        else
                        {
                            if (_finished)
                            {
                                break;
                            }
                            // On an empty queue the worker waits up to 5 seconds for a pulse.
                            // Either way the loop runs again and rechecks _aborted, the queue and
                            // _finished.
                            if (Monitor.Wait(_toprocess, 5000))
                            {
                                continue;
                            }
                        }
                    }
                    if (null == file)
                    {
                        continue;
                    }
                    CreateFile(file);
                    _processed++;
                    if (OnItemCompleted != null)
                        OnItemCompleted(_processed);
                }
            }
            catch (Exception e)
            {
                // Any exception stops the whole presync through Abort, which also ends the reader
                // loop.
                LogEvent("Fatal error presyncing - " + e.ToString());
                Abort();
            }
            finally
            {
                // Always signalled, so the reader's wait on threaddone returns even after an
                // error.
                done.Set();
            }
        }

        /// <summary>
        /// Creates one item's metadata and filesystem object, placing its parent first when needed.
        /// Items already present are skipped. Items whose parent is missing, whose name is already
        /// taken under that parent, or whose parent has no physical item are added to _Failed.
        /// </summary>
        private void CreateFile(File f)
        {
            LogEvent("Processing file {0}", f.Id);
            // Does this file already exist?
            GardaliaFileData ldfdchild = _usersession.MetadataHandler.LoadFileData(f.Id);
            if (null != ldfdchild)
            {
                LogEvent("File already exists, skipping");
                return;
            }

            // Do we have this parent in our metadata?
            LogEvent("File does not exist on the client, checking parent {0}", f.ParentId);
            GardaliaFileData parent = _usersession.MetadataHandler.LoadFileData(f.ParentId);
            if (null == parent)
            {
                // We don't have the parent, is it in our folder list?
                File parentfolder;
                bool found;
                lock (_toprocess)
                {
                    // _folders is read under the same lock the reader uses to add to it.
                    found = _folders.TryGetValue(f.ParentId, out parentfolder);
                }
                // The recursive call creates the known parent folder, and through the same path
                // any of its own missing ancestors that are in _folders, before this item.
                if (found)
                {
                    // it is, create it.
                    CreateFile(parentfolder);
                }
                else
                {
                    // We should have the folders created already, so lets add
                    // this to our retry list and hope we have it down the line.
                    LogEvent("Parent not created yet, adding to failed list");
                    _Failed.Add(f);
                    return;
                }
            }

            // Just in case
            parent = _usersession.MetadataHandler.LoadFileData(f.ParentId);
            // The parent is reloaded because the recursive call may have created it, or may have
            // put it in _Failed instead.
            if (null == parent)
            {
                // We don't have the parent.
                LogEvent("Parent not created yet, adding to failed list");
                _Failed.Add(f);
            }
            else if (_usersession.MetadataHandler.FileExistsUnderParentId(f.ParentId, f.Name))
            {
                // Already exists at the same location (SQL is checked case insensitively)
                LogEvent("File already exists at this location, adding to failed list");
                _Failed.Add(f);
            }
            else
            {
                LogEvent("Creating file item {0}, {1} ({2})", f.Name, f.Id, f.Type);
                // We should be able to create it now, so do it 
                if (_usersession.MetadataHandler.PhysicalItemExists(parent))
                {
                    try
                    {
                        // The second argument is true only for File items and false for folders
                        // and every other type.
                        _usersession.MetadataHandler.CreateNewFilesystemObject(f, (f.Type == FileType.File));
                    }
                    catch (Exception e)
                    {
                        LogEvent("Error creating file in DownSyncFileCreate:\r\n {0}", e.ToString());
                        _Failed.Add(f);
                    }
                }
                else
                {
                    // parent physical item doesn't exist, so we are no longer synced.
                    LogEvent("Physical parent does not exist, adding to failed list");
                    _Failed.Add(f);
                }
            }
        }

        public void Complete()
        {
            _waitEvent.Set();
        }

        public void WaitForFinish(bool timeout)
        {
            // TimedOut reports whether TIMEOUT passed before Complete was called; without a
            // timeout the wait has no limit.
            if (timeout)
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            else
                _waitEvent.WaitOne();            
        }

        public void Abort()
        {
            // Only sets a flag. The reader and worker loops check it between items, so an item
            // already being processed finishes first.
            _aborted = true;
        }
	}
}
