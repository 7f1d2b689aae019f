// Stand-in for the remote service (README.md): the answers about items, their data, versions and
// the periodic polls, on the account's Store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using File = Gardalia.Objects.File;
using Version = Gardalia.Objects.Version;

namespace Gardalia.Service
{
    internal partial class Connection
    {
        /// <summary>Set once the data connection of the last UploadStream has closed.</summary>
        private System.Threading.ManualResetEvent _receiving;

        private Store Store
        {
            get { return _account.Store ?? (_account.Store = new Store(_account.Folder)); }
        }

        private Message HandleStore(Message request)
        {
            long before = Store.Counter;
            Message reply = Answer(request, Store);
            // Items this request changed are marked as this computer's changes.
            foreach (StoredItem item in Store.Items.Values)
                if (Store.Value(item.File.RowVersion) > before)
                    item.ChangedBy = _clientident ?? string.Empty;
            Store.Save();
            return reply;
        }

        private Message Answer(Message request, Store store)
        {
            switch (request.Code)
            {
                case MessageCode.GetServerTime:
                    return new Message(MessageCode.ServerTime, new TimeStamp(Store.Stamp(store.Counter), true));
                case MessageCode.CommitServerTime:
                    return new Message(MessageCode.ServerTimeCommitted);
                case MessageCode.GetChangedFiles:
                    return Changes(store, request);
                case MessageCode.GetDeletedFiles:
                    long since = Store.Value(new TimeStamp(request.Data[0]).Index);
                    return new Message(MessageCode.DeletedFiles, Ids(Others(store).Where(i => i.Deleted && Store.Value(i.File.RowVersion) > since)));
                case MessageCode.GetFileDetails:
                case MessageCode.GetFileDetailsForceUndelete:
                    return Details(store, new FileId(request.Data[0]));
                case MessageCode.InsertFile:
                    return Insert(store, new File(request.Data[0]));
                case MessageCode.UpdateFileDetails:
                case MessageCode.UpdateFileDetailsSafe:
                case MessageCode.UpdateFileDetailsTakeID:
                case MessageCode.UpdateFileDetailsContents:
                case MessageCode.ForceFileUpdate:
                case MessageCode.UpdateMultipleFiles:
                    return Update(store, request);
                case MessageCode.DeleteFile:
                    return Delete(store, new File(request.Data[0]));
                case MessageCode.GetSubItems:
                    return SubItems(store, new FileId(request.Data[0]).Id, request.Data.Length > 1 && new BoolWrapper(request.Data[1]).Value);
                case MessageCode.GetPathFromId:
                    return PathOf(store, new FileId(request.Data[0]).Id);
                case MessageCode.GetFilesUploadedSince:
                    long from = Store.Value(new TimeStamp(request.Data[0]).Index);
                    return new Message(MessageCode.UploadedFiles, Others(store).Where(i => !i.Deleted && !i.File.Backup && i.DataChanged > from).Select(i => i.File).ToArray());
                case MessageCode.SetHash:
                    // The data is asked for; the upload (UploadData) settles whether it is held.
                    return new Message(MessageCode.DataChanged);
                case MessageCode.UploadData:
                    return Upload(store, new UploadDetails(request.Data[0]));
                case MessageCode.UploadLog:
                    _log = new LogDetails(request.Data[0]);
                    return new Message(MessageCode.Success);
                case MessageCode.UploadStream:
                    return _log != null ? ReceiveLog() : ReceiveData(store, new UploadDetails(request.Data[0]));
                case MessageCode.GetDownloadDetails:
                    return DownloadDetails(store, new DownloadDetails(request.Data[0]));
                case MessageCode.DownloadDataV2:
                    return SendData(store, new DownloadDetails(request.Data[0]));
                case MessageCode.GetVersions:
                    StoredItem versioned = store.Find(new FileId(request.Data[0]).Id);
                    return versioned == null ? new Message(MessageCode.FileNotFound) : new Message(MessageCode.Versions, versioned.Versions.ToArray());
                case MessageCode.GetUserList:
                    return new Message(MessageCode.UserList, _account.ToAccount());
                case MessageCode.VerifyDataIds:
                    return new Message(MessageCode.VerifyDataIds, request.Data.Select(d => new LongWrapper(d)).Where(id => !System.IO.File.Exists(store.DataPath(id.Value))).ToArray());
                case MessageCode.GetPreSyncCount:
                    return new Message(MessageCode.PreSyncCount, new LongWrapper(Listing(store).Count()));
                case MessageCode.GetPreSyncStream:
                    File[] listing = Listing(store).ToArray();
                    return _service.DataConnection(stream => WriteRecords(stream, listing));
                case MessageCode.GetTeamFolderPermissions:
                    return new Message(MessageCode.GetTeamFolderPermissions);
                case MessageCode.GetBackupExclusions:
                    return new Message(MessageCode.GetBackupExclusions);
                case MessageCode.GetLinkedAccounts:
                    return new Message(MessageCode.LinkedAccounts);
                case MessageCode.UpdateBackupStats:
                case MessageCode.UpdateClientNasCount:
                case MessageCode.UploadRegistry:
                case MessageCode.UploadMetadata:
                    return new Message(MessageCode.Success);
                default:
                    return Sharing(request, store) ?? new Message(MessageCode.InvalidRequest);
            }
        }

        /// <summary>
        /// The items whose last change another computer made.
        /// </summary>
        private IEnumerable<StoredItem> Others(Store store)
        {
            return store.Items.Values.Where(i => i.ChangedBy != (_clientident ?? string.Empty));
        }

        private static FileId[] Ids(IEnumerable<StoredItem> items)
        {
            return items.Where(i => !i.File.Backup).Select(i => new FileId(i.File.Id, i.File.ParentId, i.File.Name, i.File.Backup) { Type = i.File.Type }).ToArray();
        }

        /// <summary>
        /// With two stamps, the items created in that range; with one, the items changed since it
        /// that were there before it.
        /// </summary>
        private Message Changes(Store store, Message request)
        {
            long since = Store.Value(new TimeStamp(request.Data[0]).Index);
            if (request.Data.Length > 1)
            {
                long now = Store.Value(new TimeStamp(request.Data[1]).Index);
                return new Message(MessageCode.CreatedFiles, Ids(Others(store).Where(i => !i.Deleted && i.Created > since && i.Created <= now)));
            }
            return new Message(MessageCode.ChangedFiles, Ids(Others(store).Where(i => !i.Deleted && i.Created <= since && Store.Value(i.File.RowVersion) > since)));
        }

        private bool ParentExists(Store store, string parentid)
        {
            StoredItem parent = store.Find(parentid);
            return parentid == Service.RootId || (parent != null && !parent.Deleted) || _account.Clients().Exists(c => c.UniqueId == parentid);
        }

        private static Message Details(Store store, FileId id)
        {
            StoredItem item = store.Find(id.Id);
            if (item == null && !string.IsNullOrEmpty(id.Name))
                item = store.Named(id.ParentId, id.Name, null);
            return item == null ? new Message(MessageCode.FileNotFound) : new Message(MessageCode.FileDetails, item.File);
        }

        private Message Insert(Store store, File file)
        {
            if (!ParentExists(store, file.ParentId))
                return new Message(MessageCode.ParentNotFound);
            StoredItem clash = store.Named(file.ParentId, file.Name, file.Id);
            if (clash != null)
                return new Message(MessageCode.FileExists, clash.File);
            StoredItem existing = store.Find(file.Id);
            if (existing != null && !existing.Deleted)
                return new Message(MessageCode.FileInserted, existing.File);
            file.DataId = 0;
            file.DeletedDate = DateTime.MinValue;
            file.RowVersion = Store.Stamp(store.Next());
            file.UpdatedByClientId = 0;
            store.Items[file.Id] = new StoredItem { File = file, Created = store.Counter };
            return new Message(MessageCode.FileInserted, file);
        }

        /// <summary>
        /// Takes the client's name, parent and flags. A row version other than the stored one
        /// means the item changed meanwhile, unless the update is forced.
        /// </summary>
        private Message Update(Store store, Message request)
        {
            var updated = new List<File>();
            foreach (byte[] data in request.Data)
            {
                File file = new File(data);
                StoredItem item = store.Find(file.Id);
                if (item == null)
                    return new Message(MessageCode.FileNotFound);
                if (request.Code != MessageCode.ForceFileUpdate && Store.Value(file.RowVersion) != Store.Value(item.File.RowVersion))
                    return new Message(MessageCode.FileChanged, item.File);
                if (!ParentExists(store, file.ParentId))
                    return new Message(MessageCode.ParentNotFound, item.File);
                StoredItem clash = store.Named(file.ParentId, file.Name, file.Id);
                if (clash != null)
                    return new Message(MessageCode.FileExists, clash.File);
                item.File.PreviousName = item.File.Name;
                item.File.Name = file.Name;
                item.File.ParentId = file.ParentId;
                item.File.Hidden = file.Hidden;
                item.File.ReadOnly = file.ReadOnly;
                item.File.UpdateTime = file.UpdateTime;
                item.File.DeletedDate = DateTime.MinValue;
                item.File.RowVersion = Store.Stamp(store.Next());
                updated.Add(item.File);
            }
            return new Message(MessageCode.FileDetailsUpdated, updated.ToArray());
        }

        private Message Delete(Store store, File file)
        {
            StoredItem item = store.Find(file.Id);
            if (item == null)
                return new Message(MessageCode.FileDeleted);
            if (!item.Deleted && Store.Value(file.RowVersion) != Store.Value(item.File.RowVersion))
                return new Message(MessageCode.FileChanged, item.File);
            MarkDeleted(store, item);
            return new Message(MessageCode.FileDeleted);
        }

        private static void MarkDeleted(Store store, StoredItem item)
        {
            if (!item.Deleted)
            {
                item.File.DeletedDate = DateTime.UtcNow;
                item.File.RowVersion = Store.Stamp(store.Next());
            }
            foreach (StoredItem child in store.Children(item.File.Id).ToList())
                MarkDeleted(store, child);
        }

        /// <summary>
        /// The items under a folder; under the all-ones root, the account's computers, each a
        /// folder named by its label.
        /// </summary>
        private Message SubItems(Store store, string parentid, bool withdeleted)
        {
            if (parentid == Store.AllComputers)
                return new Message(MessageCode.SubItems, _account.Clients().Select(c => new File(c.UniqueId) { ParentId = parentid, Name = c.Label, Type = FileType.Folder, Backup = true, RowVersion = new byte[8] }).ToArray());
            return new Message(MessageCode.SubItems, store.Children(parentid).Where(i => withdeleted || !i.Deleted).Select(i => i.File).ToArray());
        }

        private static Message PathOf(Store store, string id)
        {
            var names = new List<string>();
            for (StoredItem item = store.Find(id); item != null; item = store.Find(item.File.ParentId))
                names.Insert(0, item.File.Name);
            return names.Count == 0 ? new Message(MessageCode.FileNotFound) : new Message(MessageCode.FilePath, new FilePath("/" + string.Join("/", names)));
        }

        private static IEnumerable<File> Listing(Store store)
        {
            return store.Items.Values.Where(i => !i.Deleted && !i.File.Backup).Select(i => i.File);
        }

        private static void WriteRecords(Stream stream, File[] files)
        {
            foreach (File file in files)
            {
                byte[] packed = file.Pack();
                stream.Write(BitConverter.GetBytes((short)packed.Length), 0, 2);
                stream.Write(packed, 0, packed.Length);
            }
        }

        private string PartPath(Store store, UploadDetails details)
        {
            return Path.Combine(store.DataFolder, details.FileId + "-" + details.Hash + ".part");
        }

        /// <summary>
        /// An upload is announced again after each piece: the service holds the data when the
        /// hash is known to it, asks for the bytes it still lacks, or refuses bytes that do not
        /// match the hash, or an upload that starts from data it no longer holds as current.
        /// </summary>
        private Message Upload(Store store, UploadDetails details)
        {
            StoredItem item = store.Find(details.FileId);
            if (item == null || item.Deleted)
                return new Message(MessageCode.FileNotFound);
            // Data that another upload replaced since the client's data id is a content conflict,
            // unless the item's current data is the data announced (a re-sent upload).
            if (details.DataId != item.File.DataId && !string.Equals(store.Hash(item.File.DataId), details.Hash, StringComparison.OrdinalIgnoreCase))
                return new Message(MessageCode.FileChanged, item.File);
            // The bytes of the last data connection are all written before the part is read.
            if (_receiving != null)
            {
                _receiving.WaitOne(60000);
                _receiving = null;
            }
            Version held = store.Holding(details.Hash, details.Size);
            string part = PartPath(store, details);
            if (held == null && System.IO.File.Exists(part) && new FileInfo(part).Length >= details.Size)
            {
                if (!string.Equals(Store.HashOf(part), details.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    System.IO.File.Delete(part);
                    return new Message(MessageCode.DataChanged);
                }
                long dataid = store.NextDataId++;
                System.IO.File.Move(part, store.DataPath(dataid));
                store.SetData(item, dataid, details.Size);
                return HashSet(details, item);
            }
            if (held != null)
            {
                if (item.File.DataId != held.DataId)
                    store.SetData(item, held.DataId, held.Size);
                return HashSet(details, item);
            }
            details.CurrentSize = System.IO.File.Exists(part) ? new FileInfo(part).Length : 0;
            return new Message(MessageCode.UploadPosition, details);
        }

        private static Message HashSet(UploadDetails details, StoredItem item)
        {
            details.DataId = item.File.DataId;
            details.CurrentSize = details.Size;
            return new Message(MessageCode.HashSet, details, item.File);
        }

        private Message ReceiveData(Store store, UploadDetails details)
        {
            string part = PartPath(store, details);
            var received = _receiving = new System.Threading.ManualResetEvent(false);
            return _service.DataConnection(stream =>
            {
                try
                {
                    using (var output = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        output.SetLength(Math.Min(output.Length, details.CurrentSize));
                        output.Seek(0, SeekOrigin.End);
                        stream.CopyTo(output);
                    }
                }
                finally { received.Set(); }
            });
        }

        /// <summary>
        /// A problem report: the zip of logs and the user's message, kept in the account's logs
        /// folder.
        /// </summary>
        private Message ReceiveLog()
        {
            string path = Path.Combine(_account.Folder, "logs", DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path + ".txt", _log.Message ?? string.Empty);
            _log = null;
            return _service.DataConnection(stream =>
            {
                using (var output = System.IO.File.Create(path + ".zip"))
                    stream.CopyTo(output);
            });
        }

        private static Message DownloadDetails(Store store, DownloadDetails details)
        {
            StoredItem item = store.Find(details.FileId);
            long dataid = details.DataId > 0 ? details.DataId : item != null ? item.File.DataId : 0;
            Version version = item == null ? null : item.Versions.FirstOrDefault(v => v.DataId == dataid);
            if (version == null || !System.IO.File.Exists(store.DataPath(dataid)))
                return new Message(MessageCode.FileNotFound);
            return new Message(MessageCode.DownloadDetails, new DownloadDetails(dataid, 0, version.Size, store.Hash(dataid), details.FileId, item.File.Backup));
        }

        private Message SendData(Store store, DownloadDetails details)
        {
            string path = store.DataPath(details.DataId);
            return _service.DataConnection(stream =>
            {
                using (var input = System.IO.File.OpenRead(path))
                {
                    input.Seek(details.Offset, SeekOrigin.Begin);
                    input.CopyTo(stream);
                }
            });
        }
    }
}
