/*
 * Describes one file's place in a share and packs it into a binary record with a fixed field
 * order. It copies the share's id, root id, type, permission and name, plus a list of addresses.
 * The byte[] constructor delegates to Unpack. The root id has no property and is filled only from
 * a Share or from packed bytes, yet it is still written and read.
 */
using System;
using System.IO;

namespace Gardalia.Objects
{
    public class ShareDetails : Interfaces.ITransmittable
    {
        string _fileid;

        long _shareid = 0;
        public long ShareID
        {
            get { return _shareid; }
            set { _shareid = value; }
        }
        public string FileId
        {
            get { return _fileid; }
            set { _fileid = value; }
        }

        long _rootid = 0;

        ShareType _sharetype = global::ShareType.None;
        public ShareType ShareType
        {
            get { return _sharetype; }
            set { _sharetype = value; }
        }

        SharePermission _permission;
        public SharePermission Permission
        {
            get { return _permission; }
            set { _permission = value; }
        }

        /// <summary>
        /// Starts as an empty array so Pack can write a zero count when no addresses were given.
        /// The constructor keeps this default when passed null.
        /// </summary>
        string[] _addresses = new string[] { };
        public string[] Addresses
        {
            get { return _addresses; }
            set { _addresses = value; }
        }

        string _sharename;
        public string ShareName
        {
            get { return _sharename; }
            set { _sharename = value; }
        }

        public ShareDetails()
        {
        }

        public ShareDetails(string fileid)
        {
            _fileid = fileid;
        }

        /// <summary>
        /// Delegates with an empty address array, so the packed record holds an address count of 0.
        /// </summary>
        public ShareDetails(string fileid, Share share) : this(fileid, share, new string[] { })
        {
        }

        public ShareDetails(string fileid, Share share, string[] addresses)
        {
            _fileid = fileid;
            _shareid = share.Id;
            _sharetype = share.Type;
            _permission = share.Permission;
            _rootid = share.RootId;
            if (addresses != null)
                _addresses = addresses;
            // A Share with no name is stored as an empty string.
            _sharename = share.Name ?? string.Empty;

        }

        public ShareDetails(byte[] data)
        {
            this.Unpack(data);
        }

        /// <summary>
        /// Layout: share id and root id as Int64, the file id string, type and permission as Int16,
        /// an Int16 address count and each address, then the share name. _fileid must be non-null
        /// or BinaryWriter throws, which happens for an instance made with the parameterless
        /// constructor.
        /// </summary>
        public byte[] Pack()
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter((Stream)memoryStream))
                {
                    writer.Write(_shareid);
                    writer.Write(_rootid);
                    writer.Write(_fileid);
                    writer.Write((short)_sharetype);
                    writer.Write((short)_permission);
                    writer.Write((short)_addresses.Length);

                    foreach (string address in _addresses)
                        writer.Write(address);

                    // added share name
                    // if it's not present in the pack, then it is not set
                    writer.Write(_sharename ?? "");
                }
                return memoryStream.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream memory = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(memory))
                {
                    _shareid = reader.ReadInt64();
                    _rootid = reader.ReadInt64();
                    _fileid = reader.ReadString();
                    _sharetype = (ShareType)reader.ReadInt16();
                    _permission = (SharePermission)reader.ReadInt16();

                    // The count is read back as Int16, the same width Pack writes. A count of 0
                    // yields an empty array.
                    short len = reader.ReadInt16();
                    _addresses = new string[(int)len];
                    for (int i = 0; i < len; i++)
                        _addresses[i] = reader.ReadString();

                    // if we are at the end of the stream, this means that the 
                    // Share Name was not packed.
                    if (memory.Position < memory.Length)
                        _sharename = reader.ReadString();
                }
            }
        }


    }
}
