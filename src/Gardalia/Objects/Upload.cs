/*
 * Holds the state of one upload record: ids, position, block size and number, a lock flag with its
 * date, a client id and a partial checksum. Pack writes these in a fixed binary order, and Unpack
 * must read them back in exactly that order, since no field is optional.
 */
using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class Upload : ITransmittable
	{
		#region Fields

		private long _id;
		private long _dataid;
		private long _position;
		private long _totalblocksize;
		private int _blocknumber;
		private bool _locked;
		private DateTime _lockdate;
		private long _clientid;
		private decimal _partialchecksum;

		#endregion

		#region Public Properties

		public long Id
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value;
			}
		}

		public long DataId
		{
			get
			{
				return _dataid;
			}
			set
			{
				_dataid = value;
			}
		}

		public long Positon
		{
			get
			{
				return _position;
			}
			set
			{
				_position = value;
			}
		}

		public long TotalBlockSize
		{
			get
			{
				return _totalblocksize;
			}
			set
			{
				_totalblocksize = value;
			}
		}

		public int BlockNumber
		{
			get
			{
				return _blocknumber;
			}
			set
			{
				_blocknumber = value;
			}
		}

		public bool Locked
		{
			get
			{
				return _locked;
			}
			set
			{
				_locked = value;
			}
		}

		public DateTime LockDate
		{
			get
			{
				return _lockdate;
			}
			set
			{
				_lockdate = value;
			}
		}

		public long ClientId
		{
			get
			{
				return _clientid;
			}
			set
			{
				_clientid = value;
			}
		}

        public decimal PartialChecksum
        {
            get
            {
                return _partialchecksum;
            }
            set
            {
                _partialchecksum = value;
            }
        }

		#endregion

		#region Constructors

		public Upload() { }

		public Upload(long id)
		{
			_id = id;
		}

		/// <summary>
		///  Unpack from data
		/// </summary>
		/// <param name="data"></param>
		public Upload(byte[] data)
		{
			Unpack(data);
		}

		#endregion

		#region ITransmittable Members

		/// <summary>
		/// The layout totals 69 bytes: four longs (32), the int (4), the bool (1), the lock time as
		/// a long (8), the client id (8) and a 16-byte decimal.
		/// </summary>
		public byte[] Pack()
		{
			using (MemoryStream ms = new MemoryStream())
			using (BinaryWriter w = new BinaryWriter(ms))
			{
				w.Write(_id);
				w.Write(_dataid);
				w.Write(_position);
				w.Write(_totalblocksize);
				w.Write(_blocknumber);
				w.Write(_locked);
                // Write 0 as the file time so we read back a min value
                w.Write(_lockdate != DateTime.MinValue ? _lockdate.ToFileTimeUtc() : (long)0);
				w.Write(_clientid);
                w.Write(_partialchecksum);

				return ms.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using (MemoryStream ms = new MemoryStream(data))
			using (BinaryReader r = new BinaryReader(ms))
			{
                long filetime = 0;
				_id = r.ReadInt64();
				_dataid = r.ReadInt64();
				_position = r.ReadInt64();
				_totalblocksize = r.ReadInt64();
				_blocknumber = r.ReadInt32();
				_locked = r.ReadBoolean();
                filetime = r.ReadInt64();
                // A zero file time maps back to DateTime.MinValue, mirroring Pack. Any other value
                // is read as UTC, so a LockDate packed with Local kind comes back as its UTC
                // equivalent with Kind Utc.
                _lockdate = filetime == 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc(filetime);
				_clientid = r.ReadInt64();
                // Unlike UploadDetails, nothing here is optional. A shorter buffer makes a read
                // throw EndOfStreamException.
                _partialchecksum = r.ReadDecimal();
			}
		}

		#endregion
	}
}
