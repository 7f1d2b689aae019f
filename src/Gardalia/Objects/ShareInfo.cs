/*
 * Carries the settings for creating a share of one file: file id, recipient addresses, type,
 * permissions, personal message, share name, two flags and a share id. Most values are read-only
 * and come from the constructor or from Unpack. PublicDownload, StoreAddresses and ShareId can
 * also be changed later. Pack and Unpack walk the fields in the same fixed order, with the share
 * name as an optional tail.
 */
using System.IO;

namespace Gardalia.Objects
{
    public class ShareInfo : Interfaces.ITransmittable
    {
        string _fileid;

        public string FileId
        {
            get { return _fileid; }
        }

        string[] _addresses;
        public string[] Addresses
        {
            get { return _addresses; }
        }

        ShareType _sharetype;
        public ShareType ShareType
        {
            get { return _sharetype; }
        }

        string _sharename;
        public string ShareName
        {
            get { return _sharename; }
        }

        string _personalmessage;
        public string PersonalMessage
        {
            get { return _personalmessage; }
        }

        SharePermission _permissions;
        public SharePermission Permissions
        {
            get { return _permissions; }
        }

        /// <summary>
        /// The constructor never sets this, so instances built from arguments pack true unless the
        /// setter is used.
        /// </summary>
        bool _publicdownload = true;
        public bool PublicDownload
        {
            get { return _publicdownload; }
            set { _publicdownload = value; }
        }

        bool _storeaddresses = true;
        public bool StoreAddresses
        {
            get { return _storeaddresses; }
            set { _storeaddresses = value; }
        }

        /// <summary>
        /// Stays 0 for instances built from arguments; only Unpack or the setter give it another
        /// value.
        /// </summary>
        long _shareid = 0;
        public long ShareId
        {
            get { return _shareid; }
            set { _shareid = value; }
        }

        public ShareInfo(string fileid, string sharename, string[] addresses, ShareType type, string personalmessage, SharePermission permission, bool storeAddresses)
        {
            _fileid = fileid;
            _addresses = addresses;
            _sharetype = type;
            _personalmessage = personalmessage;
            _permissions = permission;
            _storeaddresses = storeAddresses;
            _sharename = sharename;
        }

        public ShareInfo(byte[] data)
        {
            this.Unpack(data);
        }


        /// <summary>
        /// Layout: file id, Int16 permissions, message, Int16 type, the two flags as one byte each,
        /// Int64 share id, an Int32 address count and the addresses, then the share name only when
        /// it is non-null.
        /// </summary>
        public byte[] Pack()
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter((Stream)memoryStream))
                {
                    // _fileid, _personalmessage and _addresses must all be non-null,
                    // or Pack throws.
                    writer.Write(_fileid);
                    writer.Write((short)_permissions);
                    writer.Write(_personalmessage);
                    writer.Write((short)_sharetype);

                    writer.Write(_publicdownload);
                    writer.Write(_storeaddresses);
                    writer.Write(_shareid);

                    // addresses
                    writer.Write(_addresses.Length);
                    foreach (string address in _addresses)
                        writer.Write(address);

                    // A null name leaves the buffer ending after the addresses, which Unpack
                    // detects, so the name comes back null. An empty name is written and comes
                    // back empty.
                    if (_sharename != null)
                        writer.Write(_sharename);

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
                    _fileid = reader.ReadString();
                    _permissions = (SharePermission)reader.ReadInt16();
                    _personalmessage = reader.ReadString();
                    _sharetype = (ShareType)(reader.ReadInt16());

                    _publicdownload = reader.ReadBoolean();
                    _storeaddresses = reader.ReadBoolean();
                    _shareid = reader.ReadInt64();

                    // Unlike ShareDetails, the address count here is an Int32, so the two record
                    // formats are not interchangeable.
                    int len = reader.ReadInt32();
                    _addresses = new string[len];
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
