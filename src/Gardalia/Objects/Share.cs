/*
 * Represents a share record and writes it in a fixed binary order. The record holds type, root,
 * deletion and update dates, updater, row version, owner, public-download flag, permission and
 * name. Unset dates travel as zero and the row version as exactly eight raw bytes. The name at the
 * end is optional on read, so shorter payloads still parse.
 */
using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    public class Share : ITransmittable
    {
        private long _id;
        private ShareType _type;
        private long _rootid;
        private DateTime _deleteddate;
        private DateTime _updateddate;
        private long _updatedby;
        private byte[] _rowversion;
        private long _owner;
        private bool _publicdownload;
        private SharePermission _permission;
        private string _name;

        public string Name { get { return _name; } set { _name = value; } }

        public long Id { get { return _id; } set { _id = value; } }
        public ShareType Type { get { return _type; } set { _type = value; } }
        public long RootId { get { return _rootid; } set { _rootid = value; } }
        public DateTime DeletedDate { get { return _deleteddate; } set { _deleteddate = value; } }
        public DateTime UpdatedDate { get { return _updateddate; } set { _updateddate = value; } }
        public long UpdatedBy { get { return _updatedby; } set { _updatedby = value; } }
        public byte[] RowVersion { get { return _rowversion; } set { _rowversion = value; } }
        public long Owner { get { return _owner; } set { _owner = value; } }
        public bool PublicDownload { get { return _publicdownload; } set { _publicdownload = value; } }
        public SharePermission Permission { get { return _permission; } set { _permission = value; } }

        public Share()
        {

        }

        public Share(long id)
        {
            _id = id;
        }

        public Share(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(_id);
                    writer.Write((short)_type);
                    writer.Write(_rootid);
                    // DateTime.MinValue marks an unset date and is sent as 0 instead of a file
                    // time. Unpack maps 0 back to MinValue, so unset dates stay unset after a
                    // round trip.
                    writer.Write((_deleteddate != DateTime.MinValue) ? _deleteddate.ToFileTimeUtc() : 0);
                    writer.Write((_updateddate != DateTime.MinValue) ? _updateddate.ToFileTimeUtc() : 0);
                    writer.Write(_updatedby);
                    // Byte arrays are written raw, with no length prefix, and Unpack reads exactly
                    // eight bytes. A non-empty row version must therefore be eight bytes long.
                    // Null or empty sends eight zero bytes.
                    writer.Write((_rowversion != null && _rowversion.Length > 0 ? _rowversion : new byte[sizeof(long)]));
                    writer.Write(_owner);
                    writer.Write(_publicdownload);
                    writer.Write((short)_permission);
                    // A null name goes out as an empty string, so after a round trip it reads back
                    // as empty, not null.
                    writer.Write((_name ?? string.Empty));
                }

                return stream.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    _id = reader.ReadInt64();
                    _type = (ShareType)reader.ReadInt16();
                    _rootid = reader.ReadInt64();
                    long fileconnected = reader.ReadInt64();
                    _deleteddate = (fileconnected != 0) ? DateTime.FromFileTimeUtc(fileconnected) : DateTime.MinValue;
                    long filelastactive = reader.ReadInt64();
                    _updateddate = (filelastactive != 0) ? DateTime.FromFileTimeUtc(filelastactive) : DateTime.MinValue;
                    _updatedby = reader.ReadInt64();
                    // ReadBytes returns fewer than eight bytes only when the stream runs out.
                    _rowversion = reader.ReadBytes(sizeof(long));
                    _owner = reader.ReadInt64();
                    _publicdownload = reader.ReadBoolean();
                    _permission = (SharePermission)reader.ReadInt16();
                    // If the payload stops before the name, _name keeps its earlier value, which
                    // is null for the byte-array constructor.
                    if (stream.Position < stream.Length) _name = reader.ReadString();
                }
            }
        }
    }
}
