/*
 * Serves as the base for synchronisation work items. It holds the user session, a send counter and
 * queue flags, and an identity (runtime type plus an optional file id) that drives both equality
 * and hashing. Server requests go out synchronously through events that the transport attaches,
 * and ShiftEvents hands those handlers to a replacement object when one item morphs into another.
 * The helpers reconcile client and server file records: CreateCompositeFile merges pending client
 * moves and renames or raises conflicts, UpdateClientItem(s) apply accepted server state to local
 * metadata, and GetSuggestedName finds a free "name (n).ext". Most failures are logged and the
 * item is requeued through the SynchronisationHandler, unless an OnRequeueItem handler takes over.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.SocketClient;
using Gardalia.Exceptions;
using Gardalia.Objects;
using Gardalia.Common;
using System.IO;
using Gardalia;
using Gardalia.Synchronisation.DataTransfer;
using Gardalia.Synchronisation.LiveSync;
using File = Gardalia.Objects.File;
using FileNotFoundException = Gardalia.Exceptions.FileNotFoundException;

namespace Gardalia.Synchronisation
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    public class SyncObject : ICommunicationObject, ILogName, ICommunicationObjectInfo
    {
        /// <summary>
        /// Constant for internal callers; nothing in this class reads it.
        /// </summary>
        internal const int TIMEOUT = 180000;

        /// <summary>
        /// Makes sure the "file in use, could not be moved" notification and its detailed log entry
        /// appear at most once per object, however often the move is retried. It is set by both
        /// move paths and never cleared here.
        /// </summary>
        bool _notified = false;

        /// <summary>
        /// Null for objects built without a file id; otherwise the id passed to the constructor. It
        /// is read through UniqueIdentifier in Equals.
        /// </summary>
        protected string _uniqueidentifier = null;
        /// <summary>
        /// All metadata, logging, UI and queue access goes through this session. SetUserSession can
        /// replace it, so later calls use the new session.
        /// </summary>
        internal IUserSession _usersession;

        /// <summary>
        /// Computed once in the constructor from the runtime type name, plus the id when one is
        /// given. GetHashCode returns it unchanged, so the hash stays stable while the object sits
        /// in a queue.
        /// </summary>
        private int _hashcode;

        /// <summary>
        /// Raised by Morph. Its presence tells the caller that someone else will handle the
        /// replacement item.
        /// </summary>
        public event MorphItemDelegate OnMorphItem;
        /// <summary>
        /// When attached, ReQueue and ReQueuePriority call it with false or true instead of
        /// queueing on the SynchronisationHandler themselves.
        /// </summary>
        public event Action<bool> OnRequeueItem;

        internal SynchronisationHandler SynchronisationHandler
        {
            // The cast uses "as", so it yields null when the session's handler is another
            // implementation. Every queueing helper below would then fail with a
            // NullReferenceException.
            get { return _usersession.SynchronisationHandler as SynchronisationHandler; }
        }

        /// <summary>
        /// Defaults to true; subclasses override it to refuse requeueing.
        /// </summary>
        public virtual bool CanRequeue { get { return true; } }

        private bool _isbackup;
        public virtual bool IsBackup { get { return _isbackup; } set { _isbackup = value; } }

        private int _sendcount;
        /// <summary>
        /// Only IncrementSend and ResetSendCount change this inside the class.
        /// </summary>
        public virtual int SendCount { get { return _sendcount; } internal set { _sendcount = value; } }

        private bool _priorityqueued;
        /// <summary>
        /// ReQueuePriority sets this to true and ReQueue sets it to false, unless an OnRequeueItem
        /// handler is attached.
        /// </summary>
        public virtual bool PriorityQueued { get { return _priorityqueued; } set { _priorityqueued = value; } }

        /// <summary>
        /// Builds an object whose identity is its type alone, so all such instances of one type
        /// compare equal.
        /// </summary>
        public SyncObject(IUserSession session)
            : this(session, string.Empty, false)
        {
        }

        public SyncObject(IUserSession session, string fileid)
            : this(session, fileid, false)
        {
        }

        /// <summary>
        /// skipLoggingCreated suppresses only the "Created at" log line; the identity is set up
        /// either way.
        /// </summary>
        public SyncObject(IUserSession session, string fileid, bool skipLoggingCreated)
        {
            _usersession = session;
            // Only the exact empty string takes this branch. A null fileid goes to the else
            // branch: it stores null and hashes the type name plus null, which is just the type
            // name, the same hash as this branch.
            if (fileid == string.Empty)
            {
                _uniqueidentifier = null;
                if (!skipLoggingCreated) LogEvent("Created at {0}", DateTime.Now.ToLongTimeString());
                // Example: two instances of one subclass built with no id get the same hash here,
                // and Equals then treats them as equal.
                _hashcode = GetType().ToString().GetHashCode();
            }
            else
            {
                _uniqueidentifier = fileid;
                // Example: a type named "X" with id "42" hashes the string "X42", so the same id
                // on another subclass gives a different hash.
                _hashcode = (GetType().ToString() + _uniqueidentifier).GetHashCode();
                if(!skipLoggingCreated) LogEvent("Created at {0} for ID " + fileid, DateTime.Now.ToLongTimeString());
            }
        }

        #region Events and Delegates

        /// <summary>
        /// GetAdditionalData, SendAdditionalData, GetPassPhrase and GetInitVector invoke their
        /// events with no null check, so a handler must be attached before those calls. The other
        /// four events are optional.
        /// </summary>
        public virtual event GetAdditionalDataDelegate OnGetAdditionalData;
        public virtual event DetailRetrievedDelegate OnDetailsRetrieved;
        public virtual event SendAdditionalDataDelegate OnSendAdditionalData;
        public virtual event GetPassPhraseDelegate OnGetPassPhrase;
        public virtual event GetInitVectorDelegate OnGetInitVector;
        public virtual event CloseDataPortDelegate OnCloseDataPort;
        public virtual event ResetSocketTimeoutDelegate OnResetTimeout;
        public virtual event UpdateConnectionDetails OnUpdateConnection;

        #endregion Events and Delegates

        #region ICommunicationObject Properties

        /// <summary>
        /// Display name of the object used to print in the notification tray.
        /// </summary>
        public virtual string DisplayName { get { return null; } }

        /// <summary>
        /// Message to transmit for the object
        /// </summary>
        public virtual Message Message { get { return null; } }

        /// <summary>
        /// Direction of the synchronisation
        /// </summary>
        public virtual SyncDirection Direction { get { return SyncDirection.Unknown; } }

        /// <summary>
        /// Equals compares identity through this virtual property, while the hash uses the field
        /// fixed at construction.
        /// </summary>
        public virtual string UniqueIdentifier { get { return _uniqueidentifier; } }

        #endregion ICommunicationObject Properties

        #region ILogName Properties

        public virtual string LogName { get { return "SyncObject"; } }

        #endregion ILogName Properties

        /// <summary>
        /// Computes a suggested replacement name for each side, then records the conflict on the
        /// session. For Content and DeleteLocationClash conflicts the id passed is empty, so any
        /// live item with the name counts as a clash, including the item itself. For other conflict
        /// types the file's own id is passed, so its own entry is ignored. The server name stays ""
        /// when serverFile is null.
        /// </summary>
        public void AddConflict(ConflictFile clientFile, ConflictFile serverFile, ConflictType type, Change[] clientChanges)
        {
            string newServerName = "";
            string newClientName = GetSuggestedName(clientFile.Name, clientFile.ParentId, (type == ConflictType.Content || type == ConflictType.DeleteLocationClash) ? "" : clientFile.Id);
            if (serverFile != null) newServerName = GetSuggestedName(serverFile.Name, serverFile.ParentId, (type == ConflictType.Content || type == ConflictType.DeleteLocationClash) ? "" : serverFile.Id);
            _usersession.AddConflict(clientFile, newClientName, serverFile, newServerName, type, clientChanges);
        }

        public void IncrementSend()
        {
            // The counter is never capped. From the 15th call on, each call logs the current stack
            // trace, and queueing is left unchanged.
            SendCount++;
            if (SendCount >= 15) _usersession.LogEvent(this, "Max send reached from " + Environment.StackTrace);
        }

        public void ResetSendCount()
        {
            // Callers reset the count before a deliberate requeue so that retries do not reach the
            // 15-send logging threshold.
            LogEvent("Resetting send count");
            SendCount = 0;
        }

        /// <summary>
        /// This is a synchronous round trip through whichever handler the transport attached.
        /// Callers treat a null reply as "no answer".
        /// </summary>
        public Message GetAdditionalData(Message msg)
        {
            return OnGetAdditionalData(msg);
        }

        /// <summary>
        /// Returns whatever stream wrappers the attached handler produces for the message and read
        /// mode.
        /// </summary>
        public ThrottledStreamWrapper[] SendAdditionalData(Message msg, ReadMode mode)
        {
            return OnSendAdditionalData(msg, mode);
        }

        public string GetPassPhrase()
        {
            return OnGetPassPhrase();
        }

        public byte[] GetInitVector()
        {
            return OnGetInitVector();
        }

        public void ResetTimeouts(int timeout)
        {
            // Optional handler: with none attached this does nothing.
            if (OnResetTimeout != null)
                OnResetTimeout(timeout);
        }

        /// <summary>
        /// Passes the new address and an optional port to the transport when a handler is attached;
        /// otherwise it does nothing.
        /// </summary>
        public void UpdateConnectionDetails(string ip, int? port)
        {
            if (OnUpdateConnection != null)
                OnUpdateConnection(ip, port);
        }

        public void CloseDataPort()
        {
            // Optional handler: with none attached this does nothing.
            if (OnCloseDataPort != null)
                OnCloseDataPort();
        }

        /// <summary>
        /// Updates the UserSession used during the lifetime of this SyncObject
        /// </summary>
        /// <param name="newsession"></param>
        public virtual void SetUserSession(IUserSession newsession)
        {
            // Only the session reference changes. Event handlers and the identity fields stay as
            // they were.
            _usersession = newsession;
        }

        /// <summary>
        /// Returns the first name under parentid that neither the server (live entries) nor the
        /// local metadata holds for a different id. Candidates are always built from the original
        /// filename, and the counter pre-increments, so the first alternative is "(2)". Example:
        /// "report.txt" taken, then "report (2).txt" taken, yields "report (3).txt"; "notes"
        /// becomes "notes (2)".
        /// </summary>
        public string GetSuggestedName(string filename, string parentid, string id)
        {
            LogEvent("Looking for {0}", filename);
            // The query carries IsBackup, so the lookup covers the same backup or normal tree as
            // this object.
            FileId query = new FileId(parentid, filename, IsBackup);
            string newName = filename;
            int copyNum = 1;

            while (true)
            {
                // Each loop pass makes one server round trip for the current candidate name.
                Message returnMessage = GetAdditionalData(new Message(MessageCode.GetFileDetails, query));
                // With no reply the original filename is returned, even if earlier passes had
                // already moved on to a numbered name.
                if (returnMessage == null)
                {
                    newName = filename;
                    return newName;
                }

                // A FileDetails reply with no entries skips this block, reaches the fallback below
                // and returns the original filename.
                if (returnMessage.Code == MessageCode.FileDetails && returnMessage.Data.Length > 0)
                {
                    GardaliaFileData localfile = _usersession.MetadataHandler.GetMetadataByParentIdAndName(parentid, newName);
                    // The local metadata is checked first. A local item already holding this name
                    // under the parent with another id forces the next candidate.
                    if (localfile != null && localfile.Id != id)
                    {
                        // GetFileNameWithoutExtension keeps any extension separate, so "a.tar.gz"
                        // becomes "a.tar (2).gz".
                        newName = string.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(filename), ++copyNum, (Path.HasExtension(filename) == false) ? "" : Path.GetExtension(filename));
                        query = new FileId(parentid, newName, IsBackup);
                        LogEvent("Looking for {0}", newName);
                        continue;
                    }

                    bool found = false;
                    foreach (byte[] data in returnMessage.Data)
                    {
                        File file = new File(data);
                        // Server entries count as clashes only when live (DeletedDate equal to
                        // MinValue) and belonging to a different id; deleted entries and the item
                        // itself are ignored.
                        if (file.DeletedDate == DateTime.MinValue && id != file.Id)
                        {
                            found = true;
                            newName = string.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(filename), ++copyNum, (Path.HasExtension(filename) == false) ? "" : Path.GetExtension(filename));
                            query = new FileId(parentid, newName, IsBackup);
                            LogEvent("Looking for {0}", newName);
                            break;
                        }
                    }
                    if (found)
                    {
                        continue;
                    }
                    // No local clash and no live server entry with another id, so the candidate is
                    // free.
                    return newName;
                }
                // The server has no item with this name, but the local metadata may still hold one
                // not yet uploaded.
                if (returnMessage.Code == MessageCode.FileNotFound)
                {
                    GardaliaFileData localfile = _usersession.MetadataHandler.GetMetadataByParentIdAndName(parentid, newName);
                    if (localfile != null && localfile.Id != id)
                    {
                        newName = string.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(filename), ++copyNum, (Path.HasExtension(filename) == false) ? "" : Path.GetExtension(filename));
                        query = new FileId(parentid, newName, IsBackup);
                        LogEvent("Looking for {0}", newName);
                        continue;
                    }
                    // Leaving the loop returns the current candidate from the final return.
                    break;
                }
                // Any other reply code gives up and returns the original filename.
                newName = filename;
                return newName;
            }

            return newName;
        }

        internal string GetResourceString(string PropertyName, string DefaultValue)
        {
            // DefaultValue is whatever the session's UI handler falls back to when it has no
            // resource for PropertyName.
            return _usersession.UIHandler.GetResourceString(PropertyName, DefaultValue);
        }

        internal static bool StringsMatch(string s1, string s2)
        {
            // Uses String.Compare with ignoreCase, which follows the current culture. Two nulls
            // match, and a null never matches a non-null string.
            return (String.Compare(s1, s2, true) == 0);
        }

        /// <summary>
        /// Returns false when no handler is attached, so the caller knows the replacement item was
        /// not handed over.
        /// </summary>
        internal bool Morph(SyncObject newitem, Message initialmsg)
        {
            if (OnMorphItem != null)
            {
                OnMorphItem(newitem, initialmsg);
                return true;
            }
            return false;
        }

        internal void DetailsRetrieved()
        {
            // Passes this object to listeners so they can react once its details have arrived.
            if (OnDetailsRetrieved != null)
                OnDetailsRetrieved(this);
        }

        /// <summary>
        /// Merges a client item with its server counterpart: the id, row version and fields not
        /// edited locally come from the server, while a pending local move or rename wins when the
        /// server still has the original value. It returns null when the client metadata is missing
        /// (the item is requeued), when a conflict is raised, or when requeued was set.
        /// </summary>
        internal File CreateCompositeFile(File clientfile, File serverfile, Change[] changes)
        {
            // Make a nice composite from the two files
            File compositefile = new File(serverfile.Id)
            {
                Backup = clientfile.Backup,
                UpdateTime = clientfile.UpdateTime,
                RowVersion = (byte[])serverfile.RowVersion.Clone()
            };

            // Merge changes. Client wins. Load everything regardless.
            File newfile = compositefile;
            // Setting this flag queues nothing by itself; it only makes the method return null
            // after every field has been filled in.
            bool requeued = false;

            // Set the Id if we still have a temporary one.
            if (serverfile.Id != clientfile.Id)
                newfile.Id = serverfile.Id;

            // This holds the parent before the first pending move. Example: changes Rename(OldName
            // "a") then Move(OldParentId "P1") give "P1". An empty result means no pending move,
            // so the server parent is used.
            string clientparentid = GetFirstParentId(changes);
            if (clientparentid == string.Empty)
                newfile.ParentId = serverfile.ParentId;
            else if (clientparentid != serverfile.ParentId)
            {
                // The log says the item moved away from a parent the server no longer uses, yet
                // the client sits in the server's current parent. The entry is treated as
                // inconsistent and the server value is kept.
                if (serverfile.ParentId == clientfile.ParentId)
                {
                    // This goes to the console only, not to the session log.
                    System.Console.WriteLine(string.Format("Corrupt change log for item {0}", clientfile.Id));
                    newfile.ParentId = serverfile.ParentId;
                }
                else
                {
                    // Both sides moved the item, so the client's path is needed to describe a
                    // parent conflict. Missing metadata means the item cannot be resolved now, so
                    // it is requeued and the method returns null.
                    GardaliaFileData clientdata = _usersession.MetadataHandler.LoadFileData(clientfile.Id);
                    if (clientdata == null)
                    {
                        // Reached only when the client metadata is missing.
                        ReQueue();
                        return null;
                    }

                    // Is the server version of the item a child of the client version of the parent?
                    Message pathMsg = GetAdditionalData(new Message(MessageCode.GetPathFromId, new FileId(serverfile.Id, serverfile.Backup)));
                    // A non-empty path reply lets the conflict show where the server copy lives.
                    // Processing stops there with null.
                    if (pathMsg != null && pathMsg.Data.Length > 0)
                    {
                        FilePath path = new FilePath(pathMsg.Data[0]);
                        AddConflict(new ConflictFile(clientfile, clientdata.Path), new ConflictFile(serverfile, path.Path), ConflictType.Parent, clientdata.ChangeLog);
                        return null;
                    }

                    // Naming clash, but no overlap in locations
                    AddConflict(new ConflictFile(clientfile, clientdata.Path), new ConflictFile(serverfile, string.Empty), ConflictType.Parent, clientdata.ChangeLog);

                    // The conflict is recorded with an empty server path, and the method carries
                    // on so the name is still checked, but it returns null at the end.
                    requeued = true;
                }
            }
            else
                newfile.ParentId = clientfile.ParentId;

            // Same pattern as the parent: this is the name before the first pending rename, and an
            // empty result keeps the server name.
            string clientname = GetOriginalName(changes);
            if (clientname == string.Empty)
                newfile.Name = serverfile.Name;
            else if (clientname != serverfile.Name)
            {
                // The rename log contradicts the data, because the client already carries the
                // server's name. The server value is kept.
                if (serverfile.Name == clientfile.Name)
                {
                    System.Console.WriteLine(string.Format("Corrupt change log for item {0}", clientfile.Id));
                    newfile.Name = serverfile.Name;
                }
                else
                {
                    // Both sides renamed the item. Missing client metadata leads to a requeue and
                    // a null result.
                    GardaliaFileData clientdata = _usersession.MetadataHandler.LoadFileData(clientfile.Id);
                    if (clientdata == null)
                    {
                        ReQueue();
                        return null;
                    }

                    Message pathMsg = GetAdditionalData(new Message(MessageCode.GetPathFromId, new FileId(serverfile.Id, serverfile.Backup)));
                    // With a server path available, the name conflict records it, and the method
                    // returns null at once.
                    if (pathMsg != null && pathMsg.Data.Length > 0)
                    {
                        FilePath path = new FilePath(pathMsg.Data[0]);
                        AddConflict(new ConflictFile(clientfile, clientdata.Path), new ConflictFile(serverfile, path.Path), ConflictType.Name, clientdata.ChangeLog);
                        return null;
                    }
                    
                    // Naming clash, but no overlap in locations
                    AddConflict(new ConflictFile(clientfile, clientdata.Path), new ConflictFile(serverfile, string.Empty), ConflictType.Name, clientdata.ChangeLog);

                    // The conflict is recorded without a server path, and the method finishes the
                    // merge but returns null.
                    requeued = true;
                }
            }
            else
                newfile.Name = clientfile.Name;


            // Type and sharing come from the server; the ReadOnly and Hidden attributes come from
            // the client.
            newfile.Type = serverfile.Type;
            newfile.ReadOnly = clientfile.ReadOnly;
            newfile.Hidden = clientfile.Hidden;
            newfile.ShareId = serverfile.ShareId;
            newfile.ShareType = serverfile.ShareType;
            return (requeued ? null : newfile);
        }

        internal File BuildFileItem(string fileid)
        {
            // Returns null when no local metadata exists for the id.
            GardaliaFileData data = _usersession.MetadataHandler.LoadFileData(fileid);
            if (data == null) return null;

            return BuildFileItem(data);
        }

        /// <summary>
        /// Converts local metadata into a File for sending. Deleted items carry only identity
        /// fields and deletion markers. Any exception, including a null fileData, makes the method
        /// return null instead of throwing.
        /// </summary>
        internal File BuildFileItem(GardaliaFileData fileData)
        {
            try
            {
                File file = new File(fileData.Id)
                {
                    Id = fileData.Id,
                    ParentId = fileData.ParentId,
                    Name = fileData.FileName,
                    RowVersion = fileData.RowVersion,
                    Backup = fileData.Backup,
                };
                if (fileData.Deleted == true)
                {
                    // A DeletedDate other than MinValue is what marks a File as deleted
                    // (GetSuggestedName tests it the same way). Here it is stamped with the
                    // current time.
                    file.DeletedDate = DateTime.Now;
                    file.CreationTime = DateTime.MinValue;
                    file.UpdateTime = DateTime.MinValue;
                    return file;
                }

                file.CreationTime = fileData.CreationDate;
                file.UpdateTime = fileData.ModifiedDate;
                file.DataId = fileData.DataId;
                // MinValue marks the item as live.
                file.DeletedDate = DateTime.MinValue;
                file.Hidden = fileData.Hidden;
                file.ReadOnly = fileData.ReadOnly;
                file.Name = fileData.FileName;
                file.ReadOnly = fileData.ReadOnly;
                file.ShareId = fileData.ShareId;
                file.ShareType = fileData.ShareType;
                file.Type = fileData.Type;
                // Sends the name recorded before a pending rename along with the current name.
                file.PreviousName = fileData.GetPreviousName();
                return file;
            }
            catch
            {
                return null;
            }
        }

        internal void ReQueuePriority()
        {
            // A handler, when attached, takes over entirely: PriorityQueued is not changed and the
            // SynchronisationHandler is not called.
            if (OnRequeueItem != null) OnRequeueItem(true);
            else
            {
                PriorityQueued = true;
                // Queued at the front, in the queue matching this object's IsBackup flag.
                this.SynchronisationHandler.QueueSyncItem(this, true, IsBackup);
            }
        }

        internal void ReQueue()
        {
            // The handler receives false to signal a normal requeue.
            if (OnRequeueItem != null) OnRequeueItem(false);
            else
            {
                PriorityQueued = false;
                // Data transfer objects go back to the transfer queue, and all other objects go to
                // the ordinary requeue.
                if (this is IDataTransferObject) this.SynchronisationHandler.ReQueueTransfer(this, IsBackup);
                else this.SynchronisationHandler.ReQueue(this, IsBackup);
            }
        }

        internal void QueueInfoItem(SyncObject obj, bool next)
        {
            // obj goes into the backup or normal queue according to this object's IsBackup flag,
            // not obj's own. The same holds for the other queue helpers below.
            this.SynchronisationHandler.QueueInfoItem(obj, next, IsBackup);
        }

        internal void QueueUpload(SyncObject obj)
        {
            this.SynchronisationHandler.QueueUploadSyncItem(obj, IsBackup);
        }

        internal void QueueDownload(SyncObject obj)
        {
            this.SynchronisationHandler.QueueDownloadSyncItem(obj, IsBackup);
        }

        internal void QueueTransfer(SyncObject obj)
        {
            this.SynchronisationHandler.QueueTransfer(obj, IsBackup);
        }

        internal void Transmit(SyncObject obj)
        {
            Transmit(obj, false);
        }

        internal void Transmit(SyncObject obj, bool priority)
        {
            // The priority flag decides whether obj is queued at the front.
            if (priority) this.SynchronisationHandler.QueueSyncItem(obj, true, IsBackup);
            else this.SynchronisationHandler.QueueSyncItem(obj, false, IsBackup);
        }

        internal void RemoveFirstChangeType(File file, ChangeType type)
        {
            // Throws the Gardalia FileNotFoundException when no metadata exists for the id.
            GardaliaFileData data = _usersession.MetadataHandler.LoadFileData(file.Id);
            if (data == null) throw new FileNotFoundException();
            // If the loaded record's Id differs from file.Id, nothing is changed or saved.
            if(data.Id != file.Id)
            {
                return;
            }
            data.RemoveFirstChangeType(type);
            // The row version is taken from the File just processed and cloned, so the record does
            // not share the array with it.
            data.RowVersion = (byte[])file.RowVersion.Clone();
            _usersession.MetadataHandler.SaveFileData(data);
        }

        internal void RemoveAllChangeTypes(File file, ChangeType type)
        {
            GardaliaFileData data = _usersession.MetadataHandler.LoadFileData(file.Id);
            if (data == null) throw new FileNotFoundException();
            if (data.Id != file.Id)
            {
                return;
            }
            // Same as RemoveFirstChangeType, except that every entry of the type is removed.
            data.RemoveAllChangeTypes(type);
            data.RowVersion = (byte[])file.RowVersion.Clone();
            _usersession.MetadataHandler.SaveFileData(data);
        }

        #region Change array helpers

        /// <summary>
        /// Returns OldParentId of the first Move not yet processed, or the empty string when there
        /// is none. Processed entries are skipped. A null array throws from the foreach.
        /// </summary>
        public static string GetFirstParentId(Change[] changes)
        {
            string parentid = string.Empty;
            foreach (Change change in changes)
                if (change.Type == ChangeType.Move && !change.Processed)
                {
                    parentid = change.OldParentId;
                    break;
                }
            return parentid;
        }

        /// <summary>
        /// Returns OldName of the first Rename not yet processed, or the empty string when there is
        /// none.
        /// </summary>
        public static string GetOriginalName(Change[] changes)
        {
            string name = string.Empty;
            foreach (Change change in changes)
                if (change.Type == ChangeType.Rename && !change.Processed)
                {
                    name = change.OldName;
                    break;
                }
            return name;
        }

        #endregion Change array helpers

        /// <summary>
        /// Runs in two phases: every item is validated first, then all moves run in one
        /// MoveMultipleFiles call, and each item's metadata is refreshed afterwards. A requeue, a
        /// silent return or a throw during validation ends the whole batch before anything moves.
        /// Items whose parent and name already match still get a destination entry.
        /// </summary>
        internal void UpdateClientItems(params File[] serverfiles)
        {
            GardaliaFileData[] clientfiles = new GardaliaFileData[serverfiles.Length];
            GardaliaFileData[] destinations = new GardaliaFileData[serverfiles.Length];
            string[] destinationNames = new string[serverfiles.Length];
            for (int i = 0; i < serverfiles.Length; i++)
            {
                File serverfile = serverfiles[i];
                clientfiles[i] = _usersession.MetadataHandler.LoadFileData(serverfiles[i].Id);
                GardaliaFileData clientfile = clientfiles[i];
                GardaliaFileData destination = _usersession.MetadataHandler.LoadFileData(serverfile.ParentId);
                // A missing or deleted item or destination throws at once, before any requeue.
                if (clientfile == null || clientfile.Deleted || destination == null || destination.Deleted)
                    throw new Exception("Cannot update a missing or deleted item");

                try
                {
                    // Do not move items where there is now a file exactly matching the original item
                    GardaliaFileData check = _usersession.MetadataHandler.GetFileDataByPath(clientfile.Path);
                    // The item's metadata path no longer resolves. The record is reloaded to tell
                    // a concurrent move (requeue) apart from missing data (requeue and then
                    // throw).
                    if (check == null)
                    {
                        // This should never happen, but lets requeue it
                        GardaliaFileData newfile = _usersession.MetadataHandler.LoadFileData(serverfile.Id);
                        // When the item has been deleted or has vanished meanwhile, the batch ends
                        // with no requeue.
                        if (newfile == null || newfile.Deleted)
                            return;
                        if (newfile.FileName != clientfile.FileName || newfile.ParentId != clientfile.ParentId)
                        {
                            LogEvent("File has moved since we started, requeuing update");
                            ReQueue();
                            return;
                        }
                        LogEvent("Meta data not found at path {0} for id {1}", clientfile.Path, serverfile.Id);
                        ReQueue();
                        throw new MetadataException("Meta data not found");
                    }

                    // Before a move, any upload, hash or crypto work on the old id or path is
                    // aborted, so it cannot run against a path that is about to change.
                    if (clientfile.ParentId != serverfile.ParentId || clientfile.FileName != serverfile.Name)
                    {
                        this.SynchronisationHandler.AbortUpload(clientfile.Id, false);
                        this.SynchronisationHandler.AbortUploadByPath(clientfile.Path, false);
                        this.SynchronisationHandler.AbortHash(clientfile.Id, clientfile.Path);
                        _usersession.MetadataHandler.AbortCrypto(clientfile.Id, clientfile.Path);

                        string destinationpath = Path.Combine(destination.Path, serverfile.Name);
                        // When IsWithinPath holds and the destination path extends past the client
                        // path with a backslash at the checked index, the move would put a folder
                        // inside itself. The destination folder is refreshed from the server and
                        // this object is requeued.
                        if (PathUtils.IsWithinPath(destination.Path, clientfile.Path) && destination.Path.Length > clientfile.Path.Length + 1 && destination.Path[clientfile.Path.Length + 1] == '\\')
                        {
                            // Trying to move a folder inside itself
                            LogEvent("Trying to move a folder inside itself, queuing update for parent");
                            // The folder update is wrapped in a SyncItem and queued normally, not
                            // at the front.
                            Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFolderUpdateObject(_usersession, new FileId(destination.Id, destination.Backup))));
                            ResetSendCount();
                            ReQueue();
                            return;
                        }
                        // System.IO.PathTooLongException derives from IOException, so this throw
                        // is caught just below and leads to the notification and a requeue.
                        if (!_usersession.MetadataHandler.CheckPathLength(destinationpath, clientfile.IsFolder))
                            throw new PathTooLongException(destinationpath);
                    }
                    destinations[i] = destination;
                    destinationNames[i] = serverfile.Name;
                }
                catch (IOException e)
                {
                    // An IOException here usually means a file is locked. It is retried by
                    // requeueing rather than failing the batch.
                    LogEvent("Error in UpdateClientItem()\r\n{0}", e.Message);

                    if (!_notified)
                    {
                        _usersession.LogEvent(this, "Move item from " + clientfile.Path + " to " + Path.Combine(destination.Path, serverfile.Name) + " failed\r\n\r\n" + e.Message);
                        // The path shown to the user is the configured drive letter followed by
                        // the item's path.
                        _usersession.ShowNotification(string.Format(this.GetResourceString("Sync_CannotBeMoved", "The file '{0}' is in use and could not be moved\r\n\r\nWe will keep trying until the file becomes free"), _usersession.Config.DriveLetter + clientfile.Path), ToolTipIcon.Info);
                        _notified = true;
                    }
                    // The send count is reset so that repeated lock retries do not reach the
                    // IncrementSend threshold.
                    ResetSendCount();
                    ReQueue();
                    return;
                }
                catch (NullReferenceException ex)
                {
                    // A null reference during validation, such as a missing path, is logged and
                    // retried in the same way, without the notification.
                    LogEvent("Error in UpdateClientItem()\r\n{0}", ex.Message);
                    ResetSendCount();
                    ReQueue();
                    return;
                }
            }
            // All validated items move in one call, using the arrays filled in index by index
            // above.
            _usersession.MetadataHandler.MoveMultipleFiles(clientfiles, destinations, destinationNames);

            // Update meta data
            foreach (File changedfile in serverfiles)
            {
                // movefile is false because the moves have just happened; only attributes, row
                // version and change log are refreshed.
                UpdateClientItem(changedfile, false);
            }
        }

        internal void UpdateClientItem(File serverfile)
        {
            UpdateClientItem(serverfile, true);
        }

        /// <summary>
        /// Applies an accepted server record to local metadata. It optionally moves or renames the
        /// local item, then copies the attributes, collapses the change log and saves. For a
        /// deleted local item only the row version is updated.
        /// </summary>
        internal void UpdateClientItem(File serverfile, bool movefile)
        {
            GardaliaFileData clientfile = _usersession.MetadataHandler.LoadFileData(serverfile.Id);
            // Throws the Gardalia FileNotFoundException when no metadata exists for the id.
            if (clientfile == null) throw new FileNotFoundException();
            if (clientfile.Deleted)
            {
                // Deleted items only take the server row version; attributes and change log are
                // left alone.
                clientfile.RowVersion = (byte[])serverfile.RowVersion.Clone();
                _usersession.MetadataHandler.SaveFileData(clientfile);
                return;
            }

            // Shortcuts send disk items onto desktop
            if (movefile&&serverfile.ParentId != _usersession.Config.ClientIdent)
                if (clientfile.ParentId != serverfile.ParentId || clientfile.FileName != serverfile.Name)
                {
                    // Reached only when movefile is true, the server parent is not the session's
                    // ClientIdent, and the parent or name differs.
                    _usersession.FileSystem.ReleaseUnusedFiles();
                    // A missing destination makes destination.Path throw a NullReferenceException
                    // below, which the catch handles by requeueing.
                    GardaliaFileData destination = _usersession.MetadataHandler.LoadFileData(serverfile.ParentId);
                    try
                    {
                        // Do not move items where there is now a file exactly matching the original item
                        GardaliaFileData check = _usersession.MetadataHandler.GetMetadataByParentIdAndName(clientfile.ParentId, clientfile.FileName);
                        // This version looks the item up by parent and name, whereas
                        // UpdateClientItems uses the path. A null result distinguishes a
                        // concurrent move from missing data.
                        if (check == null)
                        {
                            // This should never happen, but lets requeue it
                            GardaliaFileData newfile = _usersession.MetadataHandler.LoadFileData(serverfile.Id);
                            // When the item has been deleted or has vanished meanwhile, the method
                            // returns with no requeue.
                            if (newfile == null || newfile.Deleted)
                                return;
                            if(newfile.FileName != clientfile.FileName || newfile.ParentId != clientfile.ParentId)
                            {
                                LogEvent("File has moved since we started, requeuing update");
                                ReQueue();
                                return;
                            }
                            LogEvent("Meta data not found at parentid {0}, name {1} for id {2}", clientfile.ParentId, clientfile.FileName, serverfile.Id);
                            ReQueue();
                            throw new MetadataException("Meta data not found");
                        }

                        // If we are moving a file, abort any changes happening at that time.
                        this.SynchronisationHandler.AbortUpload(clientfile.Id, false);
                        // Pending work is aborted by path as well as by id, because either may be
                        // used by work queued against the old location.
                        this.SynchronisationHandler.AbortUploadByPath(clientfile.Path, false);
                        this.SynchronisationHandler.AbortHash(clientfile.Id, clientfile.Path);
                        _usersession.MetadataHandler.AbortCrypto(clientfile.Id, clientfile.Path);

                        string destinationPath = Path.Combine(destination.Path, serverfile.Name);
                        // Same folder-into-itself test as in UpdateClientItems, but the separator
                        // is compared through Path.DirectorySeparatorChar.
                        if (PathUtils.IsWithinPath(destination.Path, clientfile.Path) && destination.Path.Length > clientfile.Path.Length + 1 && destination.Path[clientfile.Path.Length + 1] == Path.DirectorySeparatorChar)
                        {
                            // Trying to move a folder inside itself
                            LogEvent("Trying to move a folder inside itself, queuing update for parent");
                            Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFolderUpdateObject(_usersession, new FileId(destination.Id, destination.Backup))));
                            ResetSendCount();
                            ReQueue();
                            return;
                        }
                        // Throws System.IO.PathTooLongException, which is caught by the
                        // IOException handler below.
                        if (!_usersession.MetadataHandler.CheckPathLength(destinationPath, clientfile.IsFolder))
                            throw new PathTooLongException(destinationPath);

                        // changed records whether a download was already needed before the move
                        // (file not online, or ShouldDownloadFile true). prepostchanged starts
                        // true and is re-evaluated only when changed is false.
                        bool changed = false;
                        bool prepostchanged = true;
                        if (!clientfile.Online || this.SynchronisationHandler.ShouldDownloadFile(clientfile, -1))
                        {
                            // We need to perform a quick download check now as a move could trigger it.
                            changed = true;
                        }

                        // Performs the move in metadata and on the file system, to the server's
                        // parent and name.
                        _usersession.MetadataHandler.MoveFileItem(clientfile, destination, serverfile.Name);

                        if (changed == false)
                        {
                            // Asks again after the move, because the new location may now call for
                            // a download.
                            prepostchanged = this.SynchronisationHandler.ShouldDownloadFile(clientfile, -1);
                        }

                        // Reload the clientfile, as the popstandard may have altered the file, changing the hash.
                        clientfile = _usersession.MetadataHandler.LoadFileData(serverfile.Id);
                        
                        // Only an online file that did not need a download before the move but
                        // does after it is marked Downloading and queued. Example: online, false
                        // before, true after gives queued; any case where changed is true queues
                        // nothing here.
                        if (clientfile.Online && !changed)
                        {
                            if (prepostchanged)
                            {
                                if (!clientfile.Downloading)
                                {
                                    clientfile.Downloading = true;
                                    _usersession.MetadataHandler.SaveFileData(clientfile);
                                    // clientfile.Online is true in this branch, so ".ld" is always
                                    // appended to the notified path.
                                    _usersession.FilesystemTools.NotifyFileChanged(_usersession.FileSystem.DriveLetter + clientfile.Path + (!clientfile.Online ? "" : ".ld"), false, !clientfile.Backup);
                                }
                                // The download is queued by the file's own Backup flag.
                                this.SynchronisationHandler.QueueDownloadSyncItem(new FileDownloadObject(_usersession, clientfile), clientfile.Backup);
                            }
                        }
                    }
                    catch (IOException e)
                    {
                        // Any IOException from the move steps, including the path-length throw, is
                        // treated as a temporary lock and retried by requeueing.
                        LogEvent("Error in UpdateClientItem()\r\n{0}", e.Message);

                        if (!_notified)
                        {
                            _usersession.LogEvent(this, "Move item from " + clientfile.Path + " to " + Path.Combine(destination.Path, serverfile.Name) + " failed\r\n\r\n" + e.Message);
                            _usersession.ShowNotification(string.Format(this.GetResourceString("Sync_CannotBeMoved", "The file '{0}' is in use and could not be moved\r\n\r\nWe will keep trying until the file becomes free"), _usersession.Config.DriveLetter + clientfile.Path), ToolTipIcon.Info);
                            _notified = true;
                        }

                        ResetSendCount();
                        ReQueue();
                        return;
                    }
                    catch (NullReferenceException ex)
                    {
                        // A null reference, such as a missing destination, is logged and retried
                        // without notifying the user.
                        LogEvent("Error in UpdateClientItem()\r\n{0}", ex.Message);
                        ResetSendCount();
                        ReQueue();
                        return;
                    }
                }

            // Server attributes, sharing, type and row version overwrite the local copy, and the
            // item is marked not deleted.
            clientfile.Hidden = serverfile.Hidden;
            clientfile.ReadOnly = serverfile.ReadOnly;
            clientfile.ShareId = serverfile.ShareId;
            clientfile.ShareType = serverfile.ShareType;
            clientfile.RowVersion = (byte[])serverfile.RowVersion.Clone();
            clientfile.Type = serverfile.Type;
            clientfile.Deleted = false;
            // The local modified date follows the server's update time.
            clientfile.ModifiedDate = serverfile.UpdateTime;

            // The change log is collapsed after the server accepts the item. Pending content edits
            // become a single Upload of the cached data, the first Duplicate is kept after it, and everything else is
            // dropped. For example, a log of Rename, Contents, Duplicate becomes Upload,
            // Duplicate.
            if (clientfile.ChangeLogContains(ChangeType.Contents) && clientfile.ChangeLogContains(ChangeType.Duplicate))
            {
                Change change = clientfile.FindFirstChangeType(ChangeType.Duplicate);
                clientfile.ClearChangeLog();
                // The Upload entry points at the locally cached data path, so the pending edit is
                // sent again as a single upload.
                clientfile.LogChange(new Change(ChangeType.Upload, clientfile.FullDataPath));
                clientfile.LogChange(change);
            }
            else if (clientfile.ChangeLogContains(ChangeType.Duplicate))
            {
                Change change = clientfile.FindFirstChangeType(ChangeType.Duplicate);
                clientfile.ClearChangeLog();
                clientfile.LogChange(change);
            }
            else if (clientfile.ChangeLogContains(ChangeType.Contents))
            {
                clientfile.ClearChangeLog();
                clientfile.LogChange(new Change(ChangeType.Upload, clientfile.FullDataPath));
            }
            else if (clientfile.ChangeLogContains(ChangeType.Upload))
            {
                // An already pending Upload with no Contents or Duplicate keeps its first entry,
                // original data path included, instead of getting a new one.
                Change change = clientfile.FindFirstChangeType(ChangeType.Upload);
                clientfile.ClearChangeLog();
                clientfile.LogChange(change);
            }
            else
            {
                clientfile.ClearChangeLog();
            }

            // The record is saved in every branch once the collapse has run.
            _usersession.MetadataHandler.SaveFileData(clientfile);
        }

        /// <summary>
        /// Handles an item acknowledged by the server under a new id. The stored record is re-keyed
        /// from the client id to the server id first, then the server fields are applied. Follow-up
        /// work is queued under the new id: hashing when no hash exists, and a duplicate when one
        /// is pending.
        /// </summary>
        internal void UpdateClientItem(GardaliaFileData clientfile, File serverfile)
        {
            _usersession.FileSystem.ReleaseUnusedFiles();
            // The re-keying must come before the save below, which stores the record under
            // serverfile.Id.
            _usersession.MetadataHandler.UpdateFileId(clientfile.Id, serverfile.Id);
            // Update properties
            clientfile.Hidden = serverfile.Hidden;
            clientfile.ReadOnly = serverfile.ReadOnly;
            // When the server has live data (DataId above zero and not deleted), the local DataId
            // is set to -1.
            if (serverfile.DataId > 0 && serverfile.DeletedDate == DateTime.MinValue)
                clientfile.DataId = -1;
            clientfile.ShareId = serverfile.ShareId;
            clientfile.ShareType = serverfile.ShareType;
            clientfile.RowVersion = (byte[])serverfile.RowVersion.Clone();
            clientfile.Type = serverfile.Type;
            clientfile.Deleted = false;

            // Same collapse rules as in UpdateClientItem(File, bool).
            if (clientfile.ChangeLogContains(ChangeType.Contents) && clientfile.ChangeLogContains(ChangeType.Duplicate))
            {
                Change change = clientfile.FindFirstChangeType(ChangeType.Duplicate);
                clientfile.ClearChangeLog();
                clientfile.LogChange(new Change(ChangeType.Upload, clientfile.FullDataPath));
                clientfile.LogChange(change);
            }
            else if (clientfile.ChangeLogContains(ChangeType.Duplicate))
            {
                Change change = clientfile.FindFirstChangeType(ChangeType.Duplicate);
                clientfile.ClearChangeLog();
                clientfile.LogChange(change);
            }
            else if (clientfile.ChangeLogContains(ChangeType.Contents))
            {
                clientfile.ClearChangeLog();
                clientfile.LogChange(new Change(ChangeType.Upload, clientfile.FullDataPath));
            }
            else if (clientfile.ChangeLogContains(ChangeType.Upload))
            {
                Change change = clientfile.FindFirstChangeType(ChangeType.Upload);
                clientfile.ClearChangeLog();
                clientfile.LogChange(change);
            }
            else
            {
                clientfile.ClearChangeLog();
            }

            // Save the updated client file
            clientfile.Id = serverfile.Id;
            // clientfile.Id is set just before the save so that the record is stored under the new
            // id.
            _usersession.MetadataHandler.SaveFileData(clientfile);
            
            // Check for upload if no hash
            if (String.IsNullOrEmpty(clientfile.Hash) && clientfile.ChangeLogContains(ChangeType.Contents) && clientfile.Type != FileType.Folder)
            {
                // With no hash and a pending Contents or Upload entry on a non-folder, a hashing
                // object is queued under the new id (FileContentsChangeObject for Contents,
                // DirectUploadChangeObject for Upload).
                LogEvent("Queuing item for hashing as id has changed");
                FileContentsChangeObject hashObject = new FileContentsChangeObject(_usersession, clientfile.Id, clientfile.Path);
                Transmit(new SyncItem(hashObject));
            }
            else if (String.IsNullOrEmpty(clientfile.Hash) && clientfile.ChangeLogContains(ChangeType.Upload) && clientfile.Type != FileType.Folder)
            {
                LogEvent("Queuing item for hashing as id has changed");
                DirectUploadChangeObject hashObject = new DirectUploadChangeObject(_usersession, clientfile.Id, clientfile.Path);
                Transmit(new SyncItem(hashObject));
            }

            if (clientfile.ChangeLogContains(ChangeType.Duplicate))
            {
                // A Duplicate that survived the collapse is sent as its own work item, queued
                // normally.
                LogEvent("Queuing Duplicate");
                Transmit(new SyncItem(new FileDuplicateObject(_usersession, clientfile.Id, clientfile.Path)));
            }
        }

        internal void LogEvent(Message msg)
        {
            // Logs the message's text form under this object's log name.
            _usersession.LogEvent(this, msg.ToString());
        }

        internal void LogEvent(string evt, params object[] additional)
        {
            // evt is a composite format string. Any literal braces in it, or in text joined into
            // it, must be escaped or string.Format throws.
            _usersession.LogEvent(this, string.Format(evt, additional));
        }

        internal void LogEvent4(string evt)
        {
            // Passes the text straight to the session's LogEvent4, without this object as the
            // source.
            _usersession.LogEvent4(evt);
        }

        /// <summary>
        /// Asks the server to force-undelete the item and its ancestors, then copies each returned
        /// row version onto existing, non-deleted local records. Returned items with no local
        /// record, or only a deleted one, are skipped. A null reply or any code other than
        /// FileDetails is logged and abandoned.
        /// </summary>
        internal void ParentNotFound(File server)
        {
            LogEvent("Serverfile is deleted, sending rebuild tree");
            // Retrieve the items from the server forcefully undeleted
            Message response = GetAdditionalData(new Message(MessageCode.GetFileDetailsForceUndelete, new FileId(server.Id, server.Backup)));
            if (response == null)
            {
                // Fatal - cannot undelete folder, file probably no longer exists.
                LogEvent("Error undeleting parent");
                return;
            }
            else if (response.Code != MessageCode.FileDetails)
            {
                LogEvent("Unexpected response {0}", response.Code.ToString());
                return;
            }
            // Update the changed files inc. all the parents
            LogEvent("Setting server versions");
            foreach (byte[] data in response.Data)
            {
                File file = new File(data);
                GardaliaFileData clientfile = _usersession.MetadataHandler.LoadFileData(file.Id);
                if (clientfile == null || clientfile.Deleted)
                    continue;
                // Only the row version changes, so the next send of the child matches the server's
                // current versions of its parents.
                clientfile.RowVersion = (byte[])file.RowVersion.Clone();
                _usersession.MetadataHandler.SaveFileData(clientfile);
            }
        }

        internal void ParentNotFound(File server, string fileid)
        {
            // With no server record, a FolderCreateObject for the item's local parent is queued at
            // the front so the parent is rebuilt on the server first.
            if (server == null)
            {
                // This shouldn't ever happen! But in case it does, let's restitch the tree
                GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(fileid);
                Transmit(new SyncItem(new Synchronisation.LiveSync.FolderCreateObject(_usersession, fileData.ParentId)), true);
                LogEvent("Queuing FolderCreate for parent of " + fileid + " which is " + fileData.ParentId);
            }
            else
            {
                ParentNotFound(server);
            }
        }

        internal void ShiftEvents(SyncObject newobject)
        {
            // Moves every handler of the eight transport events onto newobject, adding them to any
            // handlers it already has, then clears them here so that only newobject talks to the
            // transport. OnMorphItem and OnRequeueItem stay on this object.
            if (OnGetAdditionalData != null)
            {
                foreach (Delegate delegateEvent in OnGetAdditionalData.GetInvocationList())
                    newobject.OnGetAdditionalData += (GetAdditionalDataDelegate)delegateEvent;
                OnGetAdditionalData = null;
            }
            if (OnDetailsRetrieved != null)
            {
                foreach (Delegate delegateEvent in OnDetailsRetrieved.GetInvocationList())
                    newobject.OnDetailsRetrieved += (DetailRetrievedDelegate)delegateEvent;
                OnDetailsRetrieved = null;
            }
            if (OnSendAdditionalData != null)
            {
                foreach (Delegate delegateEvent in OnSendAdditionalData.GetInvocationList())
                    newobject.OnSendAdditionalData += (SendAdditionalDataDelegate)delegateEvent;
                OnSendAdditionalData = null;
            }
            if (OnGetPassPhrase != null)
            {
                foreach (Delegate delegateEvent in OnGetPassPhrase.GetInvocationList())
                    newobject.OnGetPassPhrase += (GetPassPhraseDelegate)delegateEvent;
                OnGetPassPhrase = null;
            }
            if (OnGetInitVector != null)
            {
                foreach (Delegate delegateEvent in OnGetInitVector.GetInvocationList())
                    newobject.OnGetInitVector += (GetInitVectorDelegate)delegateEvent;
                OnGetInitVector = null;
            }
            if (OnCloseDataPort != null)
            {
                foreach (Delegate delegateEvent in OnCloseDataPort.GetInvocationList())
                    newobject.OnCloseDataPort += (CloseDataPortDelegate)delegateEvent;
                OnCloseDataPort = null;
            }
            if (OnResetTimeout != null)
            {
                foreach (Delegate delegateEvent in OnResetTimeout.GetInvocationList())
                    newobject.OnResetTimeout += (ResetSocketTimeoutDelegate)delegateEvent;
                OnResetTimeout = null;
            }
            if (OnUpdateConnection != null)
            {
                foreach (Delegate delegateEvent in OnUpdateConnection.GetInvocationList())
                    newobject.OnUpdateConnection += (UpdateConnectionDetails)delegateEvent;
                OnUpdateConnection = null;
            }
        }

        #region ICommunicationObject Methods

        /// <summary>
        /// The base version only logs the reply and reports the transmission as handled; subclasses
        /// override it to act on the message.
        /// </summary>
        public virtual bool TransmissionComplete(Message msg)
        {
            LogEvent("TransmissionComplete: Received \"{0}\"", msg);
            return true;
        }

        public virtual void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            // LoginFail, MaximumResendReached and MaximumStepsReached are only logged. Any other
            // reason throws TransmissionAbortedException when ThrowException is true.
            _usersession.LogEvent(this, "Transmission failure: " + reason);
            switch (reason)
            {
                case FailureReason.LoginFail:
                    break;
                case FailureReason.MaximumResendReached:
                    break;
                case FailureReason.MaximumStepsReached:
                    break;
                default:
                    if (ThrowException) throw new TransmissionAbortedException();
                    break;
            }
        }

        public virtual void TransmissionFail(FailureReason reason, string message)
        {
            // The two-argument form always allows the exception to be thrown.
            TransmissionFail(reason, message, true);
        }

        #endregion ICommunicationObject Methods

        /// <summary>
        /// Equality needs a matching cached hash, the same runtime type and, when this object has
        /// an id, the same UniqueIdentifier. Example: two objects of one type with id "42" are
        /// equal; ids "42" and "43" give different hashes and compare unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // A SyncItem is compared through its own Equals with this object, so a wrapped item
            // can match the object it wraps.
            if (obj is SyncItem)
                return ((SyncItem)obj).Equals(this);

            if (_hashcode == obj.GetHashCode())
            {
                // An object with no id compares equal to any instance of the same type whose hash
                // matches.
                if (UniqueIdentifier == null)
                {
                    return GetType() == obj.GetType();
                }
                // The cast holds because the runtime types were just compared equal, and this
                // object is a SyncObject.
                return GetType() == obj.GetType() && ((SyncObject)obj).UniqueIdentifier == UniqueIdentifier;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Returns the value fixed in the constructor, which keeps it consistent with Equals.
            return _hashcode;
        }
    }
}
