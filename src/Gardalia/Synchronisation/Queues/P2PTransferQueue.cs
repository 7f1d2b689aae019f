/*
 * Runs one background thread that takes queued synchronisation objects one at a time, priority
 * list first, and sends each as a direct peer transfer. Uploads that peers request run on the
 * caller's thread and are tracked in a separate list. Download state (_queue, _priority, _current,
 * _ispriority) is guarded by _downloadsyncroot and upload state by _uploadsyncroot. Start must
 * come before items are added, because it creates the wait object, and items added while not
 * running are completed at once instead of queued. Stop aborts active transfers, completes and
 * drops the normal queue, reports those ids as dirty and waits up to five seconds for the thread.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Objects.Threading;
using Gardalia.Synchronisation.DataTransfer;
using Gardalia.Communications;
using Gardalia.SocketClient;
using Gardalia.Mac;

#endregion

namespace Gardalia.Synchronisation.Queues
{
    /// <summary>
    /// Raised after items are added, aborted or finished; handlers read the counts back from the
    /// sender.
    /// </summary>
    public delegate void P2PQueueCountChangedEvent(P2PTransferQueue sender);

    public class P2PTransferQueue : IRunnable
    {
        public const int MAXUPLOADS = 3;

        public event SyncingLanTransferItemEvent OnBeginDownloadItem;
        public event SyncingLanTransferItemEvent OnEndDownloadItem;
        public event SyncingLanTransferItemEvent OnBeginUploadItem;
        public event SyncingLanTransferItemEvent OnEndUploadItem;

        public event P2PQueueCountChangedEvent OnQueueCountChanged;

        /// <summary>
        /// Supplies logging, the coordinator used for id and path conflict checks, the metadata
        /// handler and the synchronisation handler.
        /// </summary>
        private IUserSession _usersession;

        #region Threading

        private bool _running = false;
        private Thread _thread;
        /// <summary>
        /// Signalled by AddItem, AddItemNext and Stop to wake the worker; created in Start and
        /// closed at the end of Stop.
        /// </summary>
        private WaitObject _waitEvent;
        /// <summary>
        /// The lists are synchronized wrappers, but multi-step operations still take the sync
        /// roots, since the wrapper only protects single calls.
        /// </summary>
        private ArrayList _queue;
        private ArrayList _priority;
        private ArrayList _uploads;
        /// <summary>
        /// Item the worker is sending, or null between items; only assigned under
        /// _downloadsyncroot.
        /// </summary>
        private IDirectTransferObject _current;
        #endregion

        private object _downloadsyncroot = new object();
        private object _uploadsyncroot = new object();

        #region Properties

        /// <summary>
        /// True while _current came from the priority list, so AddItemNext does not interrupt one
        /// priority item for another.
        /// </summary>
        private bool _ispriority;

        public P2PTransferQueue(IUserSession session)
        {
            _usersession = session;
            _queue = ArrayList.Synchronized(new ArrayList());
            _priority = ArrayList.Synchronized(new ArrayList());
            _uploads = ArrayList.Synchronized(new ArrayList());
        }

        public bool Running
        {
            get { return _running; }
        }

        /// <summary>
        /// Only checked at the top of each worker loop, so a transfer already running is not
        /// stopped by pausing.
        /// </summary>
        private bool _paused;

        public bool Paused
        {
            get => _paused;
            set => _paused = value;
        }

        /// <summary>
        /// Changed with Interlocked in DownloadData and counts uploads from entry to exit,
        /// including ones that fail before reaching _uploads.
        /// </summary>
        private int _uploadcount = 0;

        public int UploadCount
        {
            get { return _uploadcount; }
        }

        public int ItemCount
        {
            // Counts the running item as one: with a current item, 2 priority and 5 normal items
            // the result is 8.
            get { lock (_downloadsyncroot) { return _priority.Count + _queue.Count + (_current == null ? 0 : 1); } }
        }

        public IDataTransferObject CurrentTransfer
        {
            get { return _current; }
        }

        public ArrayList Uploads
        {
            // Returns a copy so callers can enumerate while uploads are added or removed on other
            // threads.
            get { lock (_uploadsyncroot) { return (ArrayList)_uploads.Clone(); } }
        }
        #endregion

        #region Events
        public event Action<bool> OnComplete;
        #endregion

        /// <summary>
        /// Copies from the front of the normal queue only; priority items and the current item are
        /// not included, and a count larger than the queue is clamped to its length.
        /// </summary>
        public SyncObject[] GetItems(int count)
        {
            SyncObject[] objects;
            lock (_downloadsyncroot)
            {
                objects = new SyncObject[_queue.Count >= count ? count : _queue.Count];
                _queue.CopyTo(0, objects, 0, objects.Length);
            }

            return objects;
        }

        /// <summary>
        /// Serves one peer request on the calling thread: data[0] is parsed for the file id, the
        /// upload is listed while P2PUpload.Send runs, and its result is returned. Any exception is
        /// logged and gives false. The stream is closed in every case, so the caller must not use
        /// it afterwards.
        /// </summary>
        public bool DownloadData(byte[][] data, ref Stream stream, PeerInfo peer)
        {
            Interlocked.Increment(ref _uploadcount);

            try
            {
                DownloadDetails d = new DownloadDetails(data[0]);
                P2PUpload p2P = new P2PUpload(_usersession, data, d.FileId, stream, peer);
                lock (_uploadsyncroot)
                {
                    _uploads.Add(p2P);
                }
                if (OnBeginUploadItem != null)
                    OnBeginUploadItem(this, p2P);
                // This inner finally removes the upload and raises the end event even when Send
                // throws; the outer catch then logs the exception.
                try
                {
                    return p2P.Send();
                }
                finally
                {
                    lock (_uploadsyncroot)
                    {
                        _uploads.Remove(p2P);
                    }
                    if (OnEndUploadItem != null)
                        OnEndUploadItem(this, p2P);
                }

            }
            catch (Exception e)
            {
                _usersession.LogEvent(this, e.ToString());
                return false;
            }
            finally
            {
                Interlocked.Decrement(ref _uploadcount);
                stream.Close();
            }
        }

        /// <summary>
        /// Duplicates, found by Contains, are not queued again, but the count-changed event is
        /// still raised.
        /// </summary>
        public void AddItem(SyncObject obj)
        {
            if (!_running)
            {
                if (obj is ICompletable) ((ICompletable)obj).Complete();
                return;
            }

            lock (_downloadsyncroot)
            {
                if (!_queue.Contains(obj))
                {
                    _queue.Add(obj);
                    _waitEvent.Set();
                }
            }
            if (OnQueueCountChanged != null)
                OnQueueCountChanged(this);
        }

        /// <summary>
        /// Has no duplicate check. If a normal item is running it is soft-aborted so the worker
        /// reaches the new priority item next.
        /// </summary>
        public void AddItemNext(SyncObject obj)
        {
            if (!_running)
            {
                if (obj is ICompletable) ((ICompletable)obj).Complete();
                return;
            }

            lock (_downloadsyncroot)
            {
                _priority.Add(obj);
                _waitEvent.Set();

                if (!_ispriority && _current != null)
                    _current.SoftAbort(true);
            }
            if (OnQueueCountChanged != null)
                OnQueueCountChanged(this);
        }

        /// <summary>
        /// The current download with a matching id is soft-aborted, while only the first matching
        /// upload is hard-aborted. Queued items with that id stay queued.
        /// </summary>
        public void Abort(string uniqueidentifier, bool fromFilesystem)
        {
            lock (_downloadsyncroot)
            {
                if (_current != null && ((ICommunicationObject)_current).UniqueIdentifier == uniqueidentifier)
                    _current.SoftAbort(true);
            }
            lock (_uploadsyncroot)
            {
                foreach (P2PUpload up in _uploads)
                {
                    if (up.ID == uniqueidentifier)
                    {
                        up.HardAbort(fromFilesystem);
                        break;
                    }
                }
            }

            if (OnQueueCountChanged != null)
                OnQueueCountChanged(this);
        }

        /// <summary>
        /// Matches by case-insensitive prefix over path.Length characters, so "C:\Data" matches
        /// "c:\data\file.txt" and also "C:\Database". Every matching upload is hard-aborted, not
        /// only the first.
        /// </summary>
        public void AbortByPath(string path, bool fromFilesystem)
        {
            lock (_downloadsyncroot)
            {
                if (_current != null && _current.Path != null &&
                    String.Compare(_current.Path, 0, path, 0, path.Length, true) == 0)
                {
                    _current.HardAbort(fromFilesystem);
                }
            }

            lock (_uploadsyncroot)
            {
                foreach (P2PUpload up in _uploads)
                {
                    if (String.Compare(up.Path, 0, path, 0, path.Length, true) == 0)
                    {
                        up.HardAbort(fromFilesystem);
                    }
                }
            }

            if (OnQueueCountChanged != null)
                OnQueueCountChanged(this);
        }

        /// <summary>
        /// Index order is the current item (if any), then priority items, then the normal queue.
        /// Example: current set, 2 priority items, index 3 becomes 2, which is past the priority
        /// list, so _queue[0] is returned.
        /// </summary>
        public SyncObject GetItemAt(int index)
        {
            lock (_downloadsyncroot)
            {

                if (_current != null)
                {
                    if (index == 0) return _current as SyncObject;
                    index--;
                }

                if (_priority.Count > index)
                    return _priority[index] as SyncObject;

                if (_queue.Count + _priority.Count > index)
                    return _queue[index - _priority.Count] as SyncObject;

                return null;
            }
        }

        #region Synchronising

        private void ThreadProc()
        {
            Facade.ThreadSetName("P2P Transfer Queue");
            try
            {
                while (_running)
                {
                    // The 15 second timeout makes the loop recheck _running and Paused even when
                    // nothing signals.
                    _waitEvent.WaitOne(15000, false);

                    // Stop paused queue from processing
                    if (Paused || (_queue.Count == 0 && _priority.Count == 0))
                    {
                        // Resetting keeps the loop from spinning on a stale signal while paused or
                        // empty; it then sleeps until the next add or the timeout.
                        _waitEvent.Reset();
                        continue;
                    }

                    SyncObject o = null;
                    lock (_downloadsyncroot)
                    {
                        if (_priority.Count > 0)
                        {
                            o = _priority[0] as SyncObject;
                            _priority.RemoveAt(0);
                            _ispriority = true;
                        }
                        else if (_queue.Count > 0)
                        {
                            o = _queue[0] as SyncObject;
                            _queue.RemoveAt(0);
                        }
                        // Set to null when the item is not an IDirectTransferObject; such an item
                        // is then skipped, though the finally block still raises the end events.
                        _current = o as IDirectTransferObject;
                    }

                    if (o == null)
                    {
                        continue;
                    }

                    try
                    {
                        if (!(o is IDirectTransferObject))
                        {
                            continue;
                        }
                        // When the id is in use or the path is locked for writing, the item is
                        // passed to ReQueue instead of being sent now.
                        if (_usersession.Coordinator.IsIdInUse(o.UniqueIdentifier) ||
                            _usersession.Coordinator.IsPathLockedForWriting(((IDataTransferObject)o).Path))
                        {
                            o.ReQueue();
                            continue;
                        }

                        if (OnBeginDownloadItem != null)
                            OnBeginDownloadItem(this, o);

                        ((IDataTransferObject)o).ResetAbortFlag();
                        ((IDirectTransferObject)o).Send();


                        continue;
                    }
                    catch (Exception e)
                    {
                        _usersession.LogEvent(this, e.ToString());
                        continue;
                    }
                    finally
                    {
                        // Runs on every path, including the continue statements, so _current is
                        // cleared and the end events fire for skipped and requeued items too.
                        lock (_downloadsyncroot)
                        {
                            _current = null;
                            _ispriority = false;
                        }

                        if (OnEndDownloadItem != null)
                            OnEndDownloadItem(this, o);
                        if (OnQueueCountChanged != null)
                            OnQueueCountChanged(this);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only if something escapes the inner handling; the exception is logged
                // and the thread ends.
                _usersession.LogEvent(this, e.ToString());
            }
        }
        #endregion

        #region INetworkTransferQueue Members

        /// <summary>
        /// A second call while running is ignored. Resetting _stopped makes WaitForStop block until
        /// Stop finishes.
        /// </summary>
        public void Start()
        {
            if (_running) return;
            _running = true;

            _waitEvent = new WaitObject(false);
            _thread = new Thread(ThreadProc);
            _thread.Start();
            _stopped.Reset();
        }

        public void Stop()
        {
            Stop(false);
        }

        /// <summary>
        /// Runs Stop(false) on a pool thread; the object overload swallows any exception.
        /// </summary>
        public void StopAsync()
        {
            ThreadPool.QueueUserWorkItem(Stop);
        }

        /// <summary>
        /// Waits at most five seconds and returns at once if the queue was never started, since
        /// _stopped starts set.
        /// </summary>
        public void WaitForStop()
        {
            _stopped.WaitOne(5000, false);
        }

        private void Stop(object state)
        {
            try
            {
                Stop();
            }
            catch { }
        }

        private ManualResetEvent _stopped = new ManualResetEvent(true);

        /// <summary>
        /// _running is cleared first so the worker loop exits and new AddItem calls complete items
        /// instead of queuing them. Transfers are then aborted, an optional Flush reroutes
        /// downloads, the remaining queue is completed, and the worker is woken and joined for up
        /// to five seconds. _stopped is set in the finally, even on the early return.
        /// </summary>
        public void Stop(bool flush)
        {
            try
            {
                if (!_running) return;
                _running = false;

                lock (_downloadsyncroot)
                {
                    if (_current != null)
                        _current.HardAbort(false);
                }

                lock (_uploadsyncroot)
                {
                    foreach (IDataTransferObject o in _uploads)
                        o.HardAbort(false);
                }

                if (flush)
                    Flush();

                // After a flush the normal queue is already empty, so no ids are collected here.
                List<string> ids = new List<string>();
                lock (_downloadsyncroot)
                {
                    while (_queue.Count > 0)
                    {
                        ICompletable c = _queue[0] as ICompletable;

                        if (_queue[0] is ICommunicationObject)
                            ids.Add(((ICommunicationObject)_queue[0]).UniqueIdentifier);
                        if (c != null) c.Complete();

                        _queue.RemoveAt(0);

                    }
                }

                _usersession.MetadataHandler.DumpDirtyIds(ids);
                _waitEvent.Set();
                _thread.Join(5000);
                _waitEvent.Close();
            }
            finally
            {
                _stopped.Set();
            }


        }

        /// <summary>
        /// Hard-aborts the current item and empties the normal queue. Each downward data transfer
        /// is rebuilt from metadata as a new FileDownloadObject and handed to the synchronisation
        /// handler with its backup flag, while other items are dropped without Complete. The
        /// priority list is not touched, and the lock stays held during those calls.
        /// </summary>
        public void Flush()
        {
            lock (_downloadsyncroot)
            {
                if (_current != null)
                    _current.HardAbort(false);

                while (_queue.Count > 0)
                {
                    SyncObject di = _queue[0] as SyncObject;

                    if (di != null && di is IDataTransferObject && di.Direction == SyncDirection.Down)
                        ((SynchronisationHandler)_usersession.SynchronisationHandler).QueueTransfer(new FileDownloadObject(_usersession, _usersession.MetadataHandler.LoadFileData(di.UniqueIdentifier)), di.IsBackup);

                    _queue.RemoveAt(0);

                }
            }
        }
        #endregion
    }
}
