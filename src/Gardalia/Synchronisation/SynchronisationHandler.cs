/*
 * Coordinates all synchronisation work for one user session. It owns the briefcase and backup
 * communication queues, the upload and download transfer queues, an info queue, hash queues and a
 * LAN peer handler and queue, and creates only those the session's configuration calls for. Local
 * file changes enter through AddEntryToStack and wait on an in-memory queue, where a dedicated
 * thread turns them, after a delay, into sync objects that QueueSyncItem and its siblings route by
 * an isBackup flag. One-shot timers drive periodic down syncs, share syncs, download listings,
 * team-folder polls and backup statistics, and each re-arms itself in a finally block. The
 * constructor only builds and wires; Start, RunIntegrityCheck or StartPreSync bring things up, and
 * Stop stops each queue and waits for it. The DEBUG and TRACE symbols defined here keep the Debug
 * and Trace calls below compiled into this file in every build configuration.
 */
#define DEBUG
#define TRACE

namespace Gardalia.Synchronisation
{
    using Gardalia;
    using Gardalia.Common;
    using Gardalia.Communications;
    using Gardalia.Exceptions;
    using Gardalia.Interfaces;
    using Gardalia.Mac;
    using Gardalia.Objects;
    using System.Linq;
    using Gardalia.Objects.Threading;
    using Gardalia.P2P;
    using Gardalia.SocketClient;
    using Gardalia.Synchronisation.DataTransfer;
    using Gardalia.Synchronisation.DownSync;
    using Gardalia.Synchronisation.Extensions;
    using Gardalia.Synchronisation.LiveSync;
    using Gardalia.Synchronisation.Queues;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Timers;

    /// <summary>
    /// Implements ISynchronisationHandler for one user session, ILogName through LogName, and
    /// IRunnable through Start and Stop. A single instance owns every queue, timer and thread it
    /// creates.
    /// </summary>
    public class SynchronisationHandler : ISynchronisationHandler, ILogName, IRunnable
    {
        // Fields
        private const int DOWNSYNC_DOWNLOADS_INTERVAL = 15;
        /// <summary>
        /// Same multiplier for the share timer, so share sync and the download listing start on the
        /// same cadence; SetShareInterval can move them apart afterwards.
        /// </summary>
        private const int DOWNSYNC_SHARE_INTERVAL = 15;
        /// <summary>
        /// Constant returned by LogName, the name this object reports through ILogName.
        /// </summary>
        private const string LOGNAME = "SynchronisationHandler";

        /// <summary>
        /// Session that supplies configuration, metadata, UI hooks, notifications and logging;
        /// every queue, hash queue and sync object built here receives this same session.
        /// </summary>
        private IUserSession _usersession;
        /// <summary>
        /// Briefcase transfer queues for file contents. Both exist only when Config.HasLDrive is
        /// set, so every member that touches them first tests for null.
        /// </summary>
        private TransferQueue _downloadqueue;
        private TransferQueue _uploadqueue;
        /// <summary>
        /// Briefcase communication queue that carries sync objects such as down syncs, change
        /// objects and share or account requests; it is null without Config.HasLDrive. The info
        /// queue is created for every configuration and takes SetHashObject and forced-upload
        /// items.
        /// </summary>
        private CommunicationQueue _commsqueue;
        private CommunicationQueue _infoqueue;
        /// <summary>
        /// Backup counterparts, created together by SetupBackupQueues when backup is enabled at
        /// construction or later in UpdateRunningQueues. RunIntegrityCheck may set the two backup
        /// transfer queues to null after stopping them.
        /// </summary>
        private TransferQueue _backupdownloadqueue;
        private TransferQueue _backupuploadqueue;
        private CommunicationQueue _backupcommsqueue;
        /// <summary>
        /// LAN peer handler, created with the briefcase queues. Start only starts it when
        /// Config.EnableP2P is on, and UpdateP2P starts or stops it when that setting changes.
        /// </summary>
        private P2PHandler _p2pHandler;
        /// <summary>
        /// Signalled by OnDataAvailable when the first peer answers a SendP2PToAll broadcast;
        /// SendP2PToAll resets it before sending and waits on it.
        /// </summary>
        private ManualResetEvent _p2pEvent;
        /// <summary>
        /// First peer reply to the current broadcast, or null; SendP2PToAll clears it and
        /// OnDataAvailable fills it once, both under _p2pLock.
        /// </summary>
        private P2PResponse _p2pResponse;
        /// <summary>
        /// Queue of LAN transfers. Being readonly it is assigned only in the constructor, and only
        /// on the Config.HasLDrive path, so it stays null otherwise.
        /// </summary>
        private readonly P2PTransferQueue _p2pqueue;
        /// <summary>
        /// All five timers use AutoReset = false: each fires once, its handler disables it while
        /// working and restarts it in a finally block, so a slow run delays the next one instead of
        /// overlapping it.
        /// </summary>
        private System.Timers.Timer _synctimer;
        private System.Timers.Timer _downloadtimer;
        private System.Timers.Timer _sharetimer;
        /// <summary>
        /// Created by SetupBackupQueues; drives UpdateBackupPositions, which reloads its interval
        /// from Config.BackupPositionInterval after every run.
        /// </summary>
        private System.Timers.Timer _backupPositionTimer;
        /// <summary>
        /// Exists only when Config.ShowTeamFolders was set at construction; its first poll comes 10
        /// s after Start.
        /// </summary>
        private System.Timers.Timer _teamFoldersTimer;
        /// <summary>
        /// Held while StartSync and StartShareSync decide whether to start a down sync, and while
        /// CommsQueueFinishedDownSync commits its results, so those checks and the commit do not
        /// interleave.
        /// </summary>
        private object _syncLock;
        /// <summary>
        /// Serialises GetTransferServer, which can be reached at the same time from Start's
        /// thread-pool item, the download timer, the online handler and the transfer offline
        /// handler.
        /// </summary>
        private object _transferLock;
        /// <summary>
        /// Hash queues for briefcase and backup files. QueueForHash picks one by
        /// GardaliaFileData.Backup, and their begin, end and progress events are forwarded to the
        /// UI with a backup flag.
        /// </summary>
        private HashQueue _briefcasehashqueue;
        private HashQueue _backuphashqueue;
        /// <summary>
        /// Marked volatile because RunIntegrityCheck sets and clears it on one thread while
        /// IntegrityCheckInProcess, the online handler and Stop read it on others.
        /// </summary>
        private volatile bool _integritycheckinprogress;
        /// <summary>
        /// Set in Start when the previous shutdown was not clean and cleared only by a successful
        /// RunIntegrityCheck; while it is set Stop does not record a clean shutdown.
        /// </summary>
        private bool _integrityrequired;
        /// <summary>
        /// Exists only while StartPreSync is waiting. CommsQueueFinishedDownSync, the requeue
        /// handler, the offline handler and Stop set it, and _presynccomplete tells the waiter
        /// whether the pre-sync succeeded.
        /// </summary>
        private WaitObject _presyncevent;
        private bool _presynccomplete;
        /// <summary>
        /// Lock taken by the offline handler and StartPreSync when they change or read
        /// _presynccomplete.
        /// </summary>
        private object _presynclock;
        /// <summary>
        /// Worker thread created by the constructor and started by Start; it drains _stack while
        /// _stackRunning is true.
        /// </summary>
        private Thread _stackThread;
        private bool _stackRunning;
        /// <summary>
        /// Integrity check objects kept in fields so Stop can Abort a check that RunIntegrityCheck
        /// is still waiting on.
        /// </summary>
        private IntegrityCheckStream _integritycheck;
        private BackupIntegrityCheck _backupcheck;

        /// <summary>
        /// Pause gates for the transfer queues. Each is built with true, Set when its queue resumes
        /// and Reset when it pauses, so IsSet means not paused; DownloadsPaused, the related
        /// properties and AssignStatusEvents read them that way.
        /// </summary>
        internal WaitObject DownloadPaused
        {
            get;
            private set;
        }
        internal WaitObject UploadPaused
        {
            get;
            private set;
        }
        internal WaitObject BackupUploadPaused
        {
            get;
            private set;
        }
        internal WaitObject P2PTransfersPaused
        {
            get;
            private set;
        }
        /// <summary>
        /// Extension-to-priority map. The constructor gives an empty case-insensitive dictionary;
        /// Start, RePrioritize and RunIntegrityCheck replace it with the result of LoadPriority.
        /// </summary>
        internal Dictionary<string, int> PriorityExts
        {
            get;
            set;
        }

        /// <summary>
        /// False when no briefcase upload queue exists; otherwise true while it holds at least one
        /// item.
        /// </summary>
        internal bool HasUploads
        {
            get
            {
                return this._uploadqueue != null ? this._uploadqueue.ItemCount > 0 : false;
            }
        }

        /// <summary>
        /// When true, each clean finish of a briefcase down sync queues a CommitServerTime at the
        /// head of the comms queue. RunIntegrityCheck sets it when the check leaves work queued.
        /// </summary>
        internal bool ShouldCommitSyncTime
        {
            get;
            set;
        }

        /// <summary>
        /// Guards _p2pResponse between the broadcasting thread and the peer message callback.
        /// </summary>
        object _p2pLock = new object();

        /// <summary>
        /// Buffer pools for transfers; the LAN pool's buffers are 1048576 + 4 × 2 = 1048584 bytes,
        /// 8 bytes larger than the 1 MiB buffers of Bufferpool.
        /// </summary>
        internal BufferPool P2Ppool = new BufferPool(1, 2, 1048576 + 4 * 2);
        internal BufferPool Bufferpool = new BufferPool(2, 2, 1048576);
        /// <summary>
        /// Attempt limit for each integrity stage: the loops test retry++ &lt; 5, so retry values 0
        /// to 4 pass and a stage runs at most five times.
        /// </summary>
        private const int INTEGRITY_RETRY = 5;

        /// <summary>
        /// Last state worked out by the begin and end item handlers; the SyncStatus properties
        /// compute their answer from queue counts instead of reading this field.
        /// </summary>
        private SyncState _syncstate = SyncState.InSync;
        /// <summary>
        /// Set once stage two of the briefcase integrity check succeeds; it lets
        /// CommsQueueFinishedDownSync record the integrity sync time.
        /// </summary>
        private bool _commitintegritytime = false;
        /// <summary>
        /// Set when an integrity check ends with work queued; the first end-of-item handler that
        /// finds both comms queues empty shows the completion notification and clears it.
        /// </summary>
        private bool _alertonempty = false;
        /// <summary>
        /// Pending local changes handed from AddEntryToStack to StackThreadWorker. Despite the name
        /// it is first-in first-out, and the queue object itself is the Monitor lock and wait
        /// target.
        /// </summary>
        private Queue<StackEntry> _stack = new Queue<StackEntry>();

        /// <summary>
        /// True from the first offline event until the online handler shows the restored notice, so
        /// repeated offline events produce a single warning.
        /// </summary>
        private bool _wasOffline = false;

        /// <summary>
        /// Builds every queue and timer the configuration calls for and wires their events, but
        /// starts nothing: the stack thread, queues, timers and the transfer server lookup all wait
        /// for Start, RunIntegrityCheck or StartPreSync.
        /// </summary>
        public SynchronisationHandler(IUserSession userSession)
        {
            this._usersession = userSession;

            this.PriorityExts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            this._syncLock = new Object();
            this._transferLock = new Object();
            this._presynclock = new object();

            this._lastCommsOperations = new LinkedList<string>();
            this._lastBackupOperations = new LinkedList<string>();

            // All pause gates begin set, meaning transfers are not paused.
            this.DownloadPaused = new WaitObject(true);
            this.UploadPaused = new WaitObject(true);
            this.BackupUploadPaused = new WaitObject(true);
            this.P2PTransfersPaused = new WaitObject(true);
            this.P2PTransfersPaused = new WaitObject(true);

            // Create the queue for download files
            if (userSession.Config.HasLDrive)
            {
                // The briefcase pieces (hash queue, comms queue, transfer queues, LAN handler and
                // queue, sync timers) are created only here, so without Config.HasLDrive only
                // backup and info queues can exist.
                this._briefcasehashqueue = new HashQueue(this._usersession);
                // Hash events go to the UI with false as the backup flag; the end event passes a
                // null path to clear the hashing-file display.
                this._briefcasehashqueue.OnBeginHash += new BeginHashEvent((size, path) => this._usersession.UIHandler.SetHashingFile(size, path, false));
                this._briefcasehashqueue.OnEndHash += new EndHashEvent((size, path) => this._usersession.UIHandler.SetHashingFile(size, null, false));
                this._briefcasehashqueue.OnProgressChanged += new HashProgressChangedEvent((size, filepath, percent, currentposition, totalsize) => this._usersession.UIHandler.SetHashProgress(size, filepath, percent, currentposition, totalsize, false));

                // The briefcase comms queue gets the full set of handlers, including
                // OnFinishedDownSync, which the backup comms queue does not receive.
                this._commsqueue = new CommunicationQueue(this._usersession, true);
                this._commsqueue.OnAuthenticationFail += new AuthenticationFailEvent(this.CommsQueueAuthenticationFailedHandler);
                this._commsqueue.OnAuthenticationRequired += new AuthenticationRequiredEvent(this.CommsQueueAuthenticationRequiredHandler);
                this._commsqueue.OnBeginSyncingItem += new SyncingItemEvent(this.CommsQueueBeginSyncingItemHandler);
                this._commsqueue.OnControlCommand += new ControlCommandEvent(this.CommsQueueControlCommandHandler);
                this._commsqueue.OnEndSyncingItem += new SyncingItemEvent(this.CommsQueueEndSyncingItemHandler);
                this._commsqueue.OnFinishedDownSync += new FinishedDownSyncEvent(this.CommsQueueFinishedDownSync);
                this._commsqueue.OnEnteringOfflineMode += new EnteringOfflineModeEvent(this.CommsQueueEnteringOfflineModeHandler);
                this._commsqueue.OnEnteringOnlineMode += new EnteringOnlineModeEvent(this.CommsQueueEnteringOnlineModeHandler);

                // Downloads
                this._downloadqueue = new TransferQueue(this._usersession, true, SyncDirection.Down);
                // Download and upload queues share the authentication handlers with the comms
                // queues but use the transfer-queue offline and online handlers, which look up the
                // transfer server again instead of changing sync state.
                this._downloadqueue.OnAuthenticationFail += new AuthenticationFailEvent(this.CommsQueueAuthenticationFailedHandler);
                this._downloadqueue.OnAuthenticationRequired += new AuthenticationRequiredEvent(this.CommsQueueAuthenticationRequiredHandler);
                this._downloadqueue.OnBeginSyncingItem += new SyncingTransferItemEvent(this.DownloadQueueBeginSyncingItemHandler);
                this._downloadqueue.OnEndSyncingItem += new SyncingTransferItemEvent(this.DownloadQueueEndSyncingItemHandler);
                this._downloadqueue.OnEnteringOfflineMode += new EnteringOfflineModeEvent(this.TransferQueueEnteringOfflineModeHandler);
                this._downloadqueue.OnEnteringOnlineMode += new EnteringOnlineModeEvent(this.TransferQueueEnteringOnlineModeHandler);
                // Only the briefcase download queue reports finished transfers, which is what
                // queues the download CommitServerTime.
                this._downloadqueue.OnFinishedTransfers += new FinishedTransfersEvent(this.DownloadQueueFinishedTransfers);

                // Uploads
                this._uploadqueue = new TransferQueue(this._usersession, true, SyncDirection.Up);
                this._uploadqueue.OnAuthenticationFail += new AuthenticationFailEvent(this.CommsQueueAuthenticationFailedHandler);
                this._uploadqueue.OnAuthenticationRequired += new AuthenticationRequiredEvent(this.CommsQueueAuthenticationRequiredHandler);
                this._uploadqueue.OnBeginSyncingItem += new SyncingTransferItemEvent(this.UploadQueueBeginSyncingItemHandler);
                this._uploadqueue.OnEndSyncingItem += new SyncingTransferItemEvent(this.UploadQueueEndSyncingItemHandler);
                this._uploadqueue.OnEnteringOfflineMode += new EnteringOfflineModeEvent(this.TransferQueueEnteringOfflineModeHandler);
                this._uploadqueue.OnEnteringOnlineMode += new EnteringOnlineModeEvent(this.TransferQueueEnteringOnlineModeHandler);
                this._uploadqueue.OnQueueCountChanged += new TransferQueueCountChangedEvent(this.BriefcaseUploadQueueCountChanged);

                this._downloadqueue.OnQueueCountChanged += new TransferQueueCountChangedEvent(this.BriefcaseDownloadQueueCountChanged);

                // Starts unsignalled; SendP2PToAll resets it again before each broadcast.
                this._p2pEvent = new ManualResetEvent(false);
                // The handler announces this client by ClientIdent, machine name and user name;
                // UpdateP2PUsername replaces these details when the user name changes.
                this._p2pHandler = new P2PHandler(new PeerInfo(this._usersession.Config.ClientIdent, System.Environment.MachineName, this._usersession.Config.Username));
                this._p2pHandler.OnEnteringOfflineMode += new EventHandler(this.P2PHandlerEnteringOfflineMode);
                this._p2pHandler.OnEnteringOnlineMode += new EventHandler(this.P2PHandlerEnteringOnlineMode);
                this._p2pHandler.OnPeerGroupChanged += new PeerGroupChangedEvent(this.P2PHandlerPeerGroupChanged);

                this._p2pqueue = new P2PTransferQueue(this._usersession);

                // The first down sync fires one SyncInterval after Start; the interval is later
                // adjusted through SetSyncInterval and its callers.
                this._synctimer = new System.Timers.Timer()
                {
                    Interval = this._usersession.Config.SyncInterval,
                    AutoReset = false,
                };

                this._synctimer.Elapsed += new ElapsedEventHandler(this.SyncTimerElapsed);

                // The download-listing timer starts at fifteen sync intervals.
                this._downloadtimer = new System.Timers.Timer()
                {
                    Interval = this._usersession.Config.SyncInterval * DOWNSYNC_DOWNLOADS_INTERVAL,
                    AutoReset = false,
                };

                this._downloadtimer.Elapsed += new ElapsedEventHandler(this.DownSyncDownloadsTimerElapsed);

                this._sharetimer = new System.Timers.Timer()
                {
                    Interval = this._usersession.Config.SyncInterval * DOWNSYNC_SHARE_INTERVAL,
                    AutoReset = false
                };
                this._sharetimer.Elapsed += new ElapsedEventHandler(this.ShareTimerElapsed);

                // Team folder permissions are polled only when team folders are shown; the first
                // poll is 10 s after the timer starts.
                if (this._usersession.Config.ShowTeamFolders)
                {
                    this._teamFoldersTimer = new System.Timers.Timer()
                    {
                        Interval = 10000.0,
                        AutoReset = false
                    };
                    this._teamFoldersTimer.Elapsed += new ElapsedEventHandler(this.TeamFoldersTimerElapsed);
                }
            }

            if (this._usersession.Config.EnableBackup)
            {
                // Creates the backup hash, comms and transfer queues plus the backup statistics
                // timer.
                SetupBackupQueues();

                // Backup handlers for those queues which we have had to create manually
                this._backupuploadqueue.OnQueueCountChanged += new TransferQueueCountChangedEvent(this.BackupUploadQueueCountChanged);
            }

            // Created whatever the configuration; StartTransferQueues points it at the transfer
            // server together with the transfer queues.
            this._infoqueue = new CommunicationQueue(this._usersession, true);
            this._infoqueue.OnAuthenticationFail += new AuthenticationFailEvent(this.CommsQueueAuthenticationFailedHandler);
            this._infoqueue.OnAuthenticationRequired += new AuthenticationRequiredEvent(this.CommsQueueAuthenticationRequiredHandler);
            this._infoqueue.OnEnteringOfflineMode += new EnteringOfflineModeEvent(this.TransferQueueEnteringOfflineModeHandler);
            this._infoqueue.OnEnteringOnlineMode += new EnteringOnlineModeEvent(this.TransferQueueEnteringOnlineModeHandler);

            // Not started here. A Thread can be started only once, so a second call to Start on
            // the same instance would throw ThreadStateException.
            this._stackThread = new Thread(new ThreadStart(this.StackThreadWorker));
        }

        public event Action<bool> OnComplete;

        public bool ItemsToDownSync
        {
            get;
            set;
        }
        /// <summary>
        /// True only while the briefcase comms queue exists, is running and holds upward items.
        /// </summary>
        public bool ItemsToUpSync
        {
            get
            {
                return this._commsqueue != null && this._commsqueue.Running ? this._commsqueue.UpCount > 0 : false;
            }
        }
        /// <summary>
        /// Set by Start and RunIntegrityCheck, cleared at the end of Stop. The integrity retry
        /// loops, DownSyncTree, the comms pause methods and UpdateRunningQueues check it.
        /// </summary>
        public bool Running
        {
            get;
            private set;
        }
        /// <summary>
        /// While set, timers skip their syncs, the status properties report Offline and the begin
        /// and end handlers record Offline.
        /// </summary>
        public bool MaintenanceMode
        {
            get;
            set;
        }
        /// <summary>
        /// Counts report 0 when the queue was never created.
        /// </summary>
        public int DownloadQueueSize
        {
            get
            {
                return this._downloadqueue != null ? this._downloadqueue.ItemCount : 0;
            }
        }
        /// <summary>
        /// Online means the queue exists, is running and is not in offline mode.
        /// </summary>
        public bool DownloadsOnline
        {
            get
            {
                return this._downloadqueue != null ? this._downloadqueue.Running && !this._downloadqueue.IsOffline : false;
            }
        }
        public int UploadQueueSize
        {
            get
            {
                return this._uploadqueue != null ? this._uploadqueue.ItemCount : 0;
            }
        }
        public bool UploadsOnline
        {
            get
            {
                return this._uploadqueue != null ? this._uploadqueue.Running && !this._uploadqueue.IsOffline : false;
            }
        }
        public int BackupUploadQueueSize
        {
            get
            {
                return this._backupuploadqueue != null ? this._backupuploadqueue.ItemCount : 0;
            }
        }
        public int BackupHashQueueSize
        {
            get
            {
                return this._backuphashqueue != null ? this._backuphashqueue.ItemCount : 0;
            }
        }
        public bool BackupUploadsOnline
        {
            get
            {
                return this._backupuploadqueue != null ? this._backupuploadqueue.Running && !this._backupuploadqueue.IsOffline : false;
            }
        }
        public bool CommsQueueOnline
        {
            get
            {
                return this._commsqueue != null ? this._commsqueue.Running && !this._commsqueue.IsOffline : false;
            }
        }
        public bool BackupCommsQueueOnline
        {
            get
            {
                return this._backupcommsqueue != null ? this._backupcommsqueue.Running && !this._backupcommsqueue.IsOffline : false;
            }
        }
        /// <summary>
        /// Null when there is no download queue or nothing is transferring.
        /// </summary>
        public IDataTransferObject CurrentDownload
        {
            get
            {
                if (this._downloadqueue != null && this._downloadqueue.CurrentTransfer != null)
                    return this._downloadqueue.CurrentTransfer;
                return null;
            }
        }
        public IDataTransferObject CurrentUpload
        {
            get
            {
                if (this._uploadqueue != null && this._uploadqueue.CurrentTransfer != null)
                    return this._uploadqueue.CurrentTransfer;
                return null;
            }
        }
        public IDataTransferObject CurrentBackupUpload
        {
            get
            {
                if (this._backupuploadqueue != null && this._backupuploadqueue.CurrentTransfer != null)
                    return this._backupuploadqueue.CurrentTransfer;
                return null;
            }
        }
        public bool IntegrityCheckInProcess
        {
            get
            {
                return this._integritycheckinprogress;
            }
        }
        /// <summary>
        /// Offline wins if either comms queue is offline or maintenance mode is on. Otherwise a
        /// missing queue counts as empty: a briefcase comms queue holding 0 items with a download
        /// queue holding 3 gives Both. This property never returns DownSync or UpSync.
        /// </summary>
        public SyncState SyncStatus
        {
            get
            {
                if ((this._commsqueue != null && this._commsqueue.IsOffline) || (this._backupcommsqueue != null && this._backupcommsqueue.IsOffline) || this.MaintenanceMode)
                    return SyncState.Offline;
                if ((this._commsqueue != null ? this._commsqueue.ItemCount <= 0 : true) && (this._downloadqueue != null ? this._downloadqueue.ItemCount <= 0 : true) && ((this._uploadqueue != null ? this._uploadqueue.ItemCount <= 0 : true) && ((this._backupcommsqueue != null ? this._backupcommsqueue.ItemCount <= 0 : true) && ((this._backupuploadqueue != null ? this._backupuploadqueue.ItemCount <= 0 : true) && (this._backupdownloadqueue != null ? this._backupdownloadqueue.ItemCount <= 0 : true)))))
                    return SyncState.InSync;
                else
                    return SyncState.Both;
            }
        }
        /// <summary>
        /// Briefcase view that looks only at the briefcase comms queue, so pending transfers alone
        /// still give InSync.
        /// </summary>
        public SyncState SyncStatusBriefcase
        {
            get
            {
                if ((this._commsqueue != null && this._commsqueue.IsOffline) || this.MaintenanceMode)
                    return SyncState.Offline;
                else if (this._commsqueue != null ? this._commsqueue.ItemCount > 0 : false)
                    return SyncState.Both;
                else return SyncState.InSync;
            }
        }
        /// <summary>
        /// Backup view of the same rule, using only the backup comms queue.
        /// </summary>
        public SyncState SyncStatusBackup
        {
            get
            {
                if ((this._backupcommsqueue != null && this._backupcommsqueue.IsOffline) || this.MaintenanceMode)
                    return SyncState.Offline;
                else if (this._backupcommsqueue != null ? this._backupcommsqueue.ItemCount > 0 : false)
                    return SyncState.Both;
                else return SyncState.InSync;
            }
        }
        /// <summary>
        /// Paused means the gate is not set; the pause and resume methods are where the gates
        /// change.
        /// </summary>
        public bool DownloadsPaused
        {
            get
            {
                return !this.DownloadPaused.IsSet;
            }
        }
        public bool UploadsPaused
        {
            get
            {
                return !this.UploadPaused.IsSet;
            }
        }
        public bool BackupUploadsPaused
        {
            get
            {
                return !this.BackupUploadPaused.IsSet;
            }
        }
        public int LanTransferQueueSize
        {
            get
            {
                return this._p2pqueue != null ? this._p2pqueue.ItemCount : 0;
            }
        }

        #region ILogName Members
        public string LogName
        {
            get
            {
                return LOGNAME;
            }
        }
        #endregion

        /// <summary>
        /// LAN handler state changes only update the UI flag.
        /// </summary>
        private void P2PHandlerEnteringOnlineMode(object sender, EventArgs e)
        {
            this._usersession.UIHandler.Status_LanTransferOnline = true;
        }

        private void P2PHandlerEnteringOfflineMode(object sender, EventArgs e)
        {
            this._usersession.UIHandler.Status_LanTransferOnline = false;
        }

        /// <summary>
        /// Flattens the peer list into three arrays indexed alike, so entry i in each array
        /// describes the same peer, and sends them as one eP2PPeerGroupChanged response. An empty
        /// group sends three empty arrays.
        /// </summary>
        public void P2PHandlerPeerGroupChanged(P2PHandler sender)
        {
            PeerInfo[] peers = sender.PeerList;

            string[] ciList = new string[peers.Length];
            string[] labelList = new string[peers.Length];
            string[] ipList = new string[peers.Length];

            int i = 0;
            foreach (PeerInfo info in peers)
            {
                ciList[i] = info.ClientIdent;
                labelList[i] = info.Label;
                ipList[i] = info.IPAddress.ToString();
                ++i;
            }

            ResponseHandler.ResponseStart(ResponseType.eP2PPeerGroupChanged, 0);
            ResponseHandler.ResponseSetStringArrayArgument("ciList", ciList);
            ResponseHandler.ResponseSetStringArrayArgument("labelList", labelList);
            ResponseHandler.ResponseSetStringArrayArgument("ipList", ipList);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }

        /// <summary>
        /// Returns null when the LAN handler is missing or stopped, so callers must handle a
        /// missing socket.
        /// </summary>
        internal Socket RequestP2PDataStream(MessageCode code, PeerInfo peer, params ITransmittable[] data)
        {
            if (this._p2pHandler != null && this._p2pHandler.Running)
            {
                return this._p2pHandler.RequestDataStream(code, peer, data);
            }

            return null;
        }

        /// <summary>
        /// Broadcasts a query to every peer and waits up to 2000 ms for the first reply, which
        /// OnDataAvailable stores. Returns null when the handler is stopped, when there are no
        /// peers (no wait happens) or when no reply arrives in time.
        /// </summary>
        internal P2PResponse SendP2PToAll(MessageCode code, params ITransmittable[] data)
        {
            if (this._p2pHandler != null && this._p2pHandler.Running)
            {
                // The reply slot is cleared before the event is reset, so OnDataAvailable will
                // accept the first answer that arrives from here on.
                lock (this._p2pLock)
                {
                    this._p2pResponse = null;
                }

                this._p2pEvent.Reset();

                if (this._p2pHandler.PeerList.Length > 0)
                {
                    this._p2pHandler.SendMessageToAll(code, data);
                    this._p2pEvent.WaitOne(2000);
                }

                return this._p2pResponse;
            }

            return null;
        }

        /// <summary>
        /// Tags the transfer as backup or briefcase and hands it to the LAN queue; returns false
        /// without queuing when that queue is missing or stopped.
        /// </summary>
        internal bool QueueP2PTransfer(SyncObject transferObject, bool isBackup)
        {
            if (this._p2pqueue != null && this._p2pqueue.Running)
            {
                transferObject.IsBackup = isBackup;
                this._p2pqueue.AddItem(transferObject);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Timer callbacks run on thread-pool threads; each just calls the matching worker, which
        /// re-arms the timer itself.
        /// </summary>
        private void TeamFoldersTimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.UpdateTeamFolders(false);
        }

        private void BackupPositionTimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.UpdateBackupPositions();
        }

        private void SyncTimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.StartSync();
        }

        private void DownSyncDownloadsTimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.StartDownSyncDownloads();
        }


        private void ShareTimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.StartShareSync();
        }

        /// <summary>
        /// Requests the tree below one file id and blocks until the DownSyncTreeObject finishes; it
        /// is queued at the head of the briefcase comms queue. Returns false when that queue is
        /// stopped or offline, when this handler is not running, on failure, or when an exception
        /// is caught and logged.
        /// </summary>
        public bool DownSyncTree(string fileid)
        {
            try
            {
                if (!this._commsqueue.Running || this._commsqueue.IsOffline || !this.Running)
                    return false;

                DownSyncTreeObject downsync = new DownSyncTreeObject(this._usersession, fileid);

                this.QueueSyncItem(downsync, true, false);

                downsync.WaitForFinish(false);

                if (!downsync.Success)
                    this._usersession.LogEvent(this, "DownSyncTreeObject failed, unable to add team folder");

                return downsync.Success;
            }
            catch (Exception ex)
            {
                this._usersession.LogEvent(this, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Polls team folder permissions. The timer is disabled first and re-armed in finally, so
        /// it restarts even when the queue is offline and the method returns early.
        /// </summary>
        private void UpdateTeamFolders(bool fromPresync)
        {
            try
            {
                if (this._teamFoldersTimer != null)
                    this._teamFoldersTimer.Enabled = false;

                if (!this._commsqueue.Running || this._commsqueue.IsOffline || this.MaintenanceMode)
                    return;

                // The fromPresync flag is passed through to the sync object unchanged;
                // StartPreSync passes true and the timer passes false.
                DownSyncTeamFolderPermissions downsync;
                // Sync to get any new team folder permissions
                downsync = new DownSyncTeamFolderPermissions(this._usersession)
                {
                    FromPresync = fromPresync
                };

                this.QueueSyncItem(downsync, true, false);
                downsync.WaitForFinish(false);
                // A timeout is only logged; the object is not aborted here.
                if (downsync.TimedOut)
                    this._usersession.LogEvent(this, "DownSyncTeamFolderPermissions object timed out");
            }
            finally
            {
                if (this._teamFoldersTimer != null)
                {
                    this._teamFoldersTimer.Enabled = true;
                    this._teamFoldersTimer.Start();
                }
            }
        }

        /// <summary>
        /// Reports backup size and remaining bytes through the backup comms queue and blocks until
        /// the request finishes.
        /// </summary>
        private void UpdateBackupPositions()
        {
            try
            {
                // Returning here skips disabling the timer, but the finally block still reloads
                // the interval and starts it.
                if (!this._backupcommsqueue.Running || this._backupcommsqueue.IsOffline || this.MaintenanceMode)
                    return;

                this._backupPositionTimer.Enabled = false;

                // The remaining figure from GetBackupSize has the current upload's position
                // subtracted: progress 400 with the current upload at position 150 sends 250 as
                // remaining.
                long total, progress;

                // Get the change size
                this._usersession.MetadataHandler.GetBackupSize(out total, out progress);

                // Update for current upload
                if (this.CurrentBackupUpload != null)
                    progress = progress - this.CurrentBackupUpload.CurrentPosition;

                Debug.WriteLine("Backup Size: " + total + ", Backup remaining: " + progress);

                UpdateBackupStats sync = new UpdateBackupStats(this._usersession, total, progress);
                // Queued at the head of the backup comms queue.
                this.QueueSyncItem(sync, true, true);
                sync.WaitForFinish();
                if (sync.TimedOut)
                    this._usersession.LogEvent(this, "UpdateBackupStats object timed out");
            }
            finally
            {
                // The first run uses the 10 s interval set in SetupBackupQueues; every later run
                // uses Config.BackupPositionInterval.
                this._backupPositionTimer.Interval = this._usersession.Config.BackupPositionInterval;
                this._backupPositionTimer.Enabled = true;
                this._backupPositionTimer.Start();
            }
        }

        /// <summary>
        /// Asks the server for new downloads and runs the request through the briefcase download
        /// queue rather than the comms queue.
        /// </summary>
        private void StartDownSyncDownloads()
        {
            try
            {
                // If any briefcase transfer queue is missing, stopped or offline, the transfer
                // server is looked up first, which can start the queues.
                if (this._downloadqueue == null || !this._downloadqueue.Running || this._downloadqueue.IsOffline ||
                    this._uploadqueue == null || !this._uploadqueue.Running || this._uploadqueue.IsOffline)
                    this.GetTransferServer();

                // Skipped while the queues still are not running, while downloads are pending or
                // in maintenance mode, so a new listing only starts once earlier downloads have
                // drained.
                if (this._uploadqueue == null || !this._uploadqueue.Running ||
                    this._downloadqueue == null || !this._downloadqueue.Running ||
                    this._downloadqueue.ItemCount > 0 || this.MaintenanceMode)
                    return;

                this._downloadtimer.Enabled = false;

                // The listing starts from Config.LastDownload; errors from earlier downloads are
                // cleared first and the request goes to the tail of the download queue.
                DownSyncDownloads downsync = new DownSyncDownloads(this._usersession, this._usersession.Config.LastDownload);

                this._downloadqueue.ResetErrors();
                this.QueueDownloadSyncItem(downsync, false);

                downsync.WaitForFinish(false);

                // A listing that timed out is aborted before the timer is re-armed.
                if (downsync.TimedOut)
                {
                    downsync.Abort();
                    this._usersession.LogEvent(this, "DownSyncDownloads object timed out");
                }
            }
            finally
            {
                this._downloadtimer.Enabled = true;
                this._downloadtimer.Start();
            }
        }

        /// <summary>
        /// Runs one periodic down sync on the briefcase comms queue and waits for it.
        /// </summary>
        private void StartSync()
        {
            try
            {
                DownSync.DownSync downsync;

                lock (this._syncLock)
                {
                    // Skipped when a down sync is already queued, requeued, in process or current,
                    // when the queue is stopped or offline, or in maintenance mode, so at most one
                    // periodic down sync is pending at a time.
                    if (!this._commsqueue.Running || this._commsqueue.DownCount > 0 ||
                        this._commsqueue.IsOffline || this._commsqueue.RequeuedDownSyncs ||
                        this._commsqueue.InProcess || (this._commsqueue.CurrentItem != null && this._commsqueue.CurrentItem.Direction == SyncDirection.Down)
                        || this.MaintenanceMode)
                        return;

                    this._synctimer.Enabled = false;

                    // Starts from the last committed down sync time, or from Config.SyncStart when
                    // none is stored (a zero-length array).
                    downsync = new DownSync.DownSync(this._usersession, this._usersession.Config.LastDownSync.Length != 0 ? this._usersession.Config.LastDownSync : this._usersession.Config.SyncStart);
                }

                // The queue's error state is cleared and the DownSync goes to the head so it runs
                // before queued items; CommsQueueFinishedDownSync decides afterwards whether its
                // time is committed.
                this._commsqueue.ResetErrors();
                this.QueueSyncItem(downsync, true, false);

                downsync.WaitForFinish(false);

                if (downsync.TimedOut)
                {
                    downsync.Abort();
                    this._usersession.LogEvent(this, "DownSync object timed out");
                }
            }
            finally
            {
                this._synctimer.Enabled = true;
                this._synctimer.Start();
            }
        }

        /// <summary>
        /// Share down sync with the same guards and locking as StartSync but its own timer and
        /// stored time.
        /// </summary>
        private void StartShareSync()
        {
            try
            {
                // Don't bother if we aren't running or we're offline
                DownSyncShares downsync;
                // With no stored share time a new 8-byte array is passed as the starting point.
                lock (this._syncLock)
                {
                    if (!this._commsqueue.Running ||
                        this._commsqueue.DownCount > 0 ||
                        this._commsqueue.IsOffline ||
                        this._commsqueue.RequeuedDownSyncs ||
                        this._commsqueue.InProcess ||
                        (this._commsqueue.CurrentItem != null && this._commsqueue.CurrentItem.Direction == SyncDirection.Down) ||
                        this.MaintenanceMode)
                        return;

                    // Setup the DownSync times
                    this._sharetimer.Enabled = false;

                    // Create the downsync accordingly
                    downsync = new DownSyncShares(this._usersession, this._usersession.Config.LastDownSyncShares.Length != 0 ? this._usersession.Config.LastDownSyncShares : new byte[8]);
                }

                this.QueueSyncItem(downsync, true, false);
                downsync.WaitForFinish(false);
            }
            finally
            {
                this._sharetimer.Enabled = true;
                this._sharetimer.Start();
            }
        }

        /// <summary>
        /// Finds the transfer server and points every transfer queue and the info queue at it.
        /// </summary>
        private void GetTransferServer()
        {
            // Renames the calling thread for diagnostics; callers include thread-pool items and
            // timer callbacks.
            Facade.ThreadSetName("Pool (Get Transfer Server)");
            lock (this._transferLock)
            {
                // Nothing happens while transfers are disabled or the coordinator reports
                // everything interrupted.
                if (this._usersession.Config.DisableTransfer || this._usersession.Coordinator.AllInterrupted)
                    return;

                // A configured address and port take precedence; only without one is the server
                // asked.
                if (string.IsNullOrEmpty(this._usersession.Config.TransferServerAddress))
                {
                    GetTransferServer gts = new GetTransferServer(this._usersession);
                    // With neither comms queue there is no way to ask, so the lookup is abandoned.
                    if (this._commsqueue == null && this._backupcommsqueue == null)
                        return;

                    // Get the transfer server info
                    this._usersession.RebuildChangeStack(false);
                    // The change stack is rebuilt before the request, which goes to the head of
                    // the briefcase comms queue, or of the backup comms queue when no briefcase
                    // queue exists.
                    this.QueueSyncItem(gts, true, (this._commsqueue == null));
                    gts.WaitForFinish(false);

                    // A null server or port 0 means no answer; the queues stay as they are and a
                    // later call tries again.
                    if (gts.Server == null || gts.Port == 0)
                        return;

                    // Start the queues
                    this.StartTransferQueues(gts.Server, gts.Port);
                }
                else
                {
                    this.StartTransferQueues(this._usersession.Config.TransferServerAddress, this._usersession.Config.TransferServerPort);
                }
            }
        }

        /// <summary>
        /// Points each existing transfer queue and the info queue at server:port and starts any
        /// that are stopped; the UI is marked online before connecting. Calling it again with a new
        /// endpoint only repoints queues that are already running.
        /// </summary>
        private void StartTransferQueues(string server, int port)
        {
            this._usersession.LogEvent(this, "Connecting to transfer server on " + server + ":" + port);
            this._usersession.UIHandler.Status_DownloadsOnline = true;
            this._usersession.UIHandler.Status_UploadsOnline = true;

            // Set the server
            if (this._uploadqueue != null)
            {
                this._usersession.LogEvent(this, "For upload queue, changing transfer end point to " + server + ":" + port);
                this._uploadqueue.SetServer(server, port);
                if (!this._uploadqueue.Running)
                    this._uploadqueue.Start();
            }

            if (this._backupuploadqueue != null)
            {
                this._usersession.LogEvent(this, "For backup queue, changing transfer end point to " + server + ":" + port);
                this._backupuploadqueue.SetServer(server, port);
                if (!this._backupuploadqueue.Running)
                    this._backupuploadqueue.Start();
            }

            // Set the server
            if (this._downloadqueue != null)
            {
                this._downloadqueue.SetServer(server, port);
                if (!this._downloadqueue.Running)
                    this._downloadqueue.Start();

                // The download timer goes back to its configured base interval once downloads are
                // reachable.
                this.ResetDownloadInterval();
            }

            if (this._backupdownloadqueue != null)
            {
                this._backupdownloadqueue.SetServer(server, port);
                if (!this._backupdownloadqueue.Running)
                    this._backupdownloadqueue.Start();
            }

            // Set the server
            if (this._infoqueue != null)
            {
                this._infoqueue.SetServer(server, port);
                if (!this._infoqueue.Running)
                    this._infoqueue.Start();
            }

            this._usersession.LoadPriority();
        }

        /// <summary>
        /// Creates the backup queues and statistics timer without starting them; Start or
        /// UpdateRunningQueues start the comms and hash queues, and StartTransferQueues starts the
        /// transfer queues.
        /// </summary>
        void SetupBackupQueues()
        {
            this._backuphashqueue = new HashQueue(this._usersession);
            // Same UI forwarding as the briefcase hash queue, with true as the backup flag.
            this._backuphashqueue.OnBeginHash += new BeginHashEvent((size, path) => this._usersession.UIHandler.SetHashingFile(size, path, true));
            this._backuphashqueue.OnEndHash += new EndHashEvent((size, path) => this._usersession.UIHandler.SetHashingFile(size, null, true));
            this._backuphashqueue.OnProgressChanged += new HashProgressChangedEvent((size, filepath, percent, currentposition, totalsize) => this._usersession.UIHandler.SetHashProgress(size, filepath, percent, currentposition, totalsize, true));

            // Shares the control-command and online/offline handlers with the briefcase comms
            // queue but has its own begin and end handlers, which keep a separate operations log.
            this._backupcommsqueue = new CommunicationQueue(this._usersession, true);
            this._backupcommsqueue.OnAuthenticationFail += new AuthenticationFailEvent(this.CommsQueueAuthenticationFailedHandler);
            this._backupcommsqueue.OnAuthenticationRequired += new AuthenticationRequiredEvent(this.CommsQueueAuthenticationRequiredHandler);
            this._backupcommsqueue.OnBeginSyncingItem += new SyncingItemEvent(this.BackupCommsQueueBeginSyncingItemHandler);
            this._backupcommsqueue.OnControlCommand += new ControlCommandEvent(this.CommsQueueControlCommandHandler);
            this._backupcommsqueue.OnEndSyncingItem += new SyncingItemEvent(this.BackupCommsQueueEndSyncingItemHandler);
            this._backupcommsqueue.OnEnteringOfflineMode += new EnteringOfflineModeEvent(this.CommsQueueEnteringOfflineModeHandler);
            this._backupcommsqueue.OnEnteringOnlineMode += new EnteringOnlineModeEvent(this.CommsQueueEnteringOnlineModeHandler);

            // Backup Uploads
            this._backupuploadqueue = new TransferQueue(this._usersession, true, SyncDirection.Up);
            // Time filtering is enabled only on the backup upload queue.
            this._backupuploadqueue.EnableTimeFilter = true;
            this._backupuploadqueue.OnAuthenticationFail += new AuthenticationFailEvent(this.CommsQueueAuthenticationFailedHandler);
            this._backupuploadqueue.OnAuthenticationRequired += new AuthenticationRequiredEvent(this.CommsQueueAuthenticationRequiredHandler);
            this._backupuploadqueue.OnBeginSyncingItem += new SyncingTransferItemEvent(this.BackupUploadQueueBeginSyncingItemHandler);
            this._backupuploadqueue.OnEndSyncingItem += new SyncingTransferItemEvent(this.BackupUploadQueueEndSyncingItemHandler);
            this._backupuploadqueue.OnEnteringOfflineMode += new EnteringOfflineModeEvent(this.TransferQueueEnteringOfflineModeHandler);
            this._backupuploadqueue.OnEnteringOnlineMode += new EnteringOnlineModeEvent(this.TransferQueueEnteringOnlineModeHandler);

            // The backup download queue has only authentication and online/offline handlers, so no
            // progress is reported for it.
            this._backupdownloadqueue = new TransferQueue(this._usersession, true, SyncDirection.Down);
            this._backupdownloadqueue.OnAuthenticationFail += new AuthenticationFailEvent(this.CommsQueueAuthenticationFailedHandler);
            this._backupdownloadqueue.OnAuthenticationRequired += new AuthenticationRequiredEvent(this.CommsQueueAuthenticationRequiredHandler);
            this._backupdownloadqueue.OnEnteringOfflineMode += new EnteringOfflineModeEvent(this.TransferQueueEnteringOfflineModeHandler);
            this._backupdownloadqueue.OnEnteringOnlineMode += new EnteringOnlineModeEvent(this.TransferQueueEnteringOnlineModeHandler);

            // For backup statistics
            this._backupPositionTimer = new System.Timers.Timer()
            {
                Interval = 10000.0,
                AutoReset = false
            };
            // The first statistics update comes 10 s after the timer starts;
            // FullBackupScanComplete and UpdateRunningQueues start it.
            this._backupPositionTimer.Elapsed += new ElapsedEventHandler(this.BackupPositionTimerElapsed);
        }

        /// <summary>
        /// Turns queued local changes into sync objects. Each pass waits up to 5 s for work, holds
        /// the oldest entry until Config.StackWorkerDelay ms after it was added, then maps it and
        /// queues it on the comms queue named by the file's Backup flag. Exceptions are logged and
        /// the loop continues until Stop clears _stackRunning.
        /// </summary>
        private void StackThreadWorker()
        {
            Facade.ThreadSetName("Synchronisation Handler Stack");
            while (this._stackRunning)
            {
                try
                {
                    // Monitor.Enter below is paired with Exit in the finally; a continue inside
                    // the try still runs that finally, so the lock is released on every path.
                    StackEntry stackentry;

                    // ------- Critical Section ------
                    Monitor.Enter(this._stack);

                    // Wait if we have to
                    try
                    {
                        // Monitor.Wait releases the lock while waiting and returns on
                        // AddEntryToStack's Pulse for the first item, on Stop's Pulse, or after 5
                        // s; if the queue is still empty the loop goes round so the _stackRunning
                        // test can end the thread.
                        if (this._stack.Count == 0)
                            Monitor.Wait(this._stack, 5000);

                        // Check we should still be running
                        if (this._stack.Count == 0)
                        {
                            // Timeout, jump out
                            continue;
                        }

                        // Check if we should take the item now
                        double elapsed = (DateTime.Now - this._stack.Peek().Added).TotalMilliseconds - this._usersession.Config.StackWorkerDelay;
                        // Negative means the head entry is still too young. Example: delay 2000 ms
                        // and an entry added 500 ms ago give 500 − 2000 = −1500, so the thread
                        // waits 1500 ms and re-checks; a Pulse can end that wait early. Only the
                        // head is dequeued, so a young head holds back every entry behind it.
                        if (elapsed < 0)
                        {
                            Monitor.Wait(this._stack, (int)Math.Ceiling(Math.Abs(elapsed)));
                            continue;
                        }

                        // Get the next "file"
                        stackentry = this._stack.Dequeue();
                    }
                    finally
                    {
                        Monitor.Exit(this._stack);
                        // ------- End Critical Section ------
                    }

                    if (stackentry == null)
                        continue;

                    // Do the work
                    GardaliaFileData data = stackentry.FileData;
                    ChangeType type = stackentry.Type;
                    SyncObject syncobject = null;

                    // Each change type maps to a file or folder object. Contents, Upload and
                    // Duplicate changes produce objects only for files; a folder entry of those
                    // types, or any other type, yields nothing.
                    switch (type)
                    {
                        case ChangeType.Create:
                            if (data.Type == FileType.File)
                                syncobject = new FileCreateObject(this._usersession, data.Id);
                            else
                                syncobject = new FolderCreateObject(this._usersession, data.Id);
                            break;
                        case ChangeType.Delete:
                            if (data.Type == FileType.File)
                                syncobject = new FileDeleteObject(this._usersession, data.Id);
                            else
                                syncobject = new FolderDeleteObject(this._usersession, data.Id);
                            break;
                        case ChangeType.Rename:
                            if (data.Type == FileType.File)
                                syncobject = new FileRenameObject(this._usersession, data.Id);
                            else
                                syncobject = new FolderRenameObject(this._usersession, data.Id);
                            break;
                        case ChangeType.Update:
                            // Ignore if we have created it
                            if (data.ChangeLogContains(ChangeType.Create))
                            {
                            }
                            else
                            {
                                if (data.Type == FileType.File)
                                    syncobject = new UpdateFileObject(this._usersession, data.Id);
                                else
                                    syncobject = new UpdateFolderObject(this._usersession, data.Id);
                            }
                            break;
                        case ChangeType.Move:
                            if (data.Type == FileType.File)
                                syncobject = new FileMoveObject(this._usersession, data.Id);
                            else
                                syncobject = new FolderMoveObject(this._usersession, data.Id);
                            break;
                        case ChangeType.Contents:
                            if (data.Type == FileType.File)
                            {
                                syncobject = new FileContentsChangeObject(this._usersession, data.Id, data.Path);
                            }
                            break;
                        case ChangeType.Upload:
                            {
                                if (data.Type == FileType.File)
                                    syncobject = new DirectUploadChangeObject(this._usersession, data.Id, data.Path);
                            }
                            break;
                        case ChangeType.Duplicate:
                            if (data.Type == FileType.File)
                                syncobject = new FileDuplicateObject(this._usersession, data.Id, data.Path);
                            break;
                        default:
                            break;
                    }

                    // Wrapped in a SyncItem and added at the tail of the backup or briefcase comms
                    // queue according to data.Backup.
                    if (syncobject != null)
                        this.QueueSyncItem(new SyncItem(syncobject), false, data.Backup);
                }
                catch (Exception ex)
                {
                    this._usersession.LogEvent(this, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Both conflict helpers queue at the head of the backup or briefcase comms queue named by
        /// the conflict.
        /// </summary>
        private void QueueConflictResolution(Conflict conflict)
        {
            ConflictResolutionObject conflictremediation = new ConflictResolutionObject(this._usersession, conflict);
            this.QueueSyncItem(conflictremediation, true, conflict.IsBackup);
        }

        private void QueueDataConflictResolution(Conflict conflict)
        {
            DataConflictResolutionObject conflictremediation = new DataConflictResolutionObject(this._usersession, conflict);
            this.QueueSyncItem(conflictremediation, true, conflict.IsBackup);
        }



        /// <summary>
        /// Aborts downloads by path on each running download queue and the LAN queue; stopped or
        /// missing queues are skipped.
        /// </summary>
        private void AbortDownloadByPath(string path, bool fromFilesystem)
        {
            if (this._downloadqueue != null && this._downloadqueue.Running)
                this._downloadqueue.AbortByPath(path, fromFilesystem);

            if (this._backupdownloadqueue != null && this._backupdownloadqueue.Running)
                this._backupdownloadqueue.AbortByPath(path, fromFilesystem);

            if (this._p2pqueue != null && this._p2pqueue.Running)
                this._p2pqueue.AbortByPath(path, fromFilesystem);
        }

        /// <summary>
        /// Sends a file to the hash queue matching its Backup flag. The size is read first; if the
        /// matching hash queue is missing or stopped the file is not queued.
        /// </summary>
        internal void QueueForHash(GardaliaFileData fileData)
        {
            long size = this._usersession.MetadataHandler.GetFileSize(fileData, true);

            if (this._briefcasehashqueue != null && this._briefcasehashqueue.Running && !fileData.Backup)
            {
                this._briefcasehashqueue.QueueItem(fileData.Id, size);
            }
            else if (this._backuphashqueue != null && this._backuphashqueue.Running && fileData.Backup)
            {
                this._backuphashqueue.QueueItem(fileData.Id, size);
            }
        }

        /// <summary>
        /// True only when Config.ClearUpload is on and ShouldDownloadFile says the file would not
        /// be kept locally.
        /// </summary>
        internal bool ShouldClearUpload(GardaliaFileData fileData, long size)
        {
            if (!this._usersession.Config.ClearUpload)
                return false;

            return !this.ShouldDownloadFile(fileData, size);
        }

        /// <summary>
        /// The Config methods compute and return the new interval; these wrappers apply it to the
        /// timer when that timer exists. Setting Interval after a System.Timers.Timer has started
        /// resets its count; on a stopped timer it takes effect at the next Start.
        /// </summary>
        internal void IncreaseShareInterval()
        {
            this.SetShareInterval(this._usersession.Config.IncreaseShareInterval());
        }

        internal void SetShareInterval(double intervalInMilliseconds)
        {
            if (this._sharetimer != null)
                this._sharetimer.Interval = intervalInMilliseconds;
        }

        internal void ResetShareInterval()
        {
            this.SetShareInterval(this._usersession.Config.ResetShareInterval());
        }

        /// <summary>
        /// Sync interval counterparts; the offline handler calls ResetSyncInterval.
        /// </summary>
        internal void IncreaseSyncInterval()
        {
            this.SetSyncInterval(this._usersession.Config.IncreaseSyncInterval());
        }

        internal void DecreaseSyncInterval()
        {
            this.SetSyncInterval(this._usersession.Config.DecreaseSyncInterval());
        }

        internal void SetSyncInterval(double intervalInMilliseconds)
        {
            if (this._synctimer != null)
                this._synctimer.Interval = intervalInMilliseconds;
        }

        internal void ResetSyncInterval()
        {
            this.SetSyncInterval(this._usersession.Config.ResetSyncInterval());
        }

        /// <summary>
        /// Download interval counterparts; StartTransferQueues calls ResetDownloadInterval.
        /// </summary>
        internal void IncreaseDownloadInterval()
        {
            this.SetDownloadInterval(this._usersession.Config.IncreaseDownloadInterval());
        }

        internal void SetDownloadInterval(double intervalInMilliseconds)
        {
            if (this._downloadtimer != null)
                this._downloadtimer.Interval = intervalInMilliseconds;
        }

        internal void ResetDownloadInterval()
        {
            this.SetDownloadInterval(this._usersession.Config.ResetDownloadInterval());
        }

        /// <summary>
        /// Queues at the tail through AddItemNoChecks. When the target comms queue is missing, the
        /// object is completed if it implements ICompletable and the refusal is logged.
        /// </summary>
        internal void QueueSyncItemNoChecks(SyncObject syncObject, bool isBackup)
        {
            syncObject.IsBackup = isBackup;

            if (!isBackup && this._commsqueue == null)
            {
                ICompletable completableObject = syncObject as ICompletable;
                if (completableObject != null)
                    completableObject.Complete();

                this._usersession.LogEvent(this, "Cannot queue " + syncObject.GetType() + " because comms queue is offline");
            }
            else if (isBackup && this._backupcommsqueue == null)
            {
                ICompletable completableObject = syncObject as ICompletable;
                if (completableObject != null)
                    completableObject.Complete();

                this._usersession.LogEvent(this, "Cannot queue " + syncObject.GetType() + " because backupcomms queue is offline");
            }
            else if (!isBackup)
                this._commsqueue.AddItemNoChecks(syncObject);
            else
                this._backupcommsqueue.AddItemNoChecks(syncObject);
        }

        /// <summary>
        /// Batch form: items keep their own IsBackup values and are not completed when the queue is
        /// missing; the refusal is only logged.
        /// </summary>
        internal void QueueSyncItemBatch(SyncObject[] syncObjects, bool isBackup)
        {
            if (!isBackup && this._commsqueue == null)
            {
                this._usersession.LogEvent(this, "Cannot queue " + syncObjects.Length + " sync items because comms queue is offline");
            }
            else if (isBackup && this._backupcommsqueue == null)
            {
                this._usersession.LogEvent(this, "Cannot queue " + syncObjects.Length + " sync items because backup comms queue is offline");
            }
            else if (!isBackup)
                this._commsqueue.AddItemBatch(syncObjects);
            else
                this._backupcommsqueue.AddItemBatch(syncObjects);
        }

        /// <summary>
        /// Tags the item and returns it to the info queue through ReQueueItem.
        /// </summary>
        internal void ReQueueInfoItem(SyncObject syncObject, bool isBackup)
        {
            syncObject.IsBackup = isBackup;
            this._infoqueue.ReQueueItem(syncObject);
        }

        /// <summary>
        /// Head or tail of the info queue; with no info queue the object is completed if possible
        /// and the refusal logged, as in QueueSyncItem.
        /// </summary>
        internal void QueueInfoItem(SyncObject syncObject, bool next, bool isBackup)
        {
            syncObject.IsBackup = isBackup;

            if (this._infoqueue == null)
            {
                ICompletable completableObject = syncObject as ICompletable;
                if (completableObject != null)
                    completableObject.Complete();

                this._usersession.LogEvent(this, "Cannot queue " + syncObject.GetType() + " because info queue is offline");
            }
            else if (next)
                this._infoqueue.AddItemNext(syncObject);
            else
                this._infoqueue.AddItem(syncObject);
        }

        /// <summary>
        /// Requeues on the comms queue named by isBackup; when that queue is missing the object is
        /// dropped without a log entry.
        /// </summary>
        internal void ReQueue(SyncObject syncObject, bool isBackup)
        {
            syncObject.IsBackup = isBackup;
            if (!isBackup && this._commsqueue != null)
                this._commsqueue.ReQueueItem(syncObject);
            else if (isBackup && this._backupcommsqueue != null)
                this._backupcommsqueue.ReQueueItem(syncObject);
        }

        /// <summary>
        /// The transfer-queue helpers throw when the selected queue does not exist, whereas the
        /// comms helpers log and complete the object.
        /// </summary>
        internal void QueueDownloadSyncItem(SyncObject obj, bool isBackup)
        {
            obj.IsBackup = isBackup;

            if (!isBackup && this._downloadqueue != null)
                this._downloadqueue.AddItem(obj);
            else if (isBackup && this._backupdownloadqueue != null)
                this._backupdownloadqueue.AddItem(obj);
            else
                throw new Exception("Queue was not instantiated. Could not queue download sync item.");
        }

        internal void ReQueueDownloadSyncItem(SyncObject obj, bool isBackup)
        {
            obj.IsBackup = isBackup;

            if (!isBackup && this._downloadqueue != null)
                this._downloadqueue.ReQueueItem(obj);
            else if (isBackup && this._backupdownloadqueue != null)
                this._backupdownloadqueue.ReQueueItem(obj);
            else
                throw new Exception("Queue was not instantiated. Could not queue download sync item.");
        }

        /// <summary>
        /// Upload counterpart with the same throwing rule.
        /// </summary>
        internal void QueueUploadSyncItem(SyncObject obj, bool isBackup)
        {
            obj.IsBackup = isBackup;
            if (!isBackup && this._uploadqueue != null)
                this._uploadqueue.AddItem(obj);
            else if (isBackup && this._backupuploadqueue != null)
                this._backupuploadqueue.AddItem(obj);
            else
                throw new Exception("Queue was not instantiated. Could not queue upload sync item.");
        }

        /// <summary>
        /// Batch of uploads; the items are not re-tagged with IsBackup here.
        /// </summary>
        internal void QueueUploads(SyncObject[] transferObjects, bool isBackup)
        {
            if (!isBackup && this._uploadqueue != null)
                this._uploadqueue.AddItemBatch(transferObjects);
            else if (isBackup && this._backupuploadqueue != null)
                this._backupuploadqueue.AddItemBatch(transferObjects);
            else
                throw new Exception("Queue was not instantiated. Could not queue uploads.");
        }

        internal void ReQueueUploadSyncItem(SyncObject obj, bool isBackup)
        {
            obj.IsBackup = isBackup;

            if (!isBackup && this._uploadqueue != null)
                this._uploadqueue.ReQueueItem(obj);
            else if (isBackup && this._backupuploadqueue != null)
                this._backupuploadqueue.ReQueueItem(obj);
            else
                throw new Exception("Queue was not instantiated. Could not queue upload sync item.");
        }

        /// <summary>
        /// Chooses by Direction: Up goes to an upload queue, any other direction to a download
        /// queue.
        /// </summary>
        internal void QueueTransfer(SyncObject transferObject, bool isBackup)
        {
            if (transferObject.Direction == SyncDirection.Up)
            {
                this.QueueUploadSyncItem(transferObject, isBackup);
            }
            else
            {
                this.QueueDownloadSyncItem(transferObject, isBackup);
            }
        }

        internal void ReQueueTransfer(SyncObject transferObject, bool isBackup)
        {
            if (transferObject.Direction == SyncDirection.Up)
            {
                this.ReQueueUploadSyncItem(transferObject, isBackup);
            }
            else
            {
                this.ReQueueDownloadSyncItem(transferObject, isBackup);
            }
        }

        /// <summary>
        /// Puts a transfer at the head of the matching queue and returns AddItemNext's answer; a
        /// missing queue is logged and gives false. The object is cast with as, so a SyncObject
        /// that is not an IDataTransferObject reaches AddItemNext as null.
        /// </summary>
        internal bool QueueTransferNext(SyncObject transferObject, bool isBackup)
        {
            transferObject.IsBackup = isBackup;
            if (transferObject.Direction == SyncDirection.Up)
            {
                if (!isBackup && this._uploadqueue != null)
                    return this._uploadqueue.AddItemNext(transferObject as IDataTransferObject);
                else if (!isBackup)
                {
                    this._usersession.LogEvent(this, "Upload queue is null");
                    return false;
                }
                else if (this._backupuploadqueue != null)
                    return this._backupuploadqueue.AddItemNext(transferObject as IDataTransferObject);
                else
                {
                    this._usersession.LogEvent(this, "BackupUpload queue is null");
                    return false;
                }
            }
            else
            {
                if (!isBackup && this._downloadqueue != null)
                    return this._downloadqueue.AddItemNext(transferObject as IDataTransferObject);
                else if (!isBackup)
                {
                    this._usersession.LogEvent(this, "Download queue is null");
                    return false;
                }
                else if (this._backupdownloadqueue != null)
                    return this._backupdownloadqueue.AddItemNext(transferObject as IDataTransferObject);
                else
                {
                    this._usersession.LogEvent(this, "Backup Download queue is null");
                    return false;
                }
            }
        }

        /// <summary>
        /// Main routing for sync objects: isBackup picks the briefcase or backup comms queue and
        /// next picks head (AddItemNext) or tail (AddItem); next = true with isBackup = false goes
        /// to the head of the briefcase queue. A missing target queue completes the object if
        /// possible and logs instead of throwing.
        /// </summary>
        internal void QueueSyncItem(SyncObject syncObject, bool next, bool isBackup)
        {
            syncObject.IsBackup = isBackup;

            if (!isBackup && this._commsqueue == null)
            {
                ICompletable completableObject = syncObject as ICompletable;
                if (completableObject != null)
                    completableObject.Complete();

                this._usersession.LogEvent(this, "Cannot queue " + syncObject.GetType() + " because comms queue is offline");
            }
            else if (isBackup && this._backupcommsqueue == null)
            {
                ICompletable completableObject = syncObject as ICompletable;
                if (completableObject != null)
                    completableObject.Complete();

                this._usersession.LogEvent(this, "Cannot queue " + syncObject.GetType() + " because backupcomms queue is offline");
            }
            else if (next && !isBackup)
                this._commsqueue.AddItemNext(syncObject);
            else if (next)
                this._backupcommsqueue.AddItemNext(syncObject);
            else if (!isBackup)
                this._commsqueue.AddItem(syncObject);
            else
                this._backupcommsqueue.AddItem(syncObject);
        }

        internal void QueueDownloads(SyncObject[] transferObjects, bool isBackup)
        {
            if (!isBackup && this._downloadqueue != null)
                this._downloadqueue.AddItemBatch(transferObjects);
            else if (isBackup && this._backupdownloadqueue != null)
                this._backupdownloadqueue.AddItemBatch(transferObjects);
            else
                throw new Exception("Queue was not instantiated. Could not queue downloads.");
        }

        /// <summary>
        /// Works out the combined state from both comms queues whenever the briefcase queue starts
        /// an item.
        /// </summary>
        private void CommsQueueBeginSyncingItemHandler(CommunicationQueue sender, ICommunicationObject commobject)
        {
            if (this.MaintenanceMode)
                this._syncstate = SyncState.Offline;
            else if (this._commsqueue != null && this._commsqueue.IsOffline)
                this._syncstate = SyncState.Offline;
            else if (this._backupcommsqueue != null && this._backupcommsqueue.IsOffline)
                this._syncstate = SyncState.Offline;
            else
            {
                // Example: briefcase DownCount 2, UpCount 0 and no backup queue give DownSync. Add
                // one backup upload and neither of the first two tests passes, and since no single
                // queue has both kinds, the state is left as it was. With all counts at 0 nothing
                // is assigned, unlike the end handler.
                if (((this._commsqueue != null && this._commsqueue.DownCount > 0) || (this._backupcommsqueue != null && this._backupcommsqueue.DownCount > 0)) &&
                    ((this._commsqueue == null || this._commsqueue.UpCount == 0) && (this._backupcommsqueue == null || this._backupcommsqueue.UpCount == 0))
                    )
                    this._syncstate = SyncState.DownSync;
                else if (((this._commsqueue != null && this._commsqueue.UpCount > 0) || (this._backupcommsqueue != null && this._backupcommsqueue.UpCount > 0)) &&
                    ((this._commsqueue == null || this._commsqueue.DownCount == 0) && (this._backupcommsqueue == null || this._backupcommsqueue.DownCount == 0)))
                    this._syncstate = SyncState.UpSync;
                else if ((this._commsqueue != null && this._commsqueue.DownCount > 0 && this._commsqueue.UpCount > 0) || (this._backupcommsqueue != null && this._backupcommsqueue.DownCount > 0 && this._backupcommsqueue.UpCount > 0))
                    this._syncstate = SyncState.Both;
            }
        }

        /// <summary>
        /// Same state rules as the begin handler, with InSync when no test matches; afterwards the
        /// finished item is logged and UI progress advanced.
        /// </summary>
        private void CommsQueueEndSyncingItemHandler(CommunicationQueue sender, ICommunicationObject commobject)
        {
            if (this.MaintenanceMode)
                this._syncstate = SyncState.Offline;
            else if (this._commsqueue != null && this._commsqueue.IsOffline)
                this._syncstate = SyncState.Offline;
            else if (this._backupcommsqueue != null && this._backupcommsqueue.IsOffline)
                this._syncstate = SyncState.Offline;
            else
            {
                if (((this._commsqueue != null && this._commsqueue.DownCount > 0) || (this._backupcommsqueue != null && this._backupcommsqueue.DownCount > 0)) && 
                    ((this._commsqueue == null || this._commsqueue.UpCount == 0) && (this._backupcommsqueue == null || this._backupcommsqueue.UpCount == 0))
                    )
                    this._syncstate = SyncState.DownSync;
                else if (((this._commsqueue != null && this._commsqueue.UpCount > 0) || (this._backupcommsqueue != null && this._backupcommsqueue.UpCount > 0)) && 
                    ((this._commsqueue == null || this._commsqueue.DownCount == 0) && (this._backupcommsqueue == null || this._backupcommsqueue.DownCount == 0)))
                    this._syncstate = SyncState.UpSync;
                else if ((this._commsqueue != null && this._commsqueue.DownCount > 0 && this._commsqueue.UpCount > 0) || (this._backupcommsqueue != null && this._backupcommsqueue.DownCount > 0 && this._backupcommsqueue.UpCount > 0))
                    this._syncstate = SyncState.Both;
                else
                    this._syncstate = SyncState.InSync;
            }

            // Only upward or downward items with a display name are recorded or counted toward
            // pre-sync progress.
            if ((commobject.Direction != SyncDirection.Up && commobject.Direction != SyncDirection.Down) || String.IsNullOrEmpty(commobject.DisplayName))
                return;

            // The list is newest first and capped at 300: the oldest entries are removed from the
            // end before the new one is added at the front.
            lock (this._lastCommsOperations)
            {
                while (this._lastCommsOperations.Count >= 300)
                {
                    this._lastCommsOperations.RemoveLast();
                }

                this._lastCommsOperations.AddFirst(String.Format("{0:dd/MM/yyyy HH:mm:ss} {1}", DateTime.Now, commobject.DisplayName));
            }

            // Passes the remaining item count of the queue that raised the event to the pre-sync
            // panel.
            this._usersession.UIHandler.PreSync_CompleteItem(sender.ItemCount);

            // The integrity-check completion notice appears once, when this queue and the backup
            // queue are both empty.
            if (this._alertonempty && sender.ItemCount == 0 && (this._backupcommsqueue == null || this._backupcommsqueue.ItemCount == 0))
            {
                this._alertonempty = false;
                this._usersession.ShowNotification(this._usersession.UIHandler.GetResourceString("IntegrityCheck_SyncFinished", "All updates required by the integrity check have been completed successfully."), ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Runs when the briefcase comms queue finishes a down sync. Errors or outstanding
        /// conflicts stop any commit. Otherwise a stored pre-sync time marks the pre-sync finished
        /// and releases StartPreSync; failing that, an integrity sync time is committed if the
        /// integrity check asked for it. A CommitServerTime is then queued at the head when
        /// ShouldCommitSyncTime is set, unless the last message was already a CommitServerTime or
        /// IntegrityCheckStream.
        /// </summary>
        private void CommsQueueFinishedDownSync(bool witherrors, SyncObject lastSyncMsg)
        {
            lock (this._syncLock)
            {
                if (witherrors)
                {
                    this._usersession.LogEvent(this, "Finished down sync with errors, not committing");
                    return;
                }

                if (this._usersession.HasConflicts)
                    this._usersession.LogEvent(this, "Finished down sync with conflicts, not committing");
                else
                {
                    if (this._usersession.Config.PreSyncTime.Length != 0)
                    {
                        this._usersession.Config.SetFinishedPreSync();
                        if (this._presyncevent != null)
                        {
                            this._presynccomplete = true;
                            this._presyncevent.Set();
                        }
                    }
                    else if (this._usersession.Config.IntegritySyncTime.Length != 0 && this._commitintegritytime)
                    {
                        this._usersession.Config.SetFinishedIntegritySync();
                    }

                    if (
                        lastSyncMsg == null ||
                        (lastSyncMsg.GetType() != typeof(CommitServerTime) &&
                         lastSyncMsg.GetType() != typeof(IntegrityCheckStream)))
                    {
                        if (this.ShouldCommitSyncTime)
                        {
                            CommitServerTime commitTime = new CommitServerTime(this._usersession, ServerTimeType.Sync);
                            this.QueueSyncItem(commitTime, true, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows the offline warning once per outage. A pre-sync that has not finished, or one
        /// whose pre-sync time is still stored, is marked incomplete and its waiter released so
        /// StartPreSync can throw. The sync interval is reset and the sync timer stopped; the
        /// online handler restarts it.
        /// </summary>
        private void CommsQueueEnteringOfflineModeHandler()
        {
            if (this._wasOffline)
                return;

            this._wasOffline = true;

            this._usersession.LogEvent(this, "Comms queue entering offline mode");
            this._usersession.UIHandler.Status_SyncOnline = false;
            this._syncstate = SyncState.Offline;

            lock (_presynclock)
            {
                if (!this._presynccomplete || (this._usersession.Config.PreSyncTime.Length != 0))
                {
                    this._presynccomplete = false;
                    if (this._presyncevent != null)
                        this._presyncevent.Set();
                }
            }

            this.ResetSyncInterval();
            if (this._synctimer != null)
                this._synctimer.Stop();

            // Both {0} placeholders in the resource string are filled with the product name
            // resource.
            this._usersession.ShowNotification(string.Format(this._usersession.UIHandler.GetResourceString("GardaliaOffline", "{0} is not currently connected to the {0} servers"), this._usersession.UIHandler.GetResourceString("ProductName", "Gardalia")), ToolTipIcon.Warning);
        }

        /// <summary>
        /// Restarts periodic syncing when a comms queue reconnects. During an integrity check it
        /// returns right after logging, leaving the UI and timers alone. If any transfer queue is
        /// still offline the transfer server is looked up again.
        /// </summary>
        private void CommsQueueEnteringOnlineModeHandler()
        {
            this._usersession.LogEvent(this, "Comms queue entering online mode");

            if (this._integritycheckinprogress)
                return;

            if (this._synctimer != null)
                this._synctimer.Start();

            if (this._wasOffline)
            {
                this._usersession.ShowNotification(string.Format(this._usersession.UIHandler.GetResourceString("GardaliaOnline", "The connection to the Gardalia servers has been restored"), this._usersession.UIHandler.GetResourceString("ProductName", "Gardalia")), ToolTipIcon.Info);
                this._wasOffline = false;
            }

            this._usersession.UIHandler.Status_SyncOnline = true;
            this._syncstate = SyncState.InSync;

            if ((this._backupdownloadqueue != null && this._backupdownloadqueue.IsOffline) || (this._backupuploadqueue != null && this._backupuploadqueue.IsOffline) || (this._uploadqueue != null && this._uploadqueue.IsOffline) || (this._downloadqueue != null && this._downloadqueue.IsOffline))
                this.GetTransferServer();
        }

        /// <summary>
        /// Runs as the briefcase comms queue pre-processes requeued items. During a pre-sync it
        /// only marks the pre-sync complete. Otherwise it queues a DownSync at the tail from
        /// Config.SyncStart when that is set, the queue has no errors and maintenance mode is off,
        /// or else from Config.LastDownSync if one is stored.
        /// </summary>
        private void CommsQueuePreProcessingRequeuedItemsHandler(int requeuedcount)
        {
            if (this._presyncevent != null)
            {
                this._presynccomplete = true;
                this._presyncevent.Set();
            }
            // Whatever comms queue is running for this pc do the downsync
            else if (this._commsqueue != null && this._usersession.Config.SyncStart.Length > 0 && !this._commsqueue.HasErrors && !this.MaintenanceMode)
            {
                this.QueueSyncItem(new DownSync.DownSync(this._usersession, this._usersession.Config.SyncStart), false, false);
            }
            else if (this._commsqueue != null && this._usersession.Config.LastDownSync.Length > 0)
            {
                this.QueueSyncItem(new DownSync.DownSync(this._usersession, this._usersession.Config.LastDownSync), false, false);
            }
        }

        /// <summary>
        /// Server control commands run on the thread pool so the queue's event handler returns at
        /// once; other codes are ignored.
        /// </summary>
        private void CommsQueueControlCommandHandler(Message message)
        {
            switch (message.Code)
            {
                case MessageCode.SendLogsControl:
                    ThreadPool.QueueUserWorkItem(new WaitCallback(this.ControlCommand_SendLogs), message);
                    break;
                case MessageCode.SendRegistryControl:
                    ThreadPool.QueueUserWorkItem(new WaitCallback(this.ControlCommand_SendRegistry), message);
                    break;
                case MessageCode.SendMetadataControl:
                    ThreadPool.QueueUserWorkItem(new WaitCallback(this.ControlCommand_SendMetadata), message);
                    break;
                case MessageCode.UploadFileControl:
                    ThreadPool.QueueUserWorkItem(new WaitCallback(this.ControlCommand_UploadFile), message);
                    break;
            }
        }

        /// <summary>
        /// The first data element, if any, is read as an Account and passed with the numeric
        /// message code to the session.
        /// </summary>
        private void CommsQueueAuthenticationFailedHandler(Message msg)
        {
            Account address = msg.Data.Length <= 0 ? null : new Account(msg.Data[0]);
            this._usersession.AuthenticationFailed((int)msg.Code, address);
        }



        /// <summary>
        /// Builds credentials from the stored user name, password and client ident, and adds the
        /// client version after unpacking it into major, minor, build and revision.
        /// </summary>
        private void CommsQueueAuthenticationRequiredHandler(out LoginDetails logindetails)
        {
            short major, minor, build, revision;
            LoginDetails.UnpackVersion(this._usersession.ClientVersion, out major, out minor, out build, out revision);

            logindetails = new LoginDetails(this._usersession.Config.Username, this._usersession.Config.Password, this._usersession.Config.ClientIdent);
            logindetails.SetVersion(major, minor, build, revision);
            logindetails.NetVersion = "Mono";
        }

        /// <summary>
        /// Only downward items update the current-download display, together with the queue's
        /// remaining count.
        /// </summary>
        private void DownloadQueueBeginSyncingItemHandler(TransferQueue sender, ICommunicationObject commobject)
        {
            if (commobject.Direction == SyncDirection.Down)
            {
                this._usersession.UIHandler.Status_SetCurrentDownload(commobject as IDataTransferObject, sender.ItemCount);
            }
        }

        /// <summary>
        /// The display is cleared only once the queue has emptied.
        /// </summary>
        private void DownloadQueueEndSyncingItemHandler(TransferQueue sender, ICommunicationObject commobject)
        {
            if (sender.ItemCount == 0)
            {
                this._usersession.UIHandler.Status_SetCurrentDownload(null, 0);
            }
        }

        /// <summary>
        /// When downloads finish without errors a CommitServerTime for downloads is queued at the
        /// tail of the download queue, unless the last message was itself such a commit.
        /// </summary>
        private void DownloadQueueFinishedTransfers(bool haserrors, SyncObject lastSyncMsg)
        {
            if (haserrors)
            {
                this._usersession.LogEvent(this, "Finished downloads with error, not committing");
                return;
            }

            if (lastSyncMsg == null || lastSyncMsg.GetType() != typeof(CommitServerTime))
            {
                CommitServerTime commitTime = new CommitServerTime(this._usersession, ServerTimeType.Downloads);
                this.QueueDownloadSyncItem(commitTime, false);
            }
        }

        private void UploadQueueBeginSyncingItemHandler(TransferQueue sender, ICommunicationObject commobject)
        {
            if (commobject.Direction == SyncDirection.Up)
            {
                this._usersession.UIHandler.Status_SetCurrentUpload(commobject as IDataTransferObject, sender.ItemCount);
            }
        }

        private void UploadQueueEndSyncingItemHandler(TransferQueue sender, ICommunicationObject commobject)
        {
            if (sender.ItemCount == 0)
            {
                this._usersession.UIHandler.Status_SetCurrentUpload(null, 0);
            }
        }

        /// <summary>
        /// Tries to find a transfer server again at once; the UI is marked offline only if some
        /// transfer queue is still offline afterwards.
        /// </summary>
        private void TransferQueueEnteringOfflineModeHandler()
        {
            this._usersession.LogEvent(this, "Transfer server going offline");
            this.GetTransferServer();
            if (this._uploadqueue != null && this._uploadqueue.IsOffline || this._downloadqueue != null && this._downloadqueue.IsOffline ||
                this._backupdownloadqueue != null && this._backupdownloadqueue.IsOffline || this._backupuploadqueue != null && this._backupuploadqueue.IsOffline)
            {
                this._usersession.UIHandler.Status_DownloadsOnline = false;
                this._usersession.UIHandler.Status_UploadsOnline = false;
            }

        }

        /// <summary>
        /// Marks both transfer directions online whenever any transfer or info queue reconnects.
        /// </summary>
        private void TransferQueueEnteringOnlineModeHandler()
        {
            this._usersession.LogEvent(this, "Transfer queue coming back online");
            this._usersession.UIHandler.Status_DownloadsOnline = true;
            this._usersession.UIHandler.Status_UploadsOnline = true;
        }

        /// <summary>
        /// Backup comms queue begin handler; the state rules match the briefcase handler and
        /// consider both queues.
        /// </summary>
        private void BackupCommsQueueBeginSyncingItemHandler(CommunicationQueue sender, ICommunicationObject commobject)
        {
            if (this.MaintenanceMode)
                this._syncstate = SyncState.Offline;
            else if (this._commsqueue != null && this._commsqueue.IsOffline)
                this._syncstate = SyncState.Offline;
            else if (this._backupcommsqueue != null && this._backupcommsqueue.IsOffline)
                this._syncstate = SyncState.Offline;
            else
            {
                if (((this._commsqueue != null && this._commsqueue.DownCount > 0) || (this._backupcommsqueue != null && this._backupcommsqueue.DownCount > 0)) &&
                    ((this._commsqueue == null || this._commsqueue.UpCount == 0) && (this._backupcommsqueue == null || this._backupcommsqueue.UpCount == 0))
                    )
                    this._syncstate = SyncState.DownSync;
                else if (((this._commsqueue != null && this._commsqueue.UpCount > 0) || (this._backupcommsqueue != null && this._backupcommsqueue.UpCount > 0)) &&
                    ((this._commsqueue == null || this._commsqueue.DownCount == 0) && (this._backupcommsqueue == null || this._backupcommsqueue.DownCount == 0)))
                    this._syncstate = SyncState.UpSync;
                else if ((this._commsqueue != null && this._commsqueue.DownCount > 0 && this._commsqueue.UpCount > 0) || (this._backupcommsqueue != null && this._backupcommsqueue.DownCount > 0 && this._backupcommsqueue.UpCount > 0))
                    this._syncstate = SyncState.Both;
            }
        }

        /// <summary>
        /// Backup end handler: same state rules, its own 300-entry operations log, and the
        /// completion notice once this queue and the briefcase queue are both empty.
        /// </summary>
        private void BackupCommsQueueEndSyncingItemHandler(CommunicationQueue sender, ICommunicationObject commobject)
        {
            if (this.MaintenanceMode)
                this._syncstate = SyncState.Offline;
            else if (this._commsqueue != null && this._commsqueue.IsOffline)
                this._syncstate = SyncState.Offline;
            else if (this._backupcommsqueue != null && this._backupcommsqueue.IsOffline)
                this._syncstate = SyncState.Offline;
            else
            {
                if (((this._commsqueue != null && this._commsqueue.DownCount > 0) || (this._backupcommsqueue != null && this._backupcommsqueue.DownCount > 0)) &&
                    ((this._commsqueue == null || this._commsqueue.UpCount == 0) && (this._backupcommsqueue == null || this._backupcommsqueue.UpCount == 0))
                    )
                    this._syncstate = SyncState.DownSync;
                else if (((this._commsqueue != null && this._commsqueue.UpCount > 0) || (this._backupcommsqueue != null && this._backupcommsqueue.UpCount > 0)) &&
                    ((this._commsqueue == null || this._commsqueue.DownCount == 0) && (this._backupcommsqueue == null || this._backupcommsqueue.DownCount == 0)))
                    this._syncstate = SyncState.UpSync;
                else if ((this._commsqueue != null && this._commsqueue.DownCount > 0 && this._commsqueue.UpCount > 0) || (this._backupcommsqueue != null && this._backupcommsqueue.DownCount > 0 && this._backupcommsqueue.UpCount > 0))
                    this._syncstate = SyncState.Both;
                else
                    this._syncstate = SyncState.InSync;
            }

            if ((commobject.Direction != SyncDirection.Up && commobject.Direction != SyncDirection.Down) || String.IsNullOrEmpty(commobject.DisplayName))
                return;

            lock (this._lastBackupOperations)
            {
                while (this._lastBackupOperations.Count >= 300)
                {
                    this._lastBackupOperations.RemoveLast();
                }

                this._lastBackupOperations.AddFirst(String.Format("{0:dd/MM/yyyy HH:mm:ss} {1}", DateTime.Now, commobject.DisplayName));
            }

            if (this._alertonempty && sender.ItemCount == 0 && (this._commsqueue == null || this._commsqueue.ItemCount == 0))
            {
                this._alertonempty = false;
                this._usersession.ShowNotification(this._usersession.UIHandler.GetResourceString("IntegrityCheck_SyncFinished", "All updates required by the integrity check have been completed successfully."), ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// The backup upload display follows the same rules as briefcase uploads.
        /// </summary>
        private void BackupUploadQueueBeginSyncingItemHandler(TransferQueue sender, ICommunicationObject commobject)
        {
            if (commobject.Direction == SyncDirection.Up)
            {
                this._usersession.UIHandler.Status_SetCurrentBackupUpload(commobject as IDataTransferObject, sender.ItemCount);
            }
        }

        private void BackupUploadQueueEndSyncingItemHandler(TransferQueue sender, ICommunicationObject commobject)
        {
            if (sender.ItemCount == 0)
                this._usersession.UIHandler.Status_SetCurrentBackupUpload(null, 0);
        }

        /// <summary>
        /// LAN queue handlers, attached in Start, mirror the transfer-queue display handlers.
        /// </summary>
        private void P2PQueueBeginUpload(P2PTransferQueue sender, ICommunicationObject commobject)
        {
            this._usersession.UIHandler.Status_SetP2PUpload(commobject as IDataTransferObject);
        }

        private void P2PQueueEndDownload(P2PTransferQueue sender, ICommunicationObject commobject)
        {
            if (sender.ItemCount == 0)
                this._usersession.UIHandler.Status_SetP2PDownload(null, 0);
        }

        private void P2PQueueBeginDownload(P2PTransferQueue sender, ICommunicationObject commobject)
        {
            if (commobject.Direction == SyncDirection.Down)
                this._usersession.UIHandler.Status_SetP2PDownload(commobject as IDataTransferObject, sender.ItemCount);
        }

        /// <summary>
        /// Count changes go to the Facade with item count, bytes transferred and total bytes; the
        /// briefcase download handler sends zeros for the two byte figures.
        /// </summary>
        private void BackupUploadQueueCountChanged(TransferQueue sender)
        {
            Facade.BackupUploadQueueCountChanged(sender.ItemCount, sender.TotalTransfered, sender.TotalSize);
        }

        private void BriefcaseDownloadQueueCountChanged(TransferQueue sender)
        {
            Facade.BriefcaseDownloadQueueCountChanged(sender.ItemCount, 0, 0);
        }

        private void BriefcaseUploadQueueCountChanged(TransferQueue sender)
        {
            Facade.BriefcaseUploadQueueCountChanged(sender.ItemCount, sender.TotalTransfered, sender.TotalSize);
        }

        private void LanTransferQueueCountChanged(P2PTransferQueue sender)
        {
            ResponseHandler.ResponseStart(ResponseType.eLanTransferQueueUpdate, 0);
            ResponseHandler.ResponseSetIntArgument("count", sender.ItemCount);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }

        /// <summary>
        /// Defer handlers soft-abort the current transfer and cancel handlers hard-abort it, both
        /// with false; AssignStatusEvents wires them to the status monitor.
        /// </summary>
        private void DeferBackupUpload(object sender, EventArgs e)
        {
            if (this._backupuploadqueue != null && this._backupuploadqueue.CurrentTransfer != null)
                this._backupuploadqueue.CurrentTransfer.SoftAbort(false);
        }

        private void CancelBackupUpload(object sener, EventArgs e)
        {
            if (this._backupuploadqueue != null && this._backupuploadqueue.CurrentTransfer != null)
                this._backupuploadqueue.CurrentTransfer.HardAbort(false);
        }

        private void DeferBriefcaseUpload(object sender, EventArgs e)
        {
            if (this._uploadqueue != null && this._uploadqueue.CurrentTransfer != null)
                this._uploadqueue.CurrentTransfer.SoftAbort(false);
        }

        private void CancelBriefcaseUpload(object sener, EventArgs e)
        {
            if (this._uploadqueue != null && this._uploadqueue.CurrentTransfer != null)
                this._uploadqueue.CurrentTransfer.HardAbort(false);
        }

        private void DeferBriefcaseDownload(object sender, EventArgs e)
        {
            if (this._downloadqueue != null && this._downloadqueue.CurrentTransfer != null)
                this._downloadqueue.CurrentTransfer.SoftAbort(false);
        }

        private void CancelBriefcaseDownload(object sener, EventArgs e)
        {
            if (this._downloadqueue != null && this._downloadqueue.CurrentTransfer != null)
                this._downloadqueue.CurrentTransfer.HardAbort(false);
        }

        /// <summary>
        /// Newest-first log of finished briefcase operations, at most 300 entries; every access
        /// locks the list itself.
        /// </summary>
        private readonly LinkedList<string> _lastCommsOperations;

        /// <summary>
        /// Returns a copy taken under the lock, together with the briefcase state and the comms
        /// queue item count (0 without a queue).
        /// </summary>
        public string[] StatusGetLastCommOperations(out SyncState state, out int count)
        {
            state = this.SyncStatusBriefcase;
            count = this._commsqueue != null ? this._commsqueue.ItemCount : 0;

            lock (this._lastCommsOperations)
            {
                string[] ops = new string[this._lastCommsOperations.Count];
                this._lastCommsOperations.CopyTo(ops, 0);
                return ops;
            }
        }

        private readonly LinkedList<string> _lastBackupOperations;

        /// <summary>
        /// Backup equivalent of StatusGetLastCommOperations.
        /// </summary>
        public string[] StatusGetLastBackupOperations(out SyncState state, out int count)
        {
            state = this.SyncStatusBackup;
            count = this._backupcommsqueue != null ? this._backupcommsqueue.ItemCount : 0;

            lock (this._lastBackupOperations)
            {
                string[] ops = new string[this._lastBackupOperations.Count];
                this._lastBackupOperations.CopyTo(ops, 0);
                return ops;
            }
        }

        /// <summary>
        /// Converts queued items to transfer objects and keeps the first count of them. total is
        /// lowered to the converted count only when fewer than count convert. Example: total 10,
        /// GetItems returns 5 of which 4 convert, count 5: total becomes 4 and 4 objects are
        /// returned.
        /// </summary>
        private static List<IDataTransferObject> GetTransfers(SyncObject[] syncObjects, int count, ref int total)
        {
            if (syncObjects.Length == 0)
            {
                total = 0;
                return new List<IDataTransferObject>();
            }

            List<IDataTransferObject> copy = syncObjects.ToDataTransferObjectList();
            if (copy.Count < count)
                total = copy.Count;

            return copy.Take(count).ToList();
        }

        /// <summary>
        /// count 0 throws ArgumentException; without Config.HasLDrive the result is empty with
        /// total 0. Otherwise total starts as the queue's item count.
        /// </summary>
        private List<IDataTransferObject> StatusGetTopUploads(int count, out int total)
        {
            if (count == 0)
                throw new ArgumentException("count");

            if (!this._usersession.Config.HasLDrive)
            {
                total = 0;
                return new List<IDataTransferObject>();
            }

            total = this._uploadqueue != null ? this._uploadqueue.ItemCount : 0;
            SyncObject[] syncObjects = this._uploadqueue != null ? this._uploadqueue.GetItems(count) : new SyncObject[0];
            return GetTransfers(syncObjects, count, ref total);
        }

        private List<IDataTransferObject> StatusGetTopBackupUploads(int count, out int total)
        {
            if (count == 0)
                throw new ArgumentException("count");

            if (!this._usersession.Config.EnableBackup)
            {
                total = 0;
                return new List<IDataTransferObject>();
            }

            total = this._backupuploadqueue != null ? this._backupuploadqueue.ItemCount : 0;
            SyncObject[] syncObjects = this._backupuploadqueue != null ? this._backupuploadqueue.GetItems(count) : new SyncObject[0];
            return GetTransfers(syncObjects, count, ref total);
        }

        private List<IDataTransferObject> StatusGetTopDownloads(int count, out int total)
        {
            if (count == 0)
                throw new ArgumentException("count");

            if (!this._usersession.Config.HasLDrive)
            {
                total = 0;
                return new List<IDataTransferObject>();
            }

            total = this._downloadqueue != null ? this._downloadqueue.ItemCount : 0;
            SyncObject[] syncObjects = this._downloadqueue != null ? this._downloadqueue.GetItems(count) : new SyncObject[0];
            return GetTransfers(syncObjects, count, ref total);
        }

        private List<IDataTransferObject> StatusGetTopLanDownloads(int count, out int total)
        {
            if (count == 0)
                throw new ArgumentException("count");

            if (!this._usersession.Config.EnableP2P)
            {
                total = 0;
                return new List<IDataTransferObject>();
            }

            total = this._p2pqueue != null ? this._p2pqueue.ItemCount : 0;
            SyncObject[] syncObjects = this._p2pqueue != null ? this._p2pqueue.GetItems(count) : new SyncObject[0];
            return GetTransfers(syncObjects, count, ref total);
        }

        /// <summary>
        /// Progress over the whole backup upload queue, reported only when it holds more than one
        /// item and 0 and 0 otherwise. Example: TotalSize 500, TotalTransfered 200 and the current
        /// transfer at 50 give position 250 of size 500.
        /// </summary>
        public void GetBackupUploadPosition(out long position, out long size)
        {
            position = 0;
            size = 0;

            if (this._backupuploadqueue == null)
                return;

            if (this._backupuploadqueue.ItemCount > 1)
            {
                IDataTransferObject tran = this._backupuploadqueue.CurrentTransfer;
                size = this._backupuploadqueue.TotalSize;
                position = this._backupuploadqueue.TotalTransfered + (tran != null ? tran.CurrentPosition : 0);
            }
        }

        public void GetBriefcaseUploadPosition(out long position, out long size)
        {
            position = 0;
            size = 0;

            if (this._uploadqueue == null)
                return;

            if (this._uploadqueue.ItemCount > 1)
            {
                IDataTransferObject tran = this._uploadqueue.CurrentTransfer;
                size = this._uploadqueue.TotalSize;
                position = this._uploadqueue.TotalTransfered + (tran != null ? tran.CurrentPosition : 0);
            }
        }

        private void GetBriefcaseDownloadPosition(out long position, out long size)
        {
            position = 0;
            size = 0;

            if (this._downloadqueue == null)
                return;

            if (this._downloadqueue.ItemCount > 1)
            {
                IDataTransferObject tran = this._downloadqueue.CurrentTransfer;
                size = this._downloadqueue.TotalSize;
                position = this._downloadqueue.TotalTransfered + (tran != null ? tran.CurrentPosition : 0);
            }
        }

        /// <summary>
        /// Answers a peer asking whether this client holds some data. A file matches when it is not
        /// deleted, has the requested DataId and Hash, and is not marked Online. The exact file id
        /// is tried first, then every file sharing the DataId, with the reply's FileId rewritten to
        /// the match. A DataAvailable reply is sent only while fewer than 3 LAN uploads run, and
        /// true is returned in every case.
        /// </summary>
        private bool OnRequestDataInfo(byte[][] data, ref Stream stream, PeerInfo peer)
        {
            DownloadDetails details = new DownloadDetails(data[0]);

            // See if we have this file
            GardaliaFileData lfd = this._usersession.MetadataHandler.LoadFileData(details.FileId);
            if (lfd != null && !lfd.Deleted && lfd.DataId == details.DataId && lfd.Hash == details.Hash && !lfd.Online)
            {
                if (this._p2pqueue.UploadCount < 3)
                    this._p2pHandler.SendMessageToPeer(peer, MessageCode.DataAvailable, details);
                return true;
            }

            // Look for any other files that might match
            GardaliaFileData[] lfds = this._usersession.MetadataHandler.GetFilesByDataid(details.DataId);
            foreach (GardaliaFileData l in lfds)
            {
                if (l != null && !l.Deleted && l.DataId == details.DataId && l.Hash == details.Hash && !l.Online)
                {
                    details.FileId = l.Id;
                    if (this._p2pqueue.UploadCount < 3)
                        this._p2pHandler.SendMessageToPeer(peer, MessageCode.DataAvailable, details);
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Keeps only the first reply to the current broadcast and wakes SendP2PToAll; later
        /// replies are ignored until the slot is cleared again.
        /// </summary>
        private bool OnDataAvailable(byte[][] data, ref Stream stream, PeerInfo peer)
        {
            lock (this._p2pLock)
            {
                if (this._p2pResponse == null)
                {
                    this._p2pResponse = new P2PResponse(peer, data);
                    this._p2pEvent.Set();
                }
            }

            return true;
        }

        /// <summary>
        /// Incoming download requests go to the LAN queue; when it is missing or stopped the stream
        /// is closed and false returned.
        /// </summary>
        private bool OnDownloadData(byte[][] data, ref Stream stream, PeerInfo peer)
        {
            if (this._p2pqueue != null && this._p2pqueue.Running)
                return this._p2pqueue.DownloadData(data, ref stream, peer);
            stream.Close();
            return false;
        }

        /// <summary>
        /// Control-command workers run on the thread pool, and each uses the backup comms queue
        /// when no briefcase comms queue exists.
        /// </summary>
        private void ControlCommand_UploadFile(object state)
        {
            Message msg = (Message)state;

            FileId file = new FileId(msg.Data[0]);
            QueueInfoItem(new SyncItem(new ForcedFileUploadObject(this._usersession, file.Id)), false, (this._commsqueue == null));
        }

        /// <summary>
        /// Serialises the file's map entry and metadata from disk into two byte arrays and uploads
        /// them; a file with no stored metadata is skipped.
        /// </summary>
        private void ControlCommand_SendMetadata(object state)
        {
            Message msg = (Message)state;
            FileId file = new FileId(msg.Data[0]);

            // Load the metadata from the meta map
            GardaliaFileData data = this._usersession.MetadataHandler.LoadFromDisk(file.Id);
            if (data != null)
            {
                byte[] mapentry, metadata;
                using (MemoryStream stream = new MemoryStream())
                {
                    data.WriteMapEntry(stream);
                    mapentry = stream.ToArray();
                }

                using (MemoryStream stream = new MemoryStream())
                {
                    data.WriteMetaData(stream);
                    metadata = stream.ToArray();
                }

                UploadMetadataObject uploadobject = new UploadMetadataObject(this._usersession, file, mapentry, metadata);
                this.QueueSyncItem(uploadobject, true, (this._commsqueue == null));
            }
        }

        private void ControlCommand_SendRegistry(object state)
        {
            RegistryFileObject uploadobject = new RegistryFileObject(this._usersession, this._usersession.Config.PackageSettings());
            this.QueueSyncItem(uploadobject, true, (this._commsqueue == null));
        }

        /// <summary>
        /// Uploads prepared logs. It stops when neither upload queue is online; otherwise it
        /// soft-aborts the current transfer on the queue it uses (briefcase uploads if present,
        /// else backup) and puts the log at the head so it goes next. Exceptions are logged.
        /// </summary>
        private void ControlCommand_SendLogs(object state)
        {
            try
            {
                if ((this._uploadqueue == null || this._uploadqueue.IsOffline) && (this._backupuploadqueue == null || this._backupuploadqueue.IsOffline))
                    return;

                string path;

                // Create the log details file
                LogDetails logdetails = this._usersession.PrepareLogsForUpload(null, "ControlCommand", out path);
                LogFileObject logobject = new LogFileObject(this._usersession, logdetails, path);

                if (this._uploadqueue == null)
                {
                    // Stop the backup upload loop if we aren't the upload queue
                    if (this._backupuploadqueue.CurrentTransfer != null)
                        this._backupuploadqueue.CurrentTransfer.SoftAbort(true);

                    this.QueueTransferNext(logobject, true);
                }
                else
                {
                    // Stop the upload loop if we aren't the upload queue
                    if (this._uploadqueue.CurrentTransfer != null)
                        this._uploadqueue.CurrentTransfer.SoftAbort(true);

                    this.QueueTransferNext(logobject, false);
                }

            }
            catch (Exception ex)
            {
                this._usersession.LogEvent(this, ex.ToString());
            }
        }

        /// <summary>
        /// Forces the comms and info queues online; transfer queues are not touched.
        /// </summary>
        public void ForceQueuesOnline()
        {
            if (this._commsqueue != null)
                this._commsqueue.ForceOnlineMode();

            if (this._backupcommsqueue != null)
                this._backupcommsqueue.ForceOnlineMode();

            if (this._infoqueue != null)
                this._infoqueue.ForceOnlineMode();
        }

        /// <summary>
        /// Brings the handler up in order: priorities, the integrity flag, the stack thread, the
        /// comms queues, hash queues, LAN handler and queue, timers, and finally the transfer
        /// server lookup on the thread pool, since that lookup can block on a comms request.
        /// </summary>
        public void Start()
        {
            this.PriorityExts = this._usersession.LoadPriority();

            // An unclean previous shutdown makes an integrity check required, and Stop will not
            // record a clean shutdown until one succeeds.
            this._integrityrequired = !this._usersession.Config.DidShutdownCorrectly;

            this._stackRunning = true;
            this._stackThread.Start();

            // Start the communication queues
            if (this._commsqueue != null)
            {
                // The briefcase comms queue may idle; the backup comms queue may idle only when
                // Config.HasLDrive is off.
                this._commsqueue.CanIdle = true;

                if (!this._commsqueue.Running)
                {
                    // The requeue handler is attached just before Start, and only when the queue
                    // was not already running.
                    this._commsqueue.OnPreProcessReQueuedItems += new PreProcessReQueuedItemsEvent(this.CommsQueuePreProcessingRequeuedItemsHandler);
                    this._commsqueue.Start();
                }
            }

            if (this._backupcommsqueue != null)
            {
                this._backupcommsqueue.CanIdle = !this._usersession.Config.HasLDrive;

                if (!this._backupcommsqueue.Running)
                    this._backupcommsqueue.Start();
            }

            if (this._briefcasehashqueue != null)
                this._briefcasehashqueue.Start();

            if (this._backuphashqueue != null)
                this._backuphashqueue.Start();

            if (this._p2pHandler != null)
            {
                // Message handlers are registered even when LAN transfer is disabled, so UpdateP2P
                // can start the handler later without registering them again.
                this._p2pHandler.AddUdpMessageHandler(MessageCode.RequestDataInfo, this.OnRequestDataInfo);
                this._p2pHandler.AddUdpMessageHandler(MessageCode.DataAvailable, this.OnDataAvailable);
                this._p2pHandler.AddTcpMessageHandler(MessageCode.DownloadData, this.OnDownloadData, true);

                // Excluded peers come from stored metadata.
                this._p2pHandler.ExcludedPeers = new ArrayList(this._usersession.MetadataHandler.GetExcludedPeers());
                if (this._usersession.Config.EnableP2P)
                    this._p2pHandler.Start();
            }

            if (this._p2pqueue != null)
            {
                this._p2pqueue.OnBeginDownloadItem += new SyncingLanTransferItemEvent(this.P2PQueueBeginDownload);
                this._p2pqueue.OnEndDownloadItem += new SyncingLanTransferItemEvent(this.P2PQueueEndDownload);
                this._p2pqueue.OnBeginUploadItem += new SyncingLanTransferItemEvent(this.P2PQueueBeginUpload);
                this._p2pqueue.Start();
            }

            // Start the timers
            if (this._synctimer != null)
                this._synctimer.Start();

            if (this._sharetimer != null)
                this._sharetimer.Start();

            if (this._downloadtimer != null)
                this._downloadtimer.Start();

            if (this._teamFoldersTimer != null)
                this._teamFoldersTimer.Start();

            // Running is set before the transfer server lookup is queued.
            this.Running = true;

            // Get the transfer server
            ThreadPool.QueueUserWorkItem(new WaitCallback(state => { this.GetTransferServer(); }));
        }

        /// <summary>
        /// Shuts everything down: long-running checks are aborted first so their waits end, the
        /// stack thread is woken and joined for up to 5 s, every queue is stopped asynchronously
        /// and then waited on so they wind down in parallel, and pending waiters on LAN replies and
        /// pre-sync are released.
        /// </summary>
        public void Stop()
        {
            // Stop the user operations that don't want to stop
            if (this._backupcheck != null)
                this._backupcheck.Abort();

            if (this._integritycheck != null)
                this._integritycheck.Abort();

            if (this._stackThread != null && this._stackThread.IsAlive)
            {
                this._stackRunning = false;

                // The Pulse wakes the worker from Monitor.Wait so it sees _stackRunning false
                // without waiting out the full 5 s.
                Monitor.Enter(this._stack);
                Monitor.Pulse(this._stack);
                Monitor.Exit(this._stack);

                this._stackThread.Join(5000);
            }

            // Stop the comms queue
            if (this._commsqueue != null && this._commsqueue.Running)
                this._commsqueue.StopAsync();

            if (this._infoqueue != null && this._infoqueue.Running)
                this._infoqueue.StopAsync();

            if (this._backupcommsqueue != null && this._backupcommsqueue.Running)
                this._backupcommsqueue.StopAsync();

            if (this._briefcasehashqueue != null && this._briefcasehashqueue.Running)
                this._briefcasehashqueue.StopAsync();

            if (this._backuphashqueue != null && this._backuphashqueue.Running)
                this._backuphashqueue.StopAsync();

            if (this._uploadqueue != null)
                this._uploadqueue.StopAsync();

            if (this._backupuploadqueue != null)
                this._backupuploadqueue.StopAsync();

            if (this._downloadqueue != null)
                this._downloadqueue.StopAsync();

            if (this._backupdownloadqueue != null)
                this._backupdownloadqueue.StopAsync();

            if (this._p2pqueue != null)
                this._p2pqueue.StopAsync();

            if (this._downloadtimer != null && this._downloadtimer.Enabled)
                this._downloadtimer.Stop();

            if (this._synctimer != null && this._synctimer.Enabled)
                this._synctimer.Stop();

            if (this._backupPositionTimer != null && this._backupPositionTimer.Enabled)
                this._backupPositionTimer.Stop();

            if (this._sharetimer != null && this._sharetimer.Enabled)
                this._sharetimer.Stop();

            if (this._p2pHandler != null && this._p2pHandler.Running)
                this._p2pHandler.Stop();

            // Setting before Close releases a SendP2PToAll still waiting; ObjectDisposedException
            // from an already closed event is ignored.
            if (this._p2pEvent != null)
            {
                try
                {
                    this._p2pEvent.Set();
                    this._p2pEvent.Close();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            // Wait for the queues to stop
            if (this._commsqueue != null)
                this._commsqueue.WaitForStop();

            if (this._teamFoldersTimer != null && this._teamFoldersTimer.Enabled)
                this._teamFoldersTimer.Stop();

            if (this._infoqueue != null)
                this._infoqueue.WaitForStop();

            if (this._backupcommsqueue != null)
                this._backupcommsqueue.WaitForStop();

            if (this._briefcasehashqueue != null)
                this._briefcasehashqueue.WaitForStop();

            if (this._backuphashqueue != null)
                this._backuphashqueue.WaitForStop();

            if (this._uploadqueue != null)
                this._uploadqueue.WaitForStop();

            if (this._backupuploadqueue != null)
                this._backupuploadqueue.WaitForStop();

            if (this._downloadqueue != null)
                this._downloadqueue.WaitForStop();

            if (this._backupdownloadqueue != null)
                this._backupdownloadqueue.WaitForStop();

            if (this._p2pqueue != null)
                this._p2pqueue.WaitForStop();

            // Marked complete so a StartPreSync waiter does not throw after a normal stop.
            this._presynccomplete = true;
            if (this._presyncevent != null)
                this._presyncevent.Set();

            if (this.DownloadPaused != null)
                this.DownloadPaused.Close();

            if (this.UploadPaused != null)
                this.UploadPaused.Close();

            if (this.BackupUploadPaused != null)
                this.BackupUploadPaused.Close();

            if (this.P2PTransfersPaused != null)
                this.P2PTransfersPaused.Close();

            // A clean shutdown is recorded only when no integrity check is running or required.
            if (!this._integritycheckinprogress && !this._integrityrequired)
                this._usersession.Config.SetShutdownValue();

            this.Running = false;
        }

        /// <summary>
        /// Starts backup statistics updates once the full backup scan has finished, unless the
        /// timer is already enabled.
        /// </summary>
        public void FullBackupScanComplete()
        {
            if (this._backupPositionTimer != null && !this._backupPositionTimer.Enabled)
                this._backupPositionTimer.Start();
        }

        /// <summary>
        /// Decides what to do once a file's hash is known. Backup files, direct uploads, and every
        /// file when LAN transfer is off are uploaded; other briefcase files only report the hash
        /// through the info queue.
        /// </summary>
        public void HashSet(GardaliaFileData fileData)
        {
            // Backups, direct uploads and anything without LAN transfer get uploaded
            if (fileData.Backup || !this._usersession.Config.EnableP2P || fileData.ChangeLogContains(ChangeType.Upload))
            {
                // Check that the file is still a backup
                if (fileData.Backup && !this._usersession.MetadataHandler.ShouldTransfer(fileData))
                {
                    // This has changed from being a backup file to a normal file, don't handle
                    return;
                }

                // Create the SyncObject handler
                if (fileData.ChangeLogContains(ChangeType.Upload))
                {
                    this.QueueUploadSyncItem(new DirectUploadObject(this._usersession, fileData), fileData.Backup);
                }
                else
                {
                    this.QueueUploadSyncItem(new FileUploadObject(this._usersession, fileData), fileData.Backup);
                }
            }
            else
                this.QueueInfoItem(new SetHashObject(this._usersession, fileData), false, fileData.Backup);
        }

        /// <summary>
        /// Queues a normal download at the tail; throws if the matching download queue does not
        /// exist.
        /// </summary>
        public void QueueForDownload(GardaliaFileData fileData)
        {
            this.QueueDownloadSyncItem(new FileDownloadObject(this._usersession, fileData), fileData.Backup);
        }

        /// <summary>
        /// When the object cannot be put at the head, the download queue is searched for an equal
        /// item already queued. The caller gets that item, or false if none is found. The lookup
        /// uses the backup or briefcase download queue according to fileData.Backup.
        /// </summary>
        public bool QueueForDownloadNext(GardaliaFileData fileData, out IDataTransferObject download)
        {
            FileDownloadObject downloadobject = new FileDownloadObject(this._usersession, fileData);

            download = downloadobject;
            if (!this.QueueTransferNext(downloadobject, fileData.Backup))
            {
                TransferQueue queue = fileData.Backup ? this._backupdownloadqueue : this._downloadqueue;
                download = queue != null ? queue.FindItem(downloadobject) : null;
                return download != null;
            }

            return true;
        }

        /// <summary>
        /// Upload counterpart of QueueForDownloadNext: returns the new object when it was queued at
        /// the head, otherwise the equal item already in the queue, or false.
        /// </summary>
        public bool QueueForUploadNext(GardaliaFileData fileData, out IDataTransferObject upload)
        {
            FileUploadObject uploadobject = new FileUploadObject(this._usersession, fileData);

            upload = uploadobject;
            if (!this.QueueTransferNext(uploadobject, fileData.Backup))
            {
                upload = fileData.Backup == false ? this._uploadqueue.FindItem(upload) : this._backupuploadqueue.FindItem(upload);
                return upload != null;
            }

            return true;
        }

        /// <summary>
        /// Same queue choice and soft-abort as the SendLogs control command, for logs supplied by
        /// the caller.
        /// </summary>
        public void QueueLogObject(LogDetails logDetails, string path)
        {
            LogFileObject logobject = new LogFileObject(this._usersession, logDetails, path);

            if (this._uploadqueue == null)
            {
                // Stop the backup upload loop if we aren't the upload queue
                if (this._backupuploadqueue.CurrentTransfer != null)
                    this._backupuploadqueue.CurrentTransfer.SoftAbort(true);

                this.QueueTransferNext(logobject, true);
            }
            else
            {
                // Stop the upload loop if we aren't the upload queue
                if (this._uploadqueue.CurrentTransfer != null)
                    this._uploadqueue.CurrentTransfer.SoftAbort(true);

                this.QueueTransferNext(logobject, false);
            }
        }

        /// <summary>
        /// Records a local change for StackThreadWorker.
        /// </summary>
        public void AddEntryToStack(GardaliaFileData fileData, ChangeType type)
        {
            // Notify process file worker here...
            Monitor.Enter(this._stack);
            try
            {
                // Only the first item needs a Pulse: the worker waits for work only while the
                // queue is empty, and with items present it re-checks by itself after each delay
                // wait.
                this._stack.Enqueue(new StackEntry()
                {
                    FileData = fileData,
                    Type = type,
                });

                // If first item, signal process file worker
                if (this._stack.Count == 1)
                    Monitor.Pulse(this._stack);
            }
            finally
            {
                Monitor.Exit(this._stack);
            }
        }

        /// <summary>
        /// Returns the value applied, or false when not running or the queue is missing, so false
        /// does not tell those cases apart.
        /// </summary>
        public bool PauseBackupCommsQueue(bool pause)
        {
            if (this.Running && this._backupcommsqueue != null)
            {
                this._backupcommsqueue.Paused = pause;
                return pause;
            }

            return false;
        }

        public bool PauseCommsQueue(bool pause)
        {
            if (this.Running && this._commsqueue != null)
            {
                this._commsqueue.Paused = pause;
                return pause;
            }

            return false;
        }

        public void FlushBackupCommsQueue()
        {
            if (this._backupcommsqueue != null)
                this._backupcommsqueue.Flush();
        }

        /// <summary>
        /// Aborts hashing of the file on both running hash queues.
        /// </summary>
        public void AbortHash(string id, string path)
        {
            if (this._briefcasehashqueue != null && this._briefcasehashqueue.Running)
                this._briefcasehashqueue.AbortHash(id, path);

            if (this._backuphashqueue != null && this._backuphashqueue.Running)
                this._backuphashqueue.AbortHash(id, path);
        }

        public void AbortUploadByPath(string path, bool fromFilesystem)
        {
            if (this._uploadqueue != null && this._uploadqueue.Running)
                this._uploadqueue.AbortByPath(path, fromFilesystem);

            if (this._backupuploadqueue != null && this._backupuploadqueue.Running)
                this._backupuploadqueue.AbortByPath(path, fromFilesystem);

            if (this._p2pqueue != null && this._p2pqueue.Running)
                this._p2pqueue.AbortByPath(path, fromFilesystem);
        }

        /// <summary>
        /// Aborts by id on every upload and download queue, then by path when a path is given. The
        /// id-based download abort passes remove = false.
        /// </summary>
        public void AbortTransfer(string id, string path, bool fromFilesystem)
        {
            this.AbortUpload(id, fromFilesystem);
            this.AbortDownload(id, false, fromFilesystem);

            if (path == null)
                return;

            this.AbortUploadByPath(path, fromFilesystem);
            this.AbortDownloadByPath(path, fromFilesystem);
        }

        public void AbortDownload(string id, bool remove, bool fromFilesystem)
        {
            if (this._downloadqueue != null && this._downloadqueue.Running)
                this._downloadqueue.Abort(id, remove, fromFilesystem);

            if (this._backupdownloadqueue != null && this._backupdownloadqueue.Running)
                this._backupdownloadqueue.Abort(id, remove, fromFilesystem);

            if (this._p2pqueue != null && this._p2pqueue.Running)
                this._p2pqueue.Abort(id, fromFilesystem);
        }

        public void AbortUpload(string id, bool fromFilesystem)
        {
            if (this._uploadqueue != null && this._uploadqueue.Running)
                this._uploadqueue.Abort(id, fromFilesystem);

            if (this._backupuploadqueue != null && this._backupuploadqueue.Running)
                this._backupuploadqueue.Abort(id, fromFilesystem);

            if (this._p2pqueue != null && this._p2pqueue.Running)
                this._p2pqueue.Abort(id, fromFilesystem);
        }

        /// <summary>
        /// Decides whether a file's contents should be kept locally. Null, deleted and KeepOnline
        /// files never are; Download files always are. Otherwise the default is
        /// Config.StoreLocally, an extension match flips it, and size limits apply only when no
        /// extension matched and the size is known.
        /// </summary>
        public bool ShouldDownloadFile(GardaliaFileData fileData, long size)
        {
            Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SynchronisationHandler.ShouldDownloadFile: " + (fileData != null ? fileData.Id : null) + ", " + size);
            // Never auto download deleted files
            if (fileData == null || fileData.Deleted || fileData.DownloadPref == DownloadPreference.KeepOnline)
                return false;
            else if (fileData.DownloadPref == DownloadPreference.Download)
                return true;

            // Default if none of the tests apply
            bool processed = this._usersession.Config.StoreLocally;

            // Path.GetExtension returns the extension with its dot, hence the dot added to each
            // configured entry; an empty extension skips the list.
            string ext = Path.GetExtension(fileData.FileName);
            if (!string.IsNullOrEmpty(ext))
            {
                // Determine if we should store the item locally based on file types first
                string[] exts = !this._usersession.Config.StoreLocally ? this._usersession.Config.LocalExcludedExts : this._usersession.Config.OnlineExcludedExts;
                // When storing locally by default the online-excluded list is consulted, otherwise
                // the local-excluded list; a match sets the opposite of the default.
                foreach (string s in exts)
                {
                    if (SyncObject.StringsMatch("." + s, ext))
                    {
                        processed = !this._usersession.Config.StoreLocally;
                        Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SynchronisationHandler.ShouldDownloadFile: Extension matched, shouldprocess: " + processed);
                        break;
                    }
                }
            }

            // Still equal to the default means no extension matched.
            if (processed == this._usersession.Config.StoreLocally)
            {
                // Then using size rules *IF* the size is known
                if (this._usersession.Config.StoreLocally && size > -1)
                {
                    // A size of -1 stands for unknown and skips these rules. Example: StoreLocally
                    // true, OnlineUpperLimit 100000000 and a 150000000-byte file give false; a
                    // limit of 0 turns that check off.
                    if (this._usersession.Config.OnlineLowerLimit != 0 && size < this._usersession.Config.OnlineLowerLimit)
                    {
                        Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SynchronisationHandler.ShouldDownloadFile: Item too small to be downloaded");
                        processed = false;
                    }
                    else if (this._usersession.Config.OnlineUpperLimit != 0 && size > this._usersession.Config.OnlineUpperLimit)
                    {
                        Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SynchronisationHandler.ShouldDownloadFile: Item too big to be downloaded");
                        processed = false;
                    }
                }
                else if (size > -1)
                {
                    // When not storing locally by default, a file below LocalLowerLimit or above
                    // LocalUpperLimit is downloaded.
                    if (this._usersession.Config.LocalLowerLimit != 0 && size < this._usersession.Config.LocalLowerLimit)
                    {
                        Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SynchronisationHandler.ShouldDownloadFile: Item is small enough to be downloaded");
                        processed = true;
                    }
                    else if (this._usersession.Config.LocalUpperLimit != 0 && size > this._usersession.Config.LocalUpperLimit)
                    {
                        Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SynchronisationHandler.ShouldDownloadFile: Item is big enough to be downloaded");
                        processed = true;
                    }
                }
            }

            Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SynchronisationHandler.ShouldDownloadFile: " + fileData.Id + ", shouldprocess: " + processed);
            return processed;
        }

        /// <summary>
        /// Reloads priorities and re-sorts every transfer queue that exists.
        /// </summary>
        public void RePrioritize()
        {
            this.PriorityExts = this._usersession.LoadPriority();

            if (this._uploadqueue != null)
                this._uploadqueue.Prioritize();

            if (this._backupuploadqueue != null)
                this._backupuploadqueue.Prioritize();

            if (this._downloadqueue != null)
                this._downloadqueue.Prioritize();

            if (this._backupdownloadqueue != null)
                this._backupdownloadqueue.Prioritize();
        }

        /// <summary>
        /// Comms and info queues refresh their encryption settings; transfer queues refresh their
        /// bandwidth settings.
        /// </summary>
        public void UpdateBandwidth()
        {
            if (this._commsqueue != null)
                this._commsqueue.UpdateEncryption();

            if (this._backupcommsqueue != null)
                this._backupcommsqueue.UpdateEncryption();

            if (this._infoqueue != null)
                this._infoqueue.UpdateEncryption();

            if (this._downloadqueue != null)
                this._downloadqueue.UpdateBandwidth();

            if (this._uploadqueue != null)
                this._uploadqueue.UpdateBandwidth();

            if (this._backupdownloadqueue != null)
                this._backupdownloadqueue.UpdateBandwidth();

            if (this._backupuploadqueue != null)
                this._backupuploadqueue.UpdateBandwidth();
        }

        /// <summary>
        /// Pauses each briefcase or backup transfer queue not already paused, updating its UI flag
        /// and resetting its gate. The LAN queue is not included.
        /// </summary>
        public void PauseTransfers()
        {
            if (this._downloadqueue != null && !this._downloadqueue.Paused)
            {
                this._downloadqueue.Paused = true;
                this._usersession.UIHandler.Status_DownloadsPaused = true;
                this.DownloadPaused.Reset();
            }

            if (this._uploadqueue != null && !this._uploadqueue.Paused)
            {
                this._uploadqueue.Paused = true;
                this._usersession.UIHandler.Status_UploadsPaused = true;
                this.UploadPaused.Reset();
            }

            if (this._backupuploadqueue != null && !this._backupuploadqueue.Paused)
            {
                this._backupuploadqueue.Paused = true;
                this._usersession.UIHandler.Status_BackupUploadsPaused = true;
                this.BackupUploadPaused.Reset();
            }
        }

        /// <summary>
        /// Toggles the backup upload queue's pause state and gate and returns the new paused state,
        /// or false when the queue does not exist. The UI status flags are not changed here.
        /// </summary>
        public bool PauseBackupUploadQueue()
        {
            if (this._backupuploadqueue == null)
            {
                return false;
            }
            if (this._backupuploadqueue.Paused)
            {
                this._backupuploadqueue.Paused = false;
                this.BackupUploadPaused.Set();
            }
            else
            {
                this._backupuploadqueue.Paused = true;
                this.BackupUploadPaused.Reset();
            }

            return this._backupuploadqueue.Paused;
        }

        /// <summary>
        /// Same toggle for the LAN queue and its gate.
        /// </summary>
        public bool PauseP2PQueue()
        {
            if (this._p2pqueue == null)
            {
                return false;
            }
            if (this._p2pqueue.Paused)
            {
                this._p2pqueue.Paused = false;
                this.P2PTransfersPaused.Set();
            }
            else
            {
                this._p2pqueue.Paused = true;
                this.P2PTransfersPaused.Reset();
            }

            return this._p2pqueue.Paused;
        }

        /// <summary>
        /// Same toggle for the briefcase upload queue.
        /// </summary>
        public bool PauseUploadQueue()
        {
            if (this._uploadqueue == null)
            {
                return false;
            }
            if (this._uploadqueue.Paused)
            {
                this._uploadqueue.Paused = false;
                this.UploadPaused.Set();
            }
            else
            {
                this._uploadqueue.Paused = true;
                this.UploadPaused.Reset();
            }

            return this._uploadqueue.Paused;
        }

        /// <summary>
        /// Same toggle for the briefcase download queue.
        /// </summary>
        public bool PauseDownloadQueue()
        {
            if (this._downloadqueue == null)
            {
                return false;
            }
            if (this._downloadqueue.Paused)
            {
                this._downloadqueue.Paused = false;
                this.DownloadPaused.Set();
            }
            else
            {
                this._downloadqueue.Paused = true;
                this.DownloadPaused.Reset();
            }

            return this._downloadqueue.Paused;
        }

        /// <summary>
        /// Mirror of PauseTransfers: only paused queues are resumed, with their UI flags cleared
        /// and gates set.
        /// </summary>
        public void ResumeTransfers()
        {
            if (this._downloadqueue != null && this._downloadqueue.Paused)
            {
                this._downloadqueue.Paused = false;
                this._usersession.UIHandler.Status_DownloadsPaused = false;
                this.DownloadPaused.Set();
            }

            if (this._uploadqueue != null && this._uploadqueue.Paused)
            {
                this._uploadqueue.Paused = false;
                this._usersession.UIHandler.Status_UploadsPaused = false;
                this.UploadPaused.Set();
            }

            if (this._backupuploadqueue != null && this._backupuploadqueue.Paused)
            {
                this._backupuploadqueue.Paused = false;
                this._usersession.UIHandler.Status_BackupUploadsPaused = false;
                this.BackupUploadPaused.Set();
            }
        }

        /// <summary>
        /// Applies the EnableP2P setting: a running handler is stopped and the LAN queue flushed,
        /// or a stopped handler started. The UI flag follows the setting, and exceptions are
        /// logged.
        /// </summary>
        public void UpdateP2P()
        {
            try
            {
                if (this._p2pHandler != null && this._p2pHandler.Running && !this._usersession.Config.EnableP2P)
                {
                    this._p2pHandler.Stop();

                    // Deactivate the queue contents
                    this._p2pqueue.Flush();
                }
                else if (this._p2pHandler != null && !this._p2pHandler.Running && this._usersession.Config.EnableP2P)
                {
                    this._p2pHandler.Start();
                }

                this._usersession.UIHandler.Status_LanTransferOnline = this._usersession.Config.EnableP2P;
            }
            catch (Exception ex)
            {
                this._usersession.LogEvent(this, ex.ToString());
            }
        }

        public void SetExcludedPeers(List<string> peers)
        {
            this._p2pHandler.ExcludedPeers = new ArrayList(peers);
        }

        public void UpdateP2PUsername(string username)
        {
            if (this._p2pHandler != null)
                this._p2pHandler.UpdateDetails(new PeerInfo(this._usersession.Config.ClientIdent, System.Environment.MachineName, username));
        }

        /// <summary>
        /// Returns a copy of the peer array so callers cannot change the handler's list; empty
        /// without a handler.
        /// </summary>
        public PeerInfo[] GetPeerList()
        {
            return this._p2pHandler != null ? (PeerInfo[])this._p2pHandler.PeerList.Clone() : new PeerInfo[0];
        }

        /// <summary>
        /// Runs the start-up integrity check in place of Start, driving the comms queues directly
        /// while the file system, hash queues, info queue and backup transfer queues are stopped.
        /// Returns false on any failure; on success it restarts those pieces, queues a time commit
        /// or arms the completion notice, and clears _integrityrequired.
        /// </summary>
        public bool RunIntegrityCheck(bool closeOnExit)
        {
            // Running must be true for the retry loops below to run.
            this.Running = true;
            this.PriorityExts = this._usersession.LoadPriority();

            this._usersession.UIHandler.ShowIntegrityCheckDialog(this._usersession.Config.IntegritySyncTime.Length > 0);

            // The comms queues are started here because Start has not run.
            if (this._commsqueue != null && !this._commsqueue.Running)
            {
                this._commsqueue.OnPreProcessReQueuedItems += new PreProcessReQueuedItemsEvent(this.CommsQueuePreProcessingRequeuedItemsHandler);
                this._commsqueue.Start();
            }

            if (this._backupcommsqueue != null && !this._backupcommsqueue.Running)
                this._backupcommsqueue.Start();

            bool fsrunning = false;

            // The file system is stopped during the check and restarted only on success if it was
            // running.
            if (this._usersession.FileSystem != null && this._usersession.FileSystem.Running)
            {
                fsrunning = true;
                this._usersession.FileSystem.Stop();
            }

            // Set only after the file system stops; the online handler returns early while it is
            // set.
            this._integritycheckinprogress = true;

            // Stop the transfer queues
            if (this._backupuploadqueue != null && this._backupuploadqueue.Running)
            {
                // Backup transfer and info queues are stopped and set to null; the briefcase
                // transfer queues are left as they are.
                this._backupuploadqueue.Stop();
                this._backupuploadqueue = null;
            }
            if (this._backupdownloadqueue != null && this._backupdownloadqueue.Running)
            {
                this._backupdownloadqueue.Stop();
                this._backupdownloadqueue = null;
            }
            if(this._infoqueue != null && this._infoqueue.Running)
            {
                this._infoqueue.Stop();
                this._infoqueue = null;
            }

            // Stop hash queue
            if (this._briefcasehashqueue != null && this._briefcasehashqueue.Running)
                this._briefcasehashqueue.Stop();

            // Stop hash queue
            if (this._backuphashqueue != null && this._backuphashqueue.Running)
                this._backuphashqueue.Stop();

            // Clear the queues - there shouldn't be anything in them really, but just in case...
            if (this._commsqueue != null) this._commsqueue.Clear();
            // The comms queues are emptied before any check object is queued.
            if (this._backupcommsqueue != null) this._backupcommsqueue.Clear();

            // Setup the checks
            this._integritycheck = new IntegrityCheckStream(this._usersession);
            // Progress and status from both checks go to the integrity check dialog.
            this._integritycheck.OnUpdateProgress += new UpdateProgressDelegate(this._usersession.UIHandler.IntegrityCheck_UpdateProgress);
            this._integritycheck.OnUpdateStatus += new UpdateStatusDelegate(this._usersession.UIHandler.IntegrityCheck_UpdateStatus);
            this._integritycheck.OnSetUnknownProgress += new Action<bool>(this._usersession.UIHandler.IntegrityCheck_SetUnknownProgress);

            // Create the backup check seperately in case it fails
            this._backupcheck = new BackupIntegrityCheck(this._usersession)
            {
                IsBackup = true
            };
            this._backupcheck.OnUpdateProgress += new UpdateProgressDelegate(this._usersession.UIHandler.IntegrityCheck_UpdateProgress);
            this._backupcheck.OnUpdateStatus += new UpdateStatusDelegate(this._usersession.UIHandler.IntegrityCheck_UpdateStatus);

            int retry = 0;

            // Check the database integrity
            this._usersession.UIHandler.ShowIntegrityCheckDialog(this._usersession.Config.IntegritySyncTime.Length > 0);
            // Local database check first. On failure the error is shown (once), the user's choice
            // awaited, a restart requested if they chose retry, and false returned.
            if (!this._usersession.MetadataHandler.CheckAndRepairInternals())
            {
                // Tell the user
                if (!this._usersession.UIHandler.IntegrityCheck_ErrorShown)
                    this._usersession.UIHandler.IntegrityCheck_ShowConnectionError();

                if (this._usersession.UIHandler.IntegrityCheck_ErrorShown)
                    this._usersession.UIHandler.IntegrityCheck_WaitForInput();

                if (this._usersession.UIHandler.IntegrityCheck_Retry)
                    this._usersession.RestartIntegrity();

                this._usersession.UIHandler.CloseIntegrityCheckDialog();
                return false;
            }

            // Do the backup check
            if (this._usersession.Config.EnableBackup)
            {
                // The backup check runs a local pass first; only when it succeeds is the server
                // pass queued.
                this._backupcheck.StartIntegrityCheck();

                if (this._backupcheck.Success)
                {
                    // Up to five server passes. Each waits, and keeps waiting while it timed out
                    // and the queue is still online; the loop ends on success, abort or offline.
                    while (retry++ < INTEGRITY_RETRY && this.Running)
                    {
                        if (!this._backupcommsqueue.IsOffline)
                        {
                            this._backupcheck.Reset();
                            this.QueueSyncItem(this._backupcheck, true, true);
                            this._backupcheck.WaitForFinish(false);

                            while (this._backupcheck.TimedOut && !this._backupcommsqueue.IsOffline)
                            {
                                this._backupcheck.WaitForFinish(false);
                            }
                        }

                        if (this._backupcheck.Success || this._backupcheck.Aborted || this._backupcommsqueue.IsOffline)
                        {
                            break;
                        }
                    }
                }

                // Same error, wait and retry handling as the database step, then false if the
                // backup check failed.
                if (!this._backupcheck.Success && !this._usersession.UIHandler.IntegrityCheck_ErrorShown)
                    this._usersession.UIHandler.IntegrityCheck_ShowConnectionError();

                if (this._usersession.UIHandler.IntegrityCheck_ErrorShown)
                    this._usersession.UIHandler.IntegrityCheck_WaitForInput();

                if (this._usersession.UIHandler.IntegrityCheck_Retry)
                    this._usersession.RestartIntegrity();

                if (!this._backupcheck.Success)
                {
                    this._usersession.UIHandler.CloseIntegrityCheckDialog();
                    return false;
                }
            }

            retry = 0;
            // Do the 2-way integrity check if we have an ldrive
            if (this._usersession.Config.HasLDrive)
            {
                // Stage 1 - Integrity check both client and server for missing and extra files (and folders of course)
                // this step may take a while
                while (retry++ < INTEGRITY_RETRY && this.Running)
                {
                    // Stage 1 uses Reset(true) and ends after five tries or on success, abort or
                    // offline.
                    this._integritycheck.Reset(true);
                    this.QueueSyncItem(this._integritycheck, true, false);
                    this._integritycheck.WaitForFinish(false);

                    if (this._integritycheck.Success || this._integritycheck.Aborted || this._commsqueue.IsOffline)
                    {
                        break;
                    }
                }

                // StartIntegrityCheck runs between the stages; stage 2 runs only if it set
                // IntegrityCheckSuccess.
                if (this._integritycheck.Success)
                {
                    // Commit the rename detection file
                    this._integritycheck.StartIntegrityCheck();

                    // Stage 2 - Undo renames, as they get in the way of the downsync
                    if (this._integritycheck.IntegrityCheckSuccess)
                    {
                        retry = 0;
                        while (retry++ < INTEGRITY_RETRY && this.Running)
                        {
                            // Stage 2 uses Reset(false) and is judged by IntegrityCheckSuccess
                            // rather than Success.
                            this._integritycheck.Reset(false);
                            this.QueueSyncItem(this._integritycheck, true, false);
                            this._integritycheck.WaitForFinish(false);

                            if (this._integritycheck.IntegrityCheckSuccess || this._integritycheck.Aborted || this._commsqueue.IsOffline)
                            {
                                break;
                            }
                        }

                        // Only a successful stage 2 lets the finished down sync record the
                        // integrity sync time.
                        if (this._integritycheck.IntegrityCheckSuccess)
                            this._commitintegritytime = true;
                    }
                }

                if (!this._integritycheck.IntegrityCheckSuccess && !this._usersession.UIHandler.IntegrityCheck_ErrorShown)
                    this._usersession.UIHandler.IntegrityCheck_ShowConnectionError();

                if (this._usersession.UIHandler.IntegrityCheck_ErrorShown)
                    this._usersession.UIHandler.IntegrityCheck_WaitForInput();
            }

            // After the dialog closes the result is false when either configured part did not
            // succeed.
            this._usersession.UIHandler.CloseIntegrityCheckDialog();

            // We just want to return false if anything went wrong
            if ((this._usersession.Config.HasLDrive && !this._integritycheck.IntegrityCheckSuccess) || (this._usersession.Config.EnableBackup && !this._backupcheck.Success))
            {
                return false;
            }
            else
            {
                // Cleared only on success, which lets the online handler resume its normal work.
                this._integritycheckinprogress = false;

                // Check for integrity errors to upload the registry, or to close down the window swiftly
                if ((this._usersession.Config.HasLDrive && this._commsqueue.ItemCount > 0) || (this._usersession.Config.EnableBackup && this._backupcommsqueue.ItemCount > 0))
                {
                    // Work left in a comms queue means the check found differences: the results
                    // dialog is told so, the completion notice is armed, and ShouldCommitSyncTime
                    // makes later down syncs commit. With nothing queued the server time is
                    // committed at once.
                    this._alertonempty = true;
                    this._usersession.UIHandler.ShowIntegrityCheckResults(false, closeOnExit);
                    this.ShouldCommitSyncTime = true; // This is a hack around the downsync queue reporting idle before the hash queues transfer the remaining files from this step
                }
                else
                {
                    CommitServerTime commitTime = new CommitServerTime(this._usersession, ServerTimeType.Sync);
                    this.QueueSyncItem(commitTime, true, false);

                    this._usersession.UIHandler.ShowIntegrityCheckResults(true, closeOnExit);
                }

                // The hash queues restart whether or not the file system was running.
                if (this._briefcasehashqueue != null)
                    this._briefcasehashqueue.Start();

                if (this._backuphashqueue != null)
                    this._backuphashqueue.Start();

                // Start the transfer queues
                if (fsrunning)
                {
                    this._usersession.FileSystem.Start();
                    this.GetTransferServer();
                }

                // Don't stop this queue here, as anything added between now and when the app is restarted will be lost - only happens when we've made changes or have something in the offline cache
                if (this._usersession.Config.HasLDrive)
                    this._commsqueue.CloseSocket();
                else
                    this._backupcommsqueue.CloseSocket();

                this._integrityrequired = false;

                return true;
            }
        }

        /// <summary>
        /// Takes the requeued items out of the briefcase comms queue; empty without one.
        /// </summary>
        public object[] MoveRequeuedItems()
        {
            return this._commsqueue == null ? new SyncObject[0] : this._commsqueue.MoveRequeueItems();
        }

        /// <summary>
        /// Re-binds each SyncObject to this session, skips anything else, sets Config.SyncStart
        /// from the pre-sync time and adds them as one batch. Without a briefcase comms queue
        /// nothing happens.
        /// </summary>
        public void AddRequeuedItems(object[] items)
        {
            List<SyncObject> queueObjects = new List<SyncObject>();
            if (this._commsqueue != null)
            {
                for (int i = 0; i < items.Length; ++i)
                {
                    SyncObject syncObject = items[i] as SyncObject;

                    if (syncObject == null)
                        continue;

                    syncObject.SetUserSession(this._usersession);
                    queueObjects.Add(syncObject);
                }

                this._usersession.Config.SyncStart = this._usersession.Config.PreSyncTime;
                this._commsqueue.AddItemBatch(queueObjects.ToArray());
            }
        }

        /// <summary>
        /// Queues the request at the head of the briefcase comms queue and blocks in WaitForFinish;
        /// the entries are returned only when it neither timed out nor failed, else null.
        /// </summary>
        public List<AddressBookEntry> GetAddressBook()
        {
            GetAddressBook addressBook = new GetAddressBook(this._usersession);
            this.QueueSyncItem(addressBook, true, false);
            addressBook.WaitForFinish(false);

            return addressBook.TimedOut || !addressBook.Success ? null : addressBook.Entries;
        }

        /// <summary>
        /// Returns false and leaves both outputs null on timeout or failure.
        /// </summary>
        public bool GetBusinessShareDetails(GardaliaFileData fileData, out ShareDetails share, out List<Account> shareAccounts)
        {
            Mac.Logging.LogVerbose("SynchronisationHandler:GetBusinessShareDetails: begin...");

            share = null;
            shareAccounts = null;
            GetBusinessShareInfo getBusinessShareInfo = new GetBusinessShareInfo(this._usersession, fileData);
            this.QueueSyncItem(getBusinessShareInfo, true, false);
            getBusinessShareInfo.WaitForFinish(false);

            if (getBusinessShareInfo.TimedOut || !getBusinessShareInfo.Success)
            {
                Mac.Logging.LogVerbose("SynchronisationHandler:GetBusinessShareDetails: failed");
                return false;
            }

            share = getBusinessShareInfo.Share;
            shareAccounts = getBusinessShareInfo.Accounts;

            Mac.Logging.LogVerbose("SynchronisationHandler:GetBusinessShareDetails: done");

            return true;
        }

        /// <summary>
        /// Null on timeout or failure.
        /// </summary>
        public ShareDetails[] GetExistingShareInfo(SharedFile[] files)
        {
            GetShareInfo getShareInfo = new GetShareInfo(this._usersession, files);
            this.QueueSyncItem(getShareInfo, true, false);
            getShareInfo.WaitForFinish(false);

            return getShareInfo.TimedOut || !getShareInfo.Success ? null : getShareInfo.ShareInformation;
        }

        /// <summary>
        /// ShareType.Private removes the existing share instead of creating one and returns an
        /// empty ShareDetails on success. Otherwise a read-only share is created for the given
        /// users with the file's current share id. Null on timeout, failure or exception.
        /// </summary>
        public ShareDetails CreateBusinessShare(GardaliaFileData toShare, string sharename, ShareType sharetype, List<AddressBookEntry> users)
        {
            try
            {
                SharedFile shareInfo;
                DeleteShare removeShare;
                if (sharetype == ShareType.Private)
                {
                    shareInfo = new SharedFile()
                    {
                        ShareID = toShare.ShareId,
                        FileID = toShare.Id
                    };

                    removeShare = new DeleteShare(this._usersession, shareInfo);
                    this.QueueSyncItem(removeShare, true, false);
                    removeShare.WaitForFinish(false);

                    return removeShare.TimedOut || !removeShare.Success ? null : new ShareDetails();
                }

                ShareInfo info = new ShareInfo(toShare.Id, sharename, new string[0], sharetype, "", SharePermission.ReadOnly, true)
                {
                    ShareId = toShare.ShareId
                };

                AddNewBusinessShare shareFile = new AddNewBusinessShare(this._usersession, info, users);
                this.QueueSyncItem(shareFile, true, false);
                shareFile.WaitForFinish(false);

                return shareFile.TimedOut || !shareFile.Success ? null : shareFile.Share;
            }
            catch (Exception ex)
            {
                this._usersession.LogEvent(this, ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Removes shares one file at a time, each request waiting in turn; true only when every
        /// removal succeeded, so an empty array gives true.
        /// </summary>
        public bool RemoveShare(GardaliaFileData[] files)
        {
            bool ret = true;
            foreach (GardaliaFileData shared in files)
            {
                try
                {
                    SharedFile shareInfo = new SharedFile()
                    {
                        ShareID = shared.ShareId,
                        FileID = shared.Id
                    };

                    DeleteShare removeShare = new DeleteShare(this._usersession, shareInfo);
                    this.QueueSyncItem(removeShare, true, false);
                    removeShare.WaitForFinish(false);

                    if (removeShare.TimedOut || !removeShare.Success)
                        ret = false;
                }
                catch (Exception ex)
                {
                    this._usersession.LogEvent(this, ex.ToString());
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// All files go in one AddNewShare request with the same addresses, type and message; null
        /// if it timed out, failed or any single share failed.
        /// </summary>
        public SharedFile[] ShareFile(GardaliaFileData[] files, ShareType type, string[] addresses, string personalmessage, bool storeAddresses)
        {
            try
            {
                List<ShareInfo> shareInfos = new List<ShareInfo>();
                foreach (GardaliaFileData file in files)
                {
                    ShareInfo info = new ShareInfo(file.Id, "", addresses, type, personalmessage, SharePermission.ReadOnly, storeAddresses)
                    {
                        ShareId = file.ShareId
                    };
                    shareInfos.Add(info);
                }

                AddNewShare shareFile = new AddNewShare(this._usersession, shareInfos.ToArray());
                this.QueueSyncItem(shareFile, true, false);
                shareFile.WaitForFinish(false);

                return shareFile.TimedOut || !shareFile.Success || shareFile.FailedCount > 0 ? null : shareFile.Shares;
            }
            catch (Exception ex)
            {
                this._usersession.LogEvent(this, ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// The comment requests treat any failed count as failure, as well as timeout or an
        /// unsuccessful result.
        /// </summary>
        public FileComment[] RetrieveFileComments(GardaliaFileData file)
        {
            try
            {
                RetrieveFileComments comments = new RetrieveFileComments(this._usersession, file);
                this.QueueSyncItem(comments, true, false);
                comments.WaitForFinish();

                return comments.TimedOut || !comments.Success || comments.FailedCount > 0 ? null : comments.Comments;
            }
            catch (Exception ex)
            {
                this._usersession.LogEvent(this, ex.ToString());
                return null;
            }
        }

        public bool AddFileComment(GardaliaFileData file, string comment)
        {
            try
            {
                AddNewFileComment newcomment = new AddNewFileComment(this._usersession, file, comment);
                this.QueueSyncItem(newcomment, true, false);
                newcomment.WaitForFinish(false);

                return newcomment.TimedOut || !newcomment.Success || newcomment.FailedCount > 0 ? false : true;
            }
            catch (Exception ex)
            {
                this._usersession.LogEvent(this, ex.ToString());
                return false;
            }
        }

        public bool RemoveFileComment(GardaliaFileData file, int commentId)
        {
            try
            {
                RemoveFileComment removecomment = new RemoveFileComment(this._usersession, file, commentId);
                this.QueueSyncItem(removecomment, true, false);
                removecomment.WaitForFinish(false);

                return removecomment.TimedOut || !removecomment.Success || removecomment.FailedCount > 0 ? false : true;
            }
            catch (Exception ex)
            {
                this._usersession.LogEvent(this, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Sent on the backup comms queue.
        /// </summary>
        public bool UpdateClientNasCount(int nasCount)
        {
            try
            {
                UpdateClientNasCount nasItemCount = new UpdateClientNasCount(this._usersession, nasCount);
                this.QueueSyncItem(nasItemCount, true, true);
                nasItemCount.WaitForFinish(false);

                return nasItemCount.TimedOut || !nasItemCount.Success || nasItemCount.FailedCount > 0 ? false : true;
            }
            catch (Exception ex)
            {
                this._usersession.LogEvent(this, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Also on the backup comms queue; the outputs stay null on any failure.
        /// </summary>
        public bool RetrieveAccountSettings(out AccountSettings accountSettings, out DeviceCount deviceCount)
        {
            accountSettings = null;
            deviceCount = null;
            try
            {
                GetAccountSettings accountSettingsData = new GetAccountSettings(this._usersession);
                this.QueueSyncItem(accountSettingsData, true, true);
                accountSettingsData.WaitForFinish(false);

                if (accountSettingsData.TimedOut || !accountSettingsData.Success || accountSettingsData.FailedCount > 0)
                    return false;

                accountSettings = accountSettingsData.AccountSettings;
                deviceCount = accountSettingsData.DeviceCount;

                return true;
            }
            catch (Exception ex)
            {
                this._usersession.LogEvent(this, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns the accounts when the request succeeded, else null.
        /// </summary>
        public LinkedAccount[] GetLinkedAccounts()
        {
            GetLinkedAccountsObject getaccounts = new GetLinkedAccountsObject(this._usersession);
            this.QueueSyncItem(getaccounts, true, false);
            getaccounts.WaitForFinish(false);

            return getaccounts.Success ? getaccounts.Accounts : null;
        }

        /// <summary>
        /// Connects a status monitor: query, defer and cancel callbacks, current pause states, LAN
        /// connectivity, queue-add notifications, and a snapshot of current transfers so it starts
        /// up to date.
        /// </summary>
        public void AssignStatusEvents(IStatusMonitor statusMonitor)
        {
            statusMonitor.OnGetLastBriefcaseOperations += this.StatusGetLastCommOperations;
            statusMonitor.OnGetLastBackupOperations += this.StatusGetLastBackupOperations;
            statusMonitor.OnGetTopUploadObjects += this.StatusGetTopUploads;
            statusMonitor.OnGetTopDownloadObjects += this.StatusGetTopDownloads;
            statusMonitor.OnGetTopBackupUploadObjects += this.StatusGetTopBackupUploads;
            statusMonitor.OnGetTopLanDownloads += this.StatusGetTopLanDownloads;
            statusMonitor.OnGetBackupHashQueueSize += () => this._backuphashqueue != null ? this._backuphashqueue.ItemCount : 0;
            statusMonitor.OnGetBackupUploadPosition += this.GetBackupUploadPosition;
            statusMonitor.OnGetBriefcaseDownloadPosition += this.GetBriefcaseDownloadPosition;
            statusMonitor.OnGetBriefcaseUploadPosition += this.GetBriefcaseUploadPosition;
            statusMonitor.OnDeferBackupUpload += this.DeferBackupUpload;
            statusMonitor.OnCancelBackupUpload += this.CancelBackupUpload;
            statusMonitor.OnDeferBriefcaseDownload += this.DeferBriefcaseDownload;
            statusMonitor.OnCancelBriefcaseDownload += this.CancelBriefcaseDownload;
            statusMonitor.OnDeferBriefcaseUpload += this.DeferBriefcaseUpload;
            statusMonitor.OnCancelBriefcaseUpload += this.CancelBriefcaseUpload;
            statusMonitor.DownloadsPaused = !this.DownloadPaused.IsSet;
            statusMonitor.UploadsPaused = !this.UploadPaused.IsSet;
            statusMonitor.BackupUploadsPaused = !this.BackupUploadPaused.IsSet;
            statusMonitor.LanTransfersPaused = !this.P2PTransfersPaused.IsSet;
            // LAN is shown online only when the handler runs and reports Connected.
            statusMonitor.LanTransferOnline = this._p2pHandler != null && this._p2pHandler.Running ? this._p2pHandler.Connected : false;

            if (this._downloadqueue != null)
                this._downloadqueue.OnItemAddedToQueue += statusMonitor.ItemAddedToBriefcaseDownloadQueue;

            if (this._uploadqueue != null)
                this._uploadqueue.OnItemAddedToQueue += statusMonitor.ItemAddedToBriefcaseUploadQueue;

            if (this._backupuploadqueue != null)
                this._backupuploadqueue.OnItemAddedToQueue += statusMonitor.ItemAddedToBackupUploadQueue;

            if (this._downloadqueue != null && this._downloadqueue.CurrentTransfer != null)
                statusMonitor.SetCurrentDownload(this._downloadqueue.CurrentTransfer, this._downloadqueue.ItemCount);

            if (this._uploadqueue != null && this._uploadqueue.CurrentTransfer != null)
                statusMonitor.SetCurrentUpload(this._uploadqueue.CurrentTransfer, this._uploadqueue.ItemCount);

            if (this._backupuploadqueue != null && this._backupuploadqueue.CurrentTransfer != null)
                statusMonitor.SetCurrentBackupUpload(this._backupuploadqueue.CurrentTransfer, this._backupuploadqueue.ItemCount);

            if (this._p2pqueue != null && this._p2pqueue.Running)
            {
                statusMonitor.SetP2PDownload(this._p2pqueue.CurrentTransfer, this._p2pqueue.ItemCount);

                ArrayList uploads = this._p2pqueue.Uploads;

                foreach (IDataTransferObject p in uploads)
                    statusMonitor.SetP2PUpload(p);
            }
        }

        /// <summary>
        /// Detaches the three queue-add events and the six query callbacks.
        /// </summary>
        public void RemoveStatusEvents(IStatusMonitor statusMonitor)
        {
            if (this._backupuploadqueue != null)
                this._backupuploadqueue.OnItemAddedToQueue -= statusMonitor.ItemAddedToBackupUploadQueue;
            if (this._uploadqueue != null)
                this._uploadqueue.OnItemAddedToQueue -= statusMonitor.ItemAddedToBriefcaseUploadQueue;
            if (this._downloadqueue != null)
                this._downloadqueue.OnItemAddedToQueue -= statusMonitor.ItemAddedToBriefcaseDownloadQueue;

            statusMonitor.OnGetLastBriefcaseOperations -= this.StatusGetLastCommOperations;
            statusMonitor.OnGetLastBackupOperations -= this.StatusGetLastBackupOperations;
            statusMonitor.OnGetTopUploadObjects -= this.StatusGetTopUploads;
            statusMonitor.OnGetTopDownloadObjects -= this.StatusGetTopDownloads;
            statusMonitor.OnGetTopBackupUploadObjects -= this.StatusGetTopBackupUploads;
            statusMonitor.OnGetTopLanDownloads -= this.StatusGetTopLanDownloads;
        }

        /// <summary>
        /// Queues the chosen resolution for each conflict that has one. If the client file is gone,
        /// only the server item is refreshed, and only when its id differs. If the client's change
        /// log length differs from when the conflict was raised (content conflicts excepted), the
        /// client item is resent as a create or update and a server item under another id
        /// refreshed. Otherwise the resolution type picks the resolver. Exceptions end the loop and
        /// are logged.
        /// </summary>
        public void ResolveConflicts(List<Conflict> conflicts)
        {
            try
            {
                foreach (Conflict conflict in conflicts)
                {
                    if (conflict.Resolution == null)
                        continue;

                    GardaliaFileData cdata = this._usersession.MetadataHandler.LoadFileData(conflict.ClientFile.Id);

                    if (cdata == null)
                    {
                        // The client file is gone, refresh the server item if it lives under another id
                        if (conflict.ClientFile.Id != conflict.ServerFile.Id)
                        {
                            SyncObject syncObject;
                            if (conflict.ServerFile.Type == FileType.File)
                                syncObject = new SyncItem(new DownSyncFileUpdateObject(this._usersession, new FileId(conflict.ServerFile.Id, conflict.ServerFile.IsBackup)));
                            else
                                syncObject = new SyncItem(new DownSyncFolderUpdateObject(this._usersession, new FileId(conflict.ServerFile.Id, conflict.ServerFile.IsBackup)));

                            this.QueueSyncItem(syncObject, true, conflict.IsBackup);
                        }
                    }
                    else if (cdata.ChangeLog.Length != conflict.ClientChanges.Length && conflict.Type != ConflictType.Content)
                    {
                        // The client file has changed since the conflict was raised
                        SyncItem syncObject;

                        // Differentiate between creates and full updates
                        if (conflict.ClientFile.Type == FileType.File)
                        {
                            if (cdata.ChangeLogContains(ChangeType.Create))
                                syncObject = new SyncItem(new FileCreateObject(this._usersession, conflict.ClientFile.Id));
                            else
                                syncObject = new SyncItem(new DownSyncFileUpdateObject(this._usersession, new FileId(conflict.ClientFile.Id, conflict.ClientFile.IsBackup)));
                        }
                        else
                        {
                            if (cdata.ChangeLogContains(ChangeType.Create))
                                syncObject = new SyncItem(new FolderCreateObject(this._usersession, conflict.ClientFile.Id));
                            else
                                syncObject = new SyncItem(new DownSyncFolderUpdateObject(this._usersession, new FileId(conflict.ClientFile.Id, conflict.ClientFile.IsBackup)));
                        }

                        this.QueueSyncItem(syncObject, true, cdata.Backup);

                        // Is it a move conflict?
                        if (conflict.ServerFile != null && conflict.ServerFile.Id != conflict.ClientFile.Id)
                        {
                            SyncItem sobj2;
                            if (conflict.ServerFile.Type == FileType.File)
                                sobj2 = new SyncItem(new DownSyncFileUpdateObject(this._usersession, new FileId(conflict.ServerFile.Id, conflict.ServerFile.IsBackup)));
                            else
                                sobj2 = new SyncItem(new DownSyncFolderUpdateObject(this._usersession, new FileId(conflict.ServerFile.Id, conflict.ServerFile.IsBackup)));

                            this.QueueSyncItem(sobj2, true, cdata.Backup);
                        }
                    }
                    else
                    {
                        // Content conflicts taken from either side, and duplicates, use the data
                        // resolver; every other case uses the plain resolver.
                        switch (conflict.ResolutionType)
                        {
                            case ConflictResolutionType.TakeServer:
                                if (conflict.Type == ConflictType.Content)
                                    this.QueueDataConflictResolution(conflict);
                                else
                                    this.QueueConflictResolution(conflict);
                                break;
                            case ConflictResolutionType.TakeClient:
                                if (conflict.Type == ConflictType.Content)
                                {
                                    this.QueueDataConflictResolution(conflict);
                                }
                                else
                                {
                                    this.QueueConflictResolution(conflict);
                                }
                                break;
                            case ConflictResolutionType.CreateDuplicate:
                                this.QueueDataConflictResolution(conflict);
                                break;
                            case ConflictResolutionType.MoveServer:
                                this.QueueConflictResolution(conflict);
                                break;
                            case ConflictResolutionType.MoveClient:
                                this.QueueConflictResolution(conflict);
                                break;
                            default:
                                this.QueueConflictResolution(conflict);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this._usersession.LogEvent(this, ex.ToString());
            }
        }

        /// <summary>
        /// Runs the first-run pre-sync with the UI panel. The briefcase comms queue is started
        /// without idling and flagged as pre-sync. A PreSyncStreamObject is queued when a previous
        /// pre-sync time exists, the map path was just created or no down sync time is stored;
        /// otherwise the pre-sync counts as done. The method then waits for completion, polls team
        /// folders, stops the comms queue and throws PreSyncNotCompleteException unless the
        /// pre-sync completed.
        /// </summary>
        public void StartPreSync(IPreSyncPanel presyncpanel)
        {
            this._usersession.UIHandler.PreSync_SetPanel(presyncpanel);

            this._presyncevent = new WaitObject(false);

            this._commsqueue.CanIdle = false;
            this._commsqueue.Start();
            this._commsqueue.IsPreSync = true;

            this._commsqueue.OnPreProcessReQueuedItems += new PreProcessReQueuedItemsEvent(this.CommsQueuePreProcessingRequeuedItemsHandler);

            // Request a resync - use the pre sync time
            this._presynccomplete = false;
            // With no panel nothing is queued or awaited.
            if (presyncpanel != null)
            {
                // If we have a pre-sync time from a previous pre-sync, don't download StreamMaps
                if (this._usersession.Config.PreSyncTime.Length != 0)
                {
                    this._usersession.Config.DeleteLastSyncTime();
                    // Use the stream PreSync object
                    PreSyncStreamObject presync = new PreSyncStreamObject(this._usersession);
                    presync.OnCountReceived += count => this._usersession.UIHandler.PreSync_SetTotalItems(count);
                    presync.OnItemCompleted += item => this._usersession.UIHandler.PreSync_CompleteItem(item);

                    this.QueueSyncItem(presync, true, false);
                    presync.WaitForFinish(false);

                    // A failed stream aborts the pre-sync at once.
                    if (!presync.Success)
                        throw new PreSyncNotCompleteException();

                    // With items to process the total is shown and completion comes later from
                    // CommsQueueFinishedDownSync or the requeue handler; with none while online
                    // the pre-sync is finished at once.
                    if (presync.TotalItems > 0)
                    {
                        this._usersession.UIHandler.PreSync_SetTotalItems(presync.TotalItems);
                    }
                    else
                    {
                        if (!this._commsqueue.IsOffline)
                        {
                            this._presynccomplete = true;
                            this._presyncevent.Set();
                            this._usersession.Config.SetFinishedPreSync();
                        }
                    }
                }
                else
                {
                    // A new map path or no stored down sync time means a full stream is needed;
                    // otherwise the pre-sync is treated as already complete.
                    if (this._usersession.MetadataHandler.MapPathCreated || this._usersession.Config.LastDownSync.Length == 0)
                    {
                        this._usersession.Config.DeleteLastSyncTime();
                        this._usersession.MetadataHandler.MapPathCreated = false;
                        this._usersession.Config.DeleteLastSyncTime();
                        // Use the stream PreSync object
                        PreSyncStreamObject presync = new PreSyncStreamObject(this._usersession);
                        presync.OnCountReceived += count => this._usersession.UIHandler.PreSync_SetTotalItems(count);
                        presync.OnItemCompleted += item => this._usersession.UIHandler.PreSync_CompleteItem(item);

                        this.QueueSyncItem(presync, true, false);
                        presync.WaitForFinish(false);

                        if (!presync.Success)
                            throw new PreSyncNotCompleteException();

                        if (presync.TotalItems > 0)
                        {
                            this._usersession.UIHandler.PreSync_SetTotalItems(presync.TotalItems);
                        }
                        else
                        {
                            if (!this._commsqueue.IsOffline)
                            {
                                this._presynccomplete = true;
                                this._presyncevent.Set();
                                this._usersession.Config.SetFinishedPreSync();
                            }
                        }
                    }
                    else
                    {
                        this._presynccomplete = true;
                        this._presyncevent.Set();
                    }
                }

                // Blocks until one of the handlers or Stop sets the event.
                this._presyncevent.WaitOne();

                this._presyncevent.Close();
                this._presyncevent = null;

                this.UpdateTeamFolders(true);

                this._commsqueue.Stop();

                // Read under the lock the offline handler uses when it marks the pre-sync
                // incomplete.
                lock (this._presynclock)
                {
                    if (this._presynccomplete)
                    {
                        this._usersession.UIHandler.PreSync_Finished();
                    }
                }

                if (!this._presynccomplete)
                    throw new PreSyncNotCompleteException();
            }
        }

        /// <summary>
        /// Brings the backup components in line with Config.EnableBackup while running: creates
        /// them if needed, then starts or stops the comms, upload and hash queues and the
        /// statistics timer. A stopped backup upload queue is started through a transfer server
        /// lookup on the thread pool.
        /// </summary>
        public void UpdateRunningQueues()
        {
            if (!this.Running)
                return;

            // If we now have to, start the backup comms queue, otherwise stop it
            if (this._usersession.Config.EnableBackup && this._backupcommsqueue == null)
                this.SetupBackupQueues();

            if (this._backupcommsqueue != null && !this._backupcommsqueue.Running && this._usersession.Config.EnableBackup)
            {
                this._backupcommsqueue.Start();
            }
            else if (this._backupcommsqueue != null && this._backupcommsqueue.Running && !this._usersession.Config.EnableBackup)
                this._backupcommsqueue.Stop();

            // Start/Stop the transfer queue accordingly
            if (this._backupuploadqueue != null && !this._backupuploadqueue.Running && this._usersession.Config.EnableBackup)
                ThreadPool.QueueUserWorkItem(new WaitCallback(state => { this.GetTransferServer(); }));
            else if (this._backupuploadqueue != null && this._backupuploadqueue.Running && !this._usersession.Config.EnableBackup)
                this._backupuploadqueue.Stop();

            if (this._backupPositionTimer != null && !this._backupPositionTimer.Enabled && this._usersession.Config.EnableBackup)
                this._backupPositionTimer.Start();
            else if (this._backupPositionTimer != null && this._backupPositionTimer.Enabled)
                this._backupPositionTimer.Stop();

            if (this._backuphashqueue != null && !this._backuphashqueue.Running && this._usersession.Config.EnableBackup)
                this._backuphashqueue.Start();
            else if (this._backuphashqueue != null && this._backuphashqueue.Running && !this._usersession.Config.EnableBackup)
                this._backuphashqueue.Stop();
        }

        /// <summary>
        /// The item accessors return null when the queue is missing or the index is at or past the
        /// item count.
        /// </summary>
        public object GetBackupUploadQueueItemAt(int index)
        {
            if (this._backupuploadqueue == null)
                return null;

            if (index >= this._backupuploadqueue.ItemCount)
                return null;

            return this._backupuploadqueue.GetItemAt(index);
        }

        public object GetBriefcaseUploadQueueItemAt(int index)
        {
            if (this._uploadqueue == null)
                return null;

            if (index >= this._uploadqueue.ItemCount)
                return null;

            return this._uploadqueue.GetItemAt(index);
        }

        public object GetBriefcaseDownloadQueueItemAt(int index)
        {
            if (this._downloadqueue == null)
                return null;

            if (index >= this._downloadqueue.ItemCount)
                return null;

            return this._downloadqueue.GetItemAt(index);
        }

        public object GetLanTransferQueueItemAt(int index)
        {
            if (this._p2pqueue == null)
                return null;

            if (index >= this._p2pqueue.ItemCount)
                return null;

            return this._p2pqueue.GetItemAt(index);
        }

        public void ChangePeerEnabledState(string clientIdent, bool excluded)
        {
            if (this._p2pHandler != null)
                this._p2pHandler.ChangePeerEnabledState(clientIdent, excluded);
        }

        public void QueueNewSnapshot()
        {
        }

        /// <summary>
        /// Null when the backup comms queue is missing, stopped or offline, or in maintenance mode;
        /// a timed-out request is aborted and whatever Exclusions holds is returned.
        /// </summary>
        public List<BackupExclusion> GetBackupExclusions()
        {
            if (this._backupcommsqueue == null || !this._backupcommsqueue.Running || this._backupcommsqueue.IsOffline || this.MaintenanceMode)
                return null;

            GetBackupExclusions getExclusions = new GetBackupExclusions(this._usersession);
            this.QueueSyncItem(getExclusions, true, true);
            getExclusions.WaitForFinish(false);
            if (getExclusions.TimedOut)
                getExclusions.Abort();

            return getExclusions.Exclusions;
        }

        /// <summary>
        /// Uses the briefcase comms queue when it is online, else the backup one; null when neither
        /// is online or in maintenance mode.
        /// </summary>
        public BillingDetailsWrapper GetBillingDetails()
        {
            if ((!this.CommsQueueOnline && !this.BackupCommsQueueOnline) || this.MaintenanceMode)
                return null;

            GetBillingDetails getBillingDetails = new GetBillingDetails(this._usersession);

            if (this.CommsQueueOnline)
                this.QueueSyncItem(getBillingDetails, true, false);
            else
                this.QueueSyncItem(getBillingDetails, true, true);

            getBillingDetails.WaitForFinish(false);
            if (getBillingDetails.TimedOut)
                getBillingDetails.Abort();

            return getBillingDetails.Wrapper;
        }

        /// <summary>
        /// One pending local change; Added is stamped at creation and used by StackThreadWorker to
        /// delay processing.
        /// </summary>
        class StackEntry
        {
            public GardaliaFileData FileData;
            public ChangeType Type;
            public DateTime Added = DateTime.Now;
        }
    }
}
