/*
 * Records that an account has a share, together with an optional deleted date. Pack writes three
 * Int64 fields: the share id, the account id and the date as a Windows file time.
 */
using System;

namespace Gardalia.Objects
{
    public class ShareEntry : Interfaces.ITransmittable
    {
        long _shareid;
        public long ShareId
        {
            get { return _shareid; }
            set { _shareid = value; }
        }

        long _accountid;
        public long AccountId
        {
            get { return _accountid; }
            set { _accountid = value; }
        }

        DateTime _deleteddate;
        public DateTime DeletedDate
        {
            get { return _deleteddate; }
            set { _deleteddate = value; }
        }

        public ShareEntry()
        {
        }

        public ShareEntry(byte[] data)
        {
            this.Unpack(data);
        }


        public byte[] Pack()
        {
            using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
            {
                using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter((System.IO.Stream)memoryStream))
                {
                    writer.Write(_shareid);
                    writer.Write(_accountid);
                    // DateTime.MinValue means no deleted date and is sent as 0. The conditional
                    // widens the literal 0 to long, so 8 bytes are always written, matching
                    // ReadInt64 in Unpack.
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
                    this._shareid = reader.ReadInt64();
                    this._accountid = reader.ReadInt64();
                    long ftime = reader.ReadInt64();
                    // A 0 maps back to DateTime.MinValue. Any other value returns a Utc-kind date
                    // for the same moment, even if a Local date was packed.
                    this._deleteddate = ftime != 0 ? DateTime.FromFileTimeUtc(ftime) : DateTime.MinValue;
                }
            }
        }


    }
}
