/*
 * Links a shared file id to the id and type of the share holding it, with an optional deleted
 * date. Pack writes the file id, an Int64 share id, an Int16 type and the date as an Int64 Windows
 * file time. Unpack reads them back in that order.
 */
using System;

namespace Gardalia.Objects
{
    /// <summary>
    /// Wrapper object to contain the sharedfileId and
    /// the shareId of the folder containing it
    /// </summary>
    public class SharedFile : Gardalia.Interfaces.ITransmittable
    {
        string _fileid;
        public string FileID
        {
            get { return _fileid; }
            set { _fileid = value; }
        }

        long _shareid;
        public long ShareID
        {
            get { return _shareid; }
            set { _shareid = value; }
        }

        ShareType _sharetype;
        public ShareType ShareType
        {
            get { return _sharetype; }
            set { _sharetype = value; }
        }

        DateTime _deleteddate;
        public DateTime DeletedDate
        {
            get { return _deleteddate; }
            set { _deleteddate = value; }
        }

        public SharedFile()
        {
        }

        public SharedFile(byte[] data)
        {
            this.Unpack(data);
        }


        public byte[] Pack()
        {
            using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
            {
                using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter((System.IO.Stream)memoryStream))
                {
                    // A null file id is sent as an empty string, so after a round trip it reads
                    // back as empty rather than null.
                    writer.Write(_fileid != null ? _fileid : string.Empty);
                    writer.Write(_shareid);
                    writer.Write((short)_sharetype);
                    // MinValue stands for no date and is sent as 0. The conditional widens the
                    // literal to long, so 8 bytes are always written.
                    writer.Write(_deleteddate != DateTime.MinValue ? _deleteddate.ToFileTimeUtc() : 0);
                }

                return memoryStream.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (System.IO.MemoryStream memory = new System.IO.MemoryStream(data))
            {
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(memory))
                {
                    this._fileid = reader.ReadString();
                    this._shareid = reader.ReadInt64();
                    this._sharetype = (ShareType)reader.ReadInt16();

                    long ftime = reader.ReadInt64();
                    // Reverses the 0 convention; any other value comes back as a Utc-kind date.
                    this._deleteddate = ftime != 0 ? DateTime.FromFileTimeUtc(ftime) : DateTime.MinValue;
                }
            }
        }


    }

}
