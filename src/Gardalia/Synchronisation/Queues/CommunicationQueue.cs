/*
 * Runs one background thread that sends sync objects to a server through a socket client. Callers
 * feed four containers: a last-in-first-out priority stack, up and down hash queues that reject
 * duplicates, and a requeue that holds items which failed or used up their attempts. Producers set
 * a shared wait object to wake the loop. The loop alternates between the up and down queues, can
 * send idle no-ops, and moves requeued items back once the other queues drain while online, unless
 * pre-sync mode holds them. Start must run before anything is sent, and Stop records pending ids,
 * clears every container and joins the thread.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Gardalia.Common;

using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Mac;
using Gardalia.Objects;
using Gardalia.Objects.Security;
using Gardalia.Objects.Threading;
using Gardalia.SocketClient;
using Gardalia.Exceptions;

#endregion

namespace Gardalia.Synchronisation.Queues
{
    /// <summary>
    /// Synchronisation queue
    /// </summary>
    public class CommunicationQueue: IRunnable, ILogName
    {

        #region Constructors

        /// <summary>
        /// Builds the three hash queues and the socket client from the session config, and copies
        /// proxy credentials only when a proxy type other than None is configured. The encrypt
        /// argument installs an Encryption instance, separate from the EncryptTransfers flag copied
        /// from config. The priority stack and the lock objects come from field initialisers, so
        /// they exist before this body runs.
        /// </summary>
        public CommunicationQueue(IUserSession session, bool encrypt)
        {

            _usersession = session;
            _upqueue = new HashQueue<SyncObject>(DEFAULT_QUEUE_SIZE);
            _downqueue = new HashQueue<SyncObject>(DEFAULT_QUEUE_SIZE);
            _requeue = new HashQueue<SyncObject>(DEFAULT_QUEUE_SIZE);
            _comms = new SocketClient.SocketClient(session.Config.ServerAddress, session.Config.ServerPort);
            _comms.EncryptTransfers = session.Config.EncryptTransfers;
            _comms.ProxyType = this._usersession.Config.ProxyType;
            if (this._usersession.Config.ProxyType != ProxyType.None)
            {
                this._comms.ProxyPassword = this._usersession.Config.ProxyPassword;
                this._comms.ProxyPort = this._usersession.Config.ProxyPort;
                this._comms.ProxyServer = this._usersession.Config.ProxyAddress;
                this._comms.ProxyUsername = this._usersession.Config.ProxyUsername;
            }

            if (encrypt) _comms.Encryption = new Encryption();

            // Each socket event is routed to a private handler, which forwards it to the matching
            // public event of this queue.
            _comms.OnAuthenticationRequired += CommsOnAuthenticationRequired;
            _comms.OnAuthenticationComplete += CommsOnAuthenticationComplete;
            _comms.OnAuthenticationFail += CommsOnAuthenticationFail;
            _comms.OnControlCommand += CommsOnControlCommand;
            _comms.OnEnteringOnlineMode += CommsOnEnteringOnlineMode;
            _comms.OnEnteringOfflineMode += CommsOnEnteringOfflineMode;
            _running = false;

            Logging.LogVerbose(string.Format("CommunicationQueue: Created {0}:{1}...", session.Config.ServerAddress, session.Config.ServerPort));

        }

        #endregion

        #region Public methods

        public void CloseSocket()
        {
            _comms.Close();
        }

        public void UpdateEncryption()
        {

            // Re-reads the configured transfer-encryption flag and writes it to the socket client
            // only when the two differ.
            if (_usersession.Config.EncryptTransfers != _comms.EncryptTransfers) _comms.EncryptTransfers = _usersession.Config.EncryptTransfers;

        }

        public void ForceOnlineMode()
        {
            _comms.EnsureOnline();
        }

        public void SetEncryption(IEncryption enc)
        {
            _comms.Encryption = enc;
        }

        public void ResetErrors()
        {
            _haserrors = false;
        }

        /// <summary>
        /// Items whose direction is neither Up nor Down go onto the priority stack with no
        /// duplicate check. Up and Down items are enqueued only when neither their own queue nor
        /// the requeue already contains them, as HashQueue.Contains decides. A rejected duplicate
        /// returns early, so it neither wakes the loop nor raises OnQueueCountChanged.
        /// </summary>
        public void AddItem(SyncObject obj)
        {

            Logging.LogDetail(string.Format("CommunicationQueue: Adding item \"{0}\"", obj));

            if (obj.Direction != SyncDirection.Down && obj.Direction != SyncDirection.Up)
                lock (_priorityQueueSyncLock) _priorityqueue.Push(obj);
            else if (obj.Direction == SyncDirection.Down && !Contains(_downqueue, obj, _downQueueSyncLock) && !Contains(_requeue, obj, _reQueueSyncLock))
                lock (_downQueueSyncLock) _downqueue.Enqueue(obj);
            else if (obj.Direction == SyncDirection.Up && !Contains(_upqueue, obj, _upQueueSyncLock) && !Contains(_requeue, obj, _reQueueSyncLock))
                lock (_upQueueSyncLock) _upqueue.Enqueue(obj);
            else
                return;

            // The wait object is null before Start and after the thread exits; in those states
            // items just accumulate until the next Start.
            if (_resetEvent != null) _resetEvent.Set();
            if (OnQueueCountChanged != null) OnQueueCountChanged(this);

        }

        /// <summary>
        /// Uses the same routing by direction as AddItem but skips both Contains checks, so the
        /// same object can be queued more than once.
        /// </summary>
        public void AddItemNoChecks(SyncObject obj)
        {

            Logging.LogDetail(string.Format("CommunicationQueue: Adding item with no checks \"{0}\"", obj));

            if (obj.Direction != SyncDirection.Down && obj.Direction != SyncDirection.Up)
                lock (_priorityQueueSyncLock) _priorityqueue.Push(obj);
            else if (obj.Direction == SyncDirection.Down)
                lock (_downQueueSyncLock) _downqueue.Enqueue(obj);
            else if (obj.Direction == SyncDirection.Up) 
                lock (_upQueueSyncLock) _upqueue.Enqueue(obj);
            else
                return;

            if (_resetEvent != null) _resetEvent.Set();
            if (OnQueueCountChanged != null) OnQueueCountChanged(this);

        }

        /// <summary>
        /// Does not wake the loop. Requeued items return to the main queues only when the loop
        /// finds the priority, up and down queues empty while online, or when a caller drains them
        /// with MoveRequeueItems.
        /// </summary>
        public void ReQueueItem(SyncObject obj)
        {

            Logging.LogDetail(string.Format("CommunicationQueue: Re-queuing item \"{0}\"", obj));

            if (!Contains(_requeue, obj, _reQueueSyncLock))
                lock (_reQueueSyncLock) _requeue.Enqueue(obj);

            // The flag is set even when the item was already in the requeue; the loop clears it
            // after moving requeued items back.
            if (obj.Direction == SyncDirection.Down) _requeueddowns = true;

        }

        /// <summary>
        /// Pushes regardless of direction, so this object is popped before every item already on
        /// the priority stack.
        /// </summary>
        public void AddItemNext(SyncObject obj)
        {
            
            Logging.LogDetail(string.Format("CommunicationQueue: Adding next item \"{0}\"", obj));

            lock (_priorityQueueSyncLock) _priorityqueue.Push(obj);
            if (_resetEvent != null) _resetEvent.Set();
            if (OnQueueCountChanged != null) OnQueueCountChanged(this);

        }

        /// <summary>
        /// Applies AddItem's per-item filter and raises OnQueueCountChanged once per accepted item,
        /// but never sets the wait object; the loop finds these items on its next wake or after its
        /// 15-second wait timeout.
        /// </summary>
        public void AddItemBatch(SyncObject[] objs)
        {

            Logging.LogDetail(string.Format("CommunicationQueue: Adding item batch"));

            foreach (SyncObject obj in objs)
            {
            
                if (obj.Direction != SyncDirection.Down && obj.Direction != SyncDirection.Up)
                    lock (_priorityQueueSyncLock) _priorityqueue.Push(obj);
                else if (obj.Direction == SyncDirection.Down && !Contains(_downqueue, obj, _downQueueSyncLock) && !Contains(_requeue, obj, _reQueueSyncLock))
                    lock (_downQueueSyncLock) _downqueue.Enqueue(obj);
                else if (obj.Direction == SyncDirection.Up && !Contains(_upqueue, obj, _upQueueSyncLock) && !Contains(_requeue, obj, _reQueueSyncLock))
                    lock (_upQueueSyncLock) _upqueue.Enqueue(obj);
                else
                    continue;

                if (OnQueueCountChanged != null) OnQueueCountChanged(this);

            }

        }

        /// <summary>
        /// Pushes in reverse so that the first array element ends on top: for [A, B, C] the pushes
        /// are C, B, A and the pops are A, B, C. The count event fires once, even for an empty
        /// array, and the loop is not woken.
        /// </summary>
        public void AddItemBatchNext(SyncObject[] objs)
        {

            Logging.LogDetail(string.Format("CommunicationQueue: Adding item batch next"));

            lock (_priorityQueueSyncLock) 
                for (int i = objs.Length - 1; i >= 0; i-- )
                    _priorityqueue.Push(objs[i]);

            if (OnQueueCountChanged != null) OnQueueCountChanged(this);

        }

        /// <summary>
        /// Completes every ICompletable item before discarding the contents of each of the three
        /// main queues. The requeue and the item currently being sent are left alone.
        /// </summary>
        public void Clear()
        {

            Logging.LogDetail(string.Format("CommunicationQueue: Clearing"));

            lock (_upQueueSyncLock)
            {
                foreach (SyncObject obj in _upqueue)
                    if (obj is ICompletable) ((ICompletable)obj).Complete();
                _upqueue.Clear();
            }
            lock (_downQueueSyncLock)
            {
                foreach (SyncObject obj in _downqueue)
                    if (obj is ICompletable) ((ICompletable)obj).Complete();
                _downqueue.Clear();
            }
            lock (_priorityQueueSyncLock)
            {
                foreach (SyncObject obj in _priorityqueue)
                    if (obj is ICompletable) ((ICompletable)obj).Complete();
                _priorityqueue.Clear();
            }
            if (OnQueueCountChanged != null) OnQueueCountChanged(this);

        }

        /// <summary>
        /// Returns an empty array unless IsPreSync is set. Otherwise it drains the whole requeue in
        /// FIFO order under its lock and hands the items to the caller without queuing them again.
        /// </summary>
        public SyncObject[] MoveRequeueItems()
        {
            if (!_ispresync) return new SyncObject[0];

            List<SyncObject> copy = new List<SyncObject>(DEFAULT_QUEUE_SIZE);
            lock (_reQueueSyncLock)
            {
                while (_requeue.Count > 0)
                    copy.Add(_requeue.Dequeue());
            }
            return copy.ToArray();
        }

        public void SetServer(string server, int port)
        {
            Logging.LogDetail(string.Format("CommunicationQueue: Setting server to {0}:{1}", server, port));
            _comms.SetServer(server, port);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Each container has its own lock object, and _startLock serialises Start and Stop.
        /// </summary>
        private readonly object _downQueueSyncLock = new object();
        private readonly Stack<SyncObject> _priorityqueue = new Stack<SyncObject>();
        private readonly object _priorityQueueSyncLock = new object();
        private readonly object _reQueueSyncLock = new object();
        private readonly object _startLock = new object();
        private readonly object _upQueueSyncLock = new object();
        /// <summary>
        /// Starting at construction time means both the 40-second idle window and the 300-second
        /// offline log are measured from creation until the first send.
        /// </summary>
        private DateTime _lastsend = DateTime.Now;
        /// <summary>
        /// MinValue makes the first idle check exceed MAX_NOOP_WAIT, so when CanIdle is set the
        /// first online pass sends a no-op.
        /// </summary>
        private DateTime _lastnoopsend = DateTime.MinValue;

        /// <summary>
		/// Thread procedure wrapper to catch fatal exceptions
		/// </summary>
        private void ThreadProcWrapped()
        {
            // Any exception escaping ThreadProc is logged here rather than left to end the
            // process, and the logging calls are wrapped as well so that a failure while logging
            // cannot escape either.
            Facade.ThreadSetName("Communication Queue");
            try
            {
                ThreadProc();
            }
            catch (Exception ex)
            {
                try { LogEvent("*** Fatal exception in CommunicationQueue.ThreadProc ***" + ex); }
                catch { }
            }
            finally
            {
                try { LogEvent("CommunicationQueue.ThreadProc exiting"); }
                catch { }
            }
        }

        /// <summary>
        /// Starts signalled, so WaitForStop returns at once before any Start. Start resets it and
        /// Stop sets it again.
        /// </summary>
        private StoppedManualResetEvent _stopped = new StoppedManualResetEvent(true);

        /// <summary>
        /// Wraps a ManualResetEvent so that a Set arriving after disposal is ignored instead of
        /// throwing.
        /// </summary>
        private class StoppedManualResetEvent : IDisposable
        {
            private ManualResetEvent actualEvent;

            public StoppedManualResetEvent(bool initialState)
            {
                actualEvent = new ManualResetEvent(initialState);
            }

            public void Set()
            {
                try
                {
                    actualEvent.Set();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }

            public void Reset()
            {
                actualEvent.Reset();
            }

            public bool WaitOne(int timeout, bool exitContext)
            {
                return actualEvent.WaitOne(timeout, exitContext);
            }

            #region IDisposable Members

            public virtual void Dispose()
            {
                Console.WriteLine();
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!");
                Console.WriteLine(Environment.StackTrace);
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!");
                Console.WriteLine();
            }

            public virtual void Dispose(bool explicitDisposing)
            {
                Console.WriteLine();
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!");
                Console.WriteLine(Environment.StackTrace);
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!");
                Console.WriteLine();
            }


            #endregion
        }
        
        /// <summary>
        /// Each pass waits for a signal or a timeout, chooses at most one object, sends it, and in
        /// the finally block decides whether to wake again immediately. The loop ends when Stop
        /// clears _running and signals the wait object.
        /// </summary>
        private void ThreadProc()
        {

            bool noopsent = false;

            _running = true;

            // Releases Start, which blocks until _running is true, so a second Start call sees the
            // queue as running.
            _threadStarted.Set();

            while (_running)
            {

                Logging.LogDetail("CommunicationQueue: Waiting for something to do");

                // The 15-second timeout guarantees a pass at least that often without any signal,
                // which drives the no-op, idle-close and offline checks.
                _resetEvent.WaitOne(15000, false); // Wait for stuff to do or the comms thread is stopped manually

                // While offline or paused nothing is dequeued; items stay queued until a later
                // pass.
                if (_comms.OfflineMode || _paused)
                {

                    Logging.LogDetail("CommunicationQueue: Offline, can't do anything yet");

                    // Once no message has been sent for more than 300 seconds while offline, every
                    // pass calls EnsureOnline and logs its result along with the last send time.
                    if (_comms.OfflineMode) if ((DateTime.Now - _lastsend).TotalSeconds > MAX_OFFLINE_WAIT)
                        {
                            LogEvent(string.Format("No message sent since {0}. EnsureOnline returned {1}", _lastsend, _comms.EnsureOnline()));
                        }

                    // Resetting makes the next pass wait the full timeout instead of looping at
                    // once.
                    _resetEvent.Reset();

                }
                else
                {


                    // Selection order: a no-op if idling is allowed and 300 seconds have passed
                    // since the last one, then the priority stack, then the up or down queue as
                    // _up directs, and finally the idle handling when _up is set and the up queue
                    // is empty. If both main queues are empty while _up is false, obj stays null
                    // and the flip below sets _up, so the idle handling runs on the next pass.
                    SyncObject obj = null;

                    // Send a No-op if it's been a while since we last spoke
                    if (CanIdle && (_lastnoopsend).SecondsUntilNow() > MAX_NOOP_WAIT)
                    {
                        noopsent = true;
                        obj = new NOOPObject(_usersession);
                    }
                    // Priority queue first
                    else if (_priorityqueue.Count > 0)
                    {
                        // Count is read outside the lock and checked again inside it, so obj can
                        // stay null if another thread emptied the stack in between.
                        lock (_priorityQueueSyncLock) if (_priorityqueue.Count > 0) obj = _priorityqueue.Pop();
                    }
                    // Then upload queue or down-queue as necessary
                    else if (_up && _upqueue.Count > 0)
                    {
                        lock (_upQueueSyncLock) if (_upqueue.Count > 0) obj = _upqueue.Dequeue();
                    }
                    else if (_downqueue.Count > 0)
                    {
                        lock (_downQueueSyncLock) if (_downqueue.Count > 0) obj = _downqueue.Dequeue();
                    }
                    else if (_up && _upqueue.Count == 0)
                    {
                        // Example: a last send 10 seconds ago means the loop waits again, while 50
                        // seconds ago leads to a no-op or a closed socket.
                        if ((DateTime.Now - _lastsend).TotalSeconds < MAX_WAIT)
                        {
                            _resetEvent.Reset();
                            continue;
                        }

                        if (CanIdle)
                        {
                            noopsent = true;
                            obj = new NOOPObject(_usersession);
                        }
                        else
                        {
                            // With idling disallowed the connection is closed rather than kept
                            // alive with no-ops.
                            _comms.Close();
                            _resetEvent.Reset();
                            continue;
                        }
                    }

                    

                    // Flipping after every non-no-op pass, priority sends included, alternates the
                    // preference so neither the up nor the down queue starves. A no-op pass
                    // instead records its time and leaves _up unchanged.
                    if (!noopsent) 
                    {
                        _up = !_up;
                    }
                    else
                    {
                        _lastnoopsend = DateTime.Now;
                        noopsent = false;
                    }

                    // A null obj continues without resetting, so a still-signalled wait object
                    // returns at once on the next pass.
                    if (obj == null)
                        continue;
                    else
                        _resetEvent.Reset(); // This is accounted for in the finally

                    try
                    {
                        _inprocess = true;

                        // Because this continue sits inside the try, the outer finally still runs,
                        // deciding the wake-up and possibly draining the requeue. The item's count
                        // is reset, so in a later generation it gets a full set of attempts again.
                        if (obj.SendCount >= MAX_SEND_ATTEMPTS)
                        {
                            Logging.LogDetail(string.Format("CommunicationQueue: We've attempted this object too many times ({0}), it gets moved to the next generation", obj.SendCount));
                            obj.ResetSendCount();
                            ReQueueItem(obj);
                            continue;
                        }

                        // The count goes up before the send, so attempts that throw are counted
                        // too.
                        obj.IncrementSend();
                        try
                        {

                            // Objects with no message skip the send but still pass through the
                            // inner finally, which completes them, sleeps and raises
                            // OnEndSyncingItem.
                            if (obj.Message != null)
                            {
                                if (OnBeginSyncingItem != null) OnBeginSyncingItem(this, obj);

                                // Stop aborts this item through CurrentItem, and the delay choice
                                // below depends on whether it was set.
                                _currentitem = obj;
                                Logging.LogDetail(String.Format("CommunicationQueue: Sending \"{0}\"", _currentitem));
                                _comms.Send(obj);
                                noopsent = false;

                                _lastsend = DateTime.Now;
                            }
                            else
                            {
                                //Ignore
                                _resetEvent.Set();
                            }

                        }
                        catch (TransmissionAbortedException)
                        {
                            // Sync-direction failures mark the queue as errored here and then
                            // rethrow to the outer handlers, which do not requeue Sync items.
                            if (obj.Direction == SyncDirection.Sync) _haserrors = true;
                            throw;
                        }
                        catch (OfflineException)
                        {
                            if (obj.Direction == SyncDirection.Sync) _haserrors = true;
                            throw;
                        }
                        finally
                        {

                            // this has been completed, as far as it's going to be. There may have been a partial download etc.
                            if (obj is ICompletable) ((ICompletable)obj).Complete();

                            // The busy delay applies only after an actual send while the machine
                            // idle state is Unknown; skipped items and every other idle state use
                            // the idle delay.
                            if (_currentitem != null && _usersession.IdleState == MachineIdleState.Unknown)
                                Thread.Sleep(_usersession.Config.BusyCommsDelay);
                            else
                                Thread.Sleep(_usersession.Config.IdleCommsDelay);

                            _currentitem = null;

                            if (OnEndSyncingItem != null) OnEndSyncingItem(this, obj);

                        }

                        // This continue also runs the outer finally before the next pass.
                        continue;

                    }
                    catch (AuthenticationException)
                    {

                        // An authentication failure does not requeue the item; the inner finally
                        // has already completed it.
                        _resetEvent.Reset();

                    }
                    catch (OfflineException ox)
                    {

                        // Offline failures requeue the item and mark errors whatever its
                        // direction.
                        Logging.LogError(String.Format("CommunicationQueue: Offline! ({0})", ox));

                        _resetEvent.Reset();
                        ReQueueItem(obj);
                        _haserrors = true;

                    }
                    catch (SocketException se)
                    {

                        Logging.LogError(string.Format("CommunicationQueue: Socket Failed! ({0})", se));

                        LogEvent("Requeuing due to SocketException\r\n" + se);

                        // After a socket failure the item gets a fresh attempt count and, if it
                        // allows requeuing, is pushed onto the priority stack so it is retried
                        // first.
                        obj.ResetSendCount();
                        lock (_priorityQueueSyncLock) if (obj.CanRequeue) _priorityqueue.Push(obj);

                    }
                    catch (TransmissionAbortedException tae)
                    {

                        Logging.LogError(string.Format("CommunicationQueue: Transmission aborted! ({0})", tae));

                        LogEvent("Requeuing due to TransmissionAbortedException\r\n" + tae);

                        // Aborted items get a fresh count. Non-Sync items go to the requeue, while
                        // Sync items are dropped after being flagged in the inner catch.
                        obj.ResetSendCount();
                        if (obj.Direction != SyncDirection.Sync)
                        {
                            if (obj.CanRequeue) ReQueueItem(obj);
                        }

                    }
                    catch (TransmissionFailedException tfe)
                    {

                        Logging.LogError(string.Format("CommunicationQueue: Transmission failed! ({0})", tfe));

                        LogEvent("Requeuing due to TransmissionFailedException");

                        // Unlike an abort, a failed transmission keeps its send count, so repeated
                        // failures move the item toward the 15-attempt limit.
                        if (obj.Direction != SyncDirection.Sync)
                        {
                            if (obj.CanRequeue) ReQueueItem(obj);
                        }

                    }
                    catch (Exception ex)
                    {

                        Logging.LogError(string.Format("CommunicationQueue: Exception! ({0})", ex));

                        LogEvent("Exception while processing\r\n" + ex);

                        // The object is told of the failure with FailureReason.Unknown and the
                        // exception text before any requeue.
                        obj.TransmissionFail(FailureReason.Unknown, ex.ToString(), false);

                        if (obj.Direction != SyncDirection.Sync)
                        {
                            if (obj.CanRequeue) ReQueueItem(obj);
                        }

                    }
                    finally
                    {

                        // The wait object is set again whenever any main queue still has items, so
                        // the next pass starts without waiting.
                        if (_priorityqueue.Count > 0) // Priority queue always gets rechecked immediately, easy way to prioritise returning messages
                            _resetEvent.Set();
                        else if (_upqueue.Count + _downqueue.Count > 0)
                        {
                            _resetEvent.Set();
                        }
                        else
                        {
                            // Only when all main queues are empty and the link is online are
                            // requeued items handled: the count is reported first, and then,
                            // unless pre-sync mode holds them, each one goes back through AddItem.
                            // AddItem locks the requeue again on the same thread, which Monitor
                            // allows.
                            if (!_comms.OfflineMode)
                            {
                                // If we've finished everything and we're online, we can process the backups...
                                if (_requeue.Count > 0 && OnPreProcessReQueuedItems != null) OnPreProcessReQueuedItems(_requeue.Count);
                                if (!_ispresync)
                                {
                                    lock (_reQueueSyncLock)
                                        while (_requeue.Count > 0)
                                        {
                                            AddItem(_requeue.Dequeue());
                                        }
                                    _requeueddowns = false;
                                }
                            }

                            _resetEvent.Reset();
                        }
                        // Reports the end of a down sync only when a Down item was just handled,
                        // the down queue is empty and the requeue holds no Down items, passing the
                        // current error flag.
                        if (obj.Direction == SyncDirection.Down && 
                            _downqueue.Count == 0 && 
                            !QueueContains(_requeue, SyncDirection.Down, _reQueueSyncLock) && 
                            OnFinishedDownSync != null)
                            OnFinishedDownSync(HasErrors, obj);

                        _inprocess = false;

                    }

                }

            }

            // AddItem and the other producers check for null before signalling, so after this they
            // only queue items until the next Start.
            if (_resetEvent != null) _resetEvent.Close();
            _resetEvent = null;

        }

        /// <summary>
        /// Scans the sequence under the given lock and returns true at the first item with the
        /// requested direction.
        /// </summary>
        private static bool QueueContains(IEnumerable<SyncObject> list, SyncDirection dir, object locker)
        {
            lock (locker)
            {
                bool downs = false;
                foreach (SyncObject so in list)
                    if (so.Direction == dir)
                    {
                        downs = true;
                        break;
                    }
                return downs;
            }
        }

        /// <summary>
        /// Skipped when there is no session or no text.
        /// </summary>
        private void LogEvent(string evt)
        {
            if (_usersession != null && evt != null)
                _usersession.LogEvent(this, evt);
        }

        /// <summary>
        /// Takes the matching lock just for the membership test; the caller enqueues under a
        /// separate acquisition.
        /// </summary>
        private static bool Contains(HashQueue<SyncObject> queue, SyncObject obj, object locker)
        {
            lock (locker) return queue.Contains(obj);
        }

        #endregion

        #region AUTHENTICATION AUTHENTICATION AUTHENTICATION

        /// <summary>
        /// On completion of authentication
        /// </summary>
        /// <param name="getAdditionalData"></param>
        private void CommsOnAuthenticationComplete(GetAdditionalDataDelegate getAdditionalData)
        {

            // Requests account data first. Only an Account reply leads to sending the computer
            // details, whose reply is not used, and then requesting account settings. The account
            // comes from the first data item; the settings come from the settings reply's first
            // item and the thumbnail from its second, with defaults and an empty thumbnail when
            // either is missing.
            Message msg = getAdditionalData(new Message(MessageCode.GetAccount));

            if (msg != null && msg.Code == MessageCode.Account)
            {

                Message mc = getAdditionalData(new Message(MessageCode.SetComputerDetails, _usersession.GetComputerDetails()));

                Message accSettings = getAdditionalData(new Message(MessageCode.GetAccountSettings));

                Account acc = new Account(msg.Data[0]);

                if (accSettings != null && accSettings.Code == MessageCode.AccountSettings)
                    _usersession.SetAccount(acc, new AccountSettings(accSettings.Data[0]), accSettings.Data.Length > 1 ? new ThumbnailData(accSettings.Data[1]) : new ThumbnailData(0, new byte[0]));
                else
                    _usersession.SetAccount(acc, new AccountSettings(), new ThumbnailData(0, new byte[0]));
            }

        }

        /// <summary>
        /// Required to authenticate
        /// </summary>
        /// <param name="logindetails"></param>
        private void CommsOnAuthenticationRequired(out LoginDetails logindetails)
        {
            // With no subscriber the connection is closed and the login details stay null.
            logindetails = null;

            if (OnAuthenticationRequired == null)
            {
                _comms.Close();
                return;
            }

            OnAuthenticationRequired(out logindetails);            
                
        }

        /// <summary>
        /// Failed to authenticate
        /// </summary>
        /// <param name="msg"></param>
        private void CommsOnAuthenticationFail(Message msg)
        {            
            // Forwards the failure message unchanged to subscribers.
            if (OnAuthenticationFail != null) OnAuthenticationFail(msg);
        }

        private void CommsOnControlCommand(Message message)
        {
            // Control commands from the server are passed straight through to subscribers.
            if (OnControlCommand != null) OnControlCommand(message);
        }
        #endregion

        #region ONLINE, OFFLINE, QUEUE>... AND BACK AGAIN (SINGING THE BLUES)

        private void CommsOnEnteringOnlineMode()
        {

            // Runs the start, execute and completed steps of the ResponseHandler for the online
            // response type before raising this queue's own event.
            ResponseHandler.ResponseStart(ResponseType.eCommsQueueOnline, 0);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();

            if (OnEnteringOnlineMode != null)
                OnEnteringOnlineMode();

        }

        private void CommsOnEnteringOfflineMode()
        {

            // Same three-step ResponseHandler sequence for the offline response type.
            ResponseHandler.ResponseStart(ResponseType.eCommsQueueOffline, 0);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();

            if (OnEnteringOfflineMode != null)
                OnEnteringOfflineMode();
        }

        #endregion

        #region Runnable stuff

        /// <summary>
        /// Does nothing if already running. Otherwise it creates a fresh unsignalled wait object
        /// and a background thread, blocks until the thread has set _running, and then resets
        /// _stopped so WaitForStop blocks until the next Stop.
        /// </summary>
        public void Start()
        {

            lock (_startLock)
            {

                if (_running) return;

                _resetEvent = new WaitObject(false);
                _commsThread = new Thread(ThreadProcWrapped) { IsBackground = true, Name = "Communications thread" };
                _threadStarted = new ManualResetEvent(false);
                _commsThread.Start();
                _threadStarted.WaitOne();
                _threadStarted.Close();
                _threadStarted = null;
                _stopped.Reset();

            }

        }

        /// <summary>
        /// Collects the unique identifiers of all four containers, the requeue included, and passes
        /// them to the metadata handler. Nothing is removed here.
        /// </summary>
        public void Flush()
        {

            List<string> dirtyIds = new List<string>(DEFAULT_QUEUE_SIZE);
            SyncObject obj;

            lock (_priorityQueueSyncLock)
                foreach (SyncObject item in _priorityqueue)
                {
                    obj = item;
                    if (obj != null) dirtyIds.Add(obj.UniqueIdentifier);
                }

            lock (_upQueueSyncLock)
                foreach (SyncObject item in _upqueue)
                    dirtyIds.Add(item.UniqueIdentifier);

            lock (_downQueueSyncLock)
                foreach (SyncObject item in _downqueue)
                    dirtyIds.Add(item.UniqueIdentifier);

            lock (_reQueueSyncLock)
                foreach (SyncObject item in _requeue)
                    dirtyIds.Add(item.UniqueIdentifier);

            _usersession.MetadataHandler.DumpDirtyIds(dirtyIds);

        }
 
        /// <summary>
        /// Thread-pool entry point for StopAsync; any exception from Stop is discarded.
        /// </summary>
        private void Stop(object state)
        {
            try
            {

                Stop();

            }
            catch
            {
                // Nom nom
            }
        }

        /// <summary>
        /// Under the start lock: marks errors if any main queue still holds items, clears _running,
        /// records pending ids with Flush, then clears all four containers without completing their
        /// items. It then closes the data ports and the socket, aborts the current item and wakes
        /// the loop so it can see the stop. The outer finally sets _stopped even when the queue was
        /// already stopped.
        /// </summary>
        public void Stop()
        {
            try
            {

                lock (_startLock)
                {

                    if (!_running) return; // Already stopped

                    if (_priorityqueue.Count + _upqueue.Count + _downqueue.Count > 0) _haserrors = true;

                    _running = false;
                    Flush();
                    lock (_priorityQueueSyncLock) _priorityqueue.Clear();
                    lock (_upQueueSyncLock) _upqueue.Clear();
                    lock (_downQueueSyncLock) _downqueue.Clear();
                    lock (_reQueueSyncLock) _requeue.Clear();

                    LogEvent("Stopping communication queue");

                    if (_comms != null)
                    {
                        _comms.CloseDataPorts();
                        _comms.Close();
                    }

                    if (CurrentItem != null && CurrentItem is ICompletable) ((ICompletable)CurrentItem).Abort();

                    try
                    {
                        // The thread may already have closed the wait object.
                        if (_resetEvent != null) _resetEvent.Set(); // This will let the thread carry on around the run loop and detect the stop
                    }
                    catch (ObjectDisposedException)
                    {
                        // Just fine.
                    }

                    // Waits at most 5 seconds; Stop returns even if the background thread is still
                    // running.
                    _commsThread.Join(5000); // Give it a default wait, if it's too sticky, just let it abort

                    LogEvent("Communication queue stopped");

                }

                
            }
            finally
            {
                try
                {
                    _stopped.Set();
                } catch (ObjectDisposedException)
                {
                    // Just fine.
                }
            }
        }

        /// <summary>
        /// Returns at once; Stop runs on a thread-pool thread, and WaitForStop can be used to wait
        /// for it.
        /// </summary>
        public void StopAsync()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(Stop));
        }

        public void WaitForStop()
        {
            // Waits at most 5 seconds and returns whether or not the stop finished.
            _stopped.WaitOne(5000, false);
        }

        #endregion

        #region Public events, properties etc

        public event AuthenticationRequiredEvent OnAuthenticationRequired;
        public event AuthenticationFailEvent OnAuthenticationFail;
        public event ControlCommandEvent OnControlCommand;

        public event SyncingItemEvent OnBeginSyncingItem;
        public event SyncingItemEvent OnEndSyncingItem;

        public event EnteringOfflineModeEvent OnEnteringOfflineMode;
        public event EnteringOnlineModeEvent OnEnteringOnlineMode;
        
        public event PreProcessReQueuedItemsEvent OnPreProcessReQueuedItems;

        public event CommsQueueCountChangedEvent OnQueueCountChanged;

        public event FinishedDownSyncEvent OnFinishedDownSync;

        public event Action<bool> OnComplete;

        /// <summary>
        /// Enables idle no-ops; when false, an idle connection is closed instead.
        /// </summary>
        public bool CanIdle { get; set; }

        /// <summary>
        /// True after a Down item has been requeued, until the loop moves requeued items back.
        /// </summary>
        public bool RequeuedDownSyncs
        {
            get { return _requeueddowns; }
        }

        /// <summary>
        /// When true, the loop takes nothing from any container.
        /// </summary>
        public bool Paused
        {
            get { return _paused; }
            set { _paused = value; }
        }

        public bool Running { get { return _running; } }

        public string LogName
        {
            get { return LOGNAME; }
        }

        /// <summary>
        /// True from the start of sending an object until the outer finally of that pass.
        /// </summary>
        public bool InProcess
        {
            get { return _inprocess; }
        }

        public bool IsOffline
        {
            // Reflects the socket client's offline state directly.
            get { return _comms.OfflineMode; }
        }

        public ICommunicationObject CurrentItem
        {
            get { return _currentitem; }
        }

        /// <summary>
        /// Leaves out the requeue.
        /// </summary>
        public int ItemCount { get { return _upqueue.Count + _downqueue.Count + _priorityqueue.Count; } }
        public int DownCount { get { return _downqueue.Count; } }
        public int UpCount { get { return _upqueue.Count; } }

        /// <summary>
        /// Set by Sync failures, offline errors or a stop with items pending; cleared by
        /// ResetErrors or this setter.
        /// </summary>
        public bool HasErrors
        {
            get { return _haserrors;  }
            set { _haserrors = value; }
        }

        /// <summary>
        /// While true, requeued items are never moved back by the loop and can only be taken with
        /// MoveRequeueItems.
        /// </summary>
        public bool IsPreSync
        {
            get { return _ispresync; }
            set { _ispresync = value; }
        }

        #endregion

        #region Variables

        public const string LOGNAME = "CommunicationQueue";
        /// <summary>
        /// After this many attempts an object is moved to the requeue with its count reset.
        /// </summary>
        public const int MAX_SEND_ATTEMPTS = 15;
        /// <summary>
        /// MAX_WAIT and MAX_OFFLINE_WAIT are compared against TotalSeconds, so both are in seconds;
        /// DEFAULT_QUEUE_SIZE is only an initial capacity.
        /// </summary>
        private const int MAX_WAIT = 40;
        private const int MAX_NOOP_WAIT = 300;
        private const int MAX_OFFLINE_WAIT = 300;
        private const int DEFAULT_QUEUE_SIZE = 32;
        private readonly SocketClient.SocketClient _comms;
        private readonly HashQueue<SyncObject> _downqueue;
        private readonly HashQueue<SyncObject> _requeue;

        /// <summary>
        /// Created by Start and closed and nulled when the thread loop ends.
        /// </summary>
        private WaitObject _resetEvent;
        private readonly HashQueue<SyncObject> _upqueue;
        private readonly IUserSession _usersession;
        private Thread _commsThread;
        private ICommunicationObject _currentitem;
        private bool _haserrors;
        /// <summary>
        /// These flags are written by one thread and read by another, hence volatile.
        /// </summary>
        private volatile bool _inprocess;
        private bool _ispresync;
        private volatile bool _paused;
        private volatile bool _requeueddowns;
        private volatile bool _running;
        private volatile ManualResetEvent _threadStarted;
        /// <summary>
        /// Chooses whether the up queue is preferred on the next pass; it flips after every pass
        /// that is not a no-op.
        /// </summary>
        private volatile bool _up;

        #endregion

    }
}
