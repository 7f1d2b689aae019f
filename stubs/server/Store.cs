// Stand-in for the remote service (README.md): each account's items, their data and versions,
// kept in the account's folder. The row version counter is the service's "server time".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Gardalia.Objects;
using File = Gardalia.Objects.File;
using Version = Gardalia.Objects.Version;

namespace Gardalia.Service
{
    /// <summary>
    /// One item: its record as the client sees it, the row version it was created at, and the
    /// row version of its last data.
    /// </summary>
    public class StoredItem
    {
        public File File;
        public long Created;
        public long DataChanged;
        /// <summary>
        /// The client ident of the computer that made the last change; its own changes are not
        /// listed back to it.
        /// </summary>
        public string ChangedBy = string.Empty;
        public List<Version> Versions = new List<Version>();
        /// <summary>
        /// The item's share once it has been shared, the row version of its last change and, once
        /// it is stopped, when.
        /// </summary>
        public ShareDetails Share;
        public long ShareChanged;
        public DateTime ShareDeleted;
        /// <summary>The members of a team share.</summary>
        public List<AddressBookEntry> Members = new List<AddressBookEntry>();
        public List<FileComment> Comments = new List<FileComment>();
        public bool Deleted { get { return File.DeletedDate != DateTime.MinValue; } }
        /// <summary>Shared, and the share not stopped.</summary>
        public bool Shared { get { return Share != null && ShareDeleted == DateTime.MinValue; } }
    }

    public class Store
    {
        public const string AllComputers = "11111111111111111111111111111111";

        private readonly string _folder;
        public readonly Dictionary<string, StoredItem> Items = new Dictionary<string, StoredItem>();
        public long Counter;
        public long NextDataId = 1;
        /// <summary>The addresses the account's shares were sent to, when the sharer kept them.</summary>
        public readonly List<string> AddressBook = new List<string>();
        private readonly Dictionary<long, string> _hashes = new Dictionary<long, string>();

        public Store(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(DataFolder);
            if (System.IO.File.Exists(ItemsFile))
                Load();
        }

        public string DataFolder { get { return Path.Combine(_folder, "data"); } }
        private string ItemsFile { get { return Path.Combine(_folder, "items"); } }

        public static byte[] Stamp(long value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Array.Reverse(bytes);
            return bytes;
        }

        public static long Value(byte[] stamp)
        {
            if (stamp == null || stamp.Length < 8)
                return 0;
            byte[] bytes = (byte[])stamp.Clone();
            Array.Reverse(bytes);
            return BitConverter.ToInt64(bytes, 0);
        }

        public long Next()
        {
            return ++Counter;
        }

        public StoredItem Find(string id)
        {
            StoredItem item;
            return id != null && Items.TryGetValue(id, out item) ? item : null;
        }

        public IEnumerable<StoredItem> Children(string parentid)
        {
            return Items.Values.Where(i => i.File.ParentId == parentid);
        }

        public StoredItem Named(string parentid, string name, string except)
        {
            return Children(parentid).FirstOrDefault(i => !i.Deleted && i.File.Id != except && string.Equals(i.File.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public string DataPath(long dataid)
        {
            return Path.Combine(DataFolder, dataid.ToString());
        }

        /// <summary>
        /// Data already held under this hash and size, by any item.
        /// </summary>
        public Version Holding(string hash, long size)
        {
            return Items.Values.SelectMany(i => i.Versions).FirstOrDefault(v => v.Size == size && string.Equals(Hash(v.DataId), hash, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The SHA-256 of stored data, in upper-case hex as the client writes it. Stored data
        /// never changes, so each is hashed once.
        /// </summary>
        public string Hash(long dataid)
        {
            string hash;
            if (_hashes.TryGetValue(dataid, out hash))
                return hash;
            string path = DataPath(dataid);
            if (!System.IO.File.Exists(path))
                return null;
            return _hashes[dataid] = HashOf(path);
        }

        public static string HashOf(string path)
        {
            using (var stream = System.IO.File.OpenRead(path))
                return BitConverter.ToString(SHA256.Create().ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// Makes data the item's current data, as a new version.
        /// </summary>
        public void SetData(StoredItem item, long dataid, long size)
        {
            item.File.DataId = dataid;
            item.File.Uploaded = true;
            item.File.RowVersion = Stamp(Next());
            item.DataChanged = Counter;
            item.Versions.Add(new Version(item.Versions.Count + 1) { FileId = item.File.Id, DataId = dataid, VersionNumber = item.Versions.Count + 1, TimeStamp = DateTime.UtcNow, Size = size });
        }

        public void Save()
        {
            using (var writer = new BinaryWriter(System.IO.File.Create(ItemsFile + ".new")))
            {
                writer.Write(Counter);
                writer.Write(NextDataId);
                writer.Write(Items.Count);
                foreach (StoredItem item in Items.Values)
                {
                    Write(writer, item.File);
                    writer.Write(item.Created);
                    writer.Write(item.DataChanged);
                    writer.Write(item.ChangedBy ?? string.Empty);
                    writer.Write(item.Versions.Count);
                    foreach (Version version in item.Versions)
                        Write(writer, version);
                    writer.Write(item.Share != null);
                    if (item.Share != null)
                    {
                        Write(writer, item.Share);
                        writer.Write(item.ShareChanged);
                        writer.Write(item.ShareDeleted.Ticks);
                        writer.Write(item.Members.Count);
                        foreach (AddressBookEntry member in item.Members)
                            Write(writer, member);
                    }
                    writer.Write(item.Comments.Count);
                    foreach (FileComment comment in item.Comments)
                        Write(writer, comment);
                }
                writer.Write(AddressBook.Count);
                foreach (string address in AddressBook)
                    writer.Write(address);
            }
            if (System.IO.File.Exists(ItemsFile))
                System.IO.File.Delete(ItemsFile);
            System.IO.File.Move(ItemsFile + ".new", ItemsFile);
        }

        private static void Write(BinaryWriter writer, Gardalia.Interfaces.ITransmittable record)
        {
            byte[] packed = record.Pack();
            writer.Write(packed.Length);
            writer.Write(packed);
        }

        private static byte[] Read(BinaryReader reader)
        {
            return reader.ReadBytes(reader.ReadInt32());
        }

        private void Load()
        {
            using (var reader = new BinaryReader(System.IO.File.OpenRead(ItemsFile)))
            {
                Counter = reader.ReadInt64();
                NextDataId = reader.ReadInt64();
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var item = new StoredItem { File = new File(Read(reader)) };
                    item.Created = reader.ReadInt64();
                    item.DataChanged = reader.ReadInt64();
                    item.ChangedBy = reader.ReadString();
                    int versions = reader.ReadInt32();
                    for (int v = 0; v < versions; v++)
                        item.Versions.Add(new Version(Read(reader)));
                    if (reader.ReadBoolean())
                    {
                        item.Share = new ShareDetails(Read(reader));
                        item.ShareChanged = reader.ReadInt64();
                        item.ShareDeleted = new DateTime(reader.ReadInt64());
                        int members = reader.ReadInt32();
                        for (int m = 0; m < members; m++)
                            item.Members.Add(new AddressBookEntry(Read(reader)));
                    }
                    int comments = reader.ReadInt32();
                    for (int c = 0; c < comments; c++)
                        item.Comments.Add(new FileComment(Read(reader)));
                    Items[item.File.Id] = item;
                }
                int addresses = reader.ReadInt32();
                for (int a = 0; a < addresses; a++)
                    AddressBook.Add(reader.ReadString());
            }
        }
    }
}
