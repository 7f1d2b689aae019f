/*
 * Describes an upload's data: ids, current and full size, hash, file id, checksum and partial
 * checksum, plus the NeedsThumbnail and Backup flags. Pack and Unpack share one fixed field order.
 * The two trailing flags are read only when bytes remain, so shorter payloads without them still
 * unpack. Backup is written only when it has a value.
 */
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class UploadDetails : ITransmittable
	{
		#region Fields

		private long _dataid;
		private long _currentsize;
		private long _size;
		private string _hash;
		private string _fileid;
		private long _checksum;
		private decimal _partialchecksum;
		/// <summary>
		/// Null means not given. Pack then omits the byte entirely, and Unpack leaves it null when
		/// the payload ends first.
		/// </summary>
		private bool? _backup = null;

		#endregion

		#region Public Properties

		public bool? Backup
		{
			get
			{
				return _backup;
			}
			set
			{
				_backup = value;
			}
		}

		public string FileId
		{
			get
			{
				return _fileid;
			}
		}

		public string Hash
		{
			get
			{
				return _hash;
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

		public long CurrentSize
		{
			get
			{
				return _currentsize;
			}
			set
			{
				_currentsize = value;
			}
		}

		public long Size
		{
			get
			{
				return _size;
			}
			set
			{
				_size = value;
			}
		}

		public long Checksum
		{
			get
			{
				return _checksum;
			}
			set
			{
				_checksum = value;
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
		/// <summary>
		/// Defaults to true. The initializer runs before the unpacking constructor body, so a
		/// payload that lacks this flag unpacks as true.
		/// </summary>
		private bool _needsthumbnail = true;
		public bool NeedsThumbnail
		{
			get
			{
				return _needsthumbnail;
			}
			set
			{
				_needsthumbnail = value;
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Unpack From data
		/// </summary>
		/// <param name="data"></param>
		public UploadDetails(byte[] data)
		{
			Unpack(data);
		}

		/// <summary>
		/// Checksum is not a parameter and stays 0 unless set afterwards. Backup always receives a
		/// value here, so Pack writes the trailing byte.
		/// </summary>
		public UploadDetails(long dataid, long currentsize, long size, string hash, string fileid, decimal PartialChecksum, bool backup)
		{
			_dataid = dataid;
			_currentsize = currentsize;
			_size = size;
			_hash = hash;
			_fileid = fileid;
			_partialchecksum = PartialChecksum;
			_backup = backup;
		}

		#endregion

		#region ITransmittable Members

		public byte[] Pack()
		{
			using (MemoryStream ms = new MemoryStream())
			using (BinaryWriter w = new BinaryWriter(ms))
			{
				w.Write(_dataid);
				w.Write(_currentsize);
				w.Write(_size);
				// A null Hash is written as an empty string, so it unpacks as empty rather than
				// null.
				w.Write(_hash != null ? _hash : string.Empty);
				w.Write(_fileid);
				w.Write(_checksum);
                w.Write(_partialchecksum);
				w.Write(_needsthumbnail);
				// Backup is the last field and is written only when set. The payload length alone
				// tells Unpack whether it is present.
				if (_backup.HasValue) w.Write(_backup.Value);
				return ms.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using (MemoryStream ms = new MemoryStream(data))
			using (BinaryReader r = new BinaryReader(ms))
			{
				_dataid = r.ReadInt64();
				_currentsize = r.ReadInt64();
				_size = r.ReadInt64();
				_hash = r.ReadString();
				_fileid = r.ReadString();
                _checksum = r.ReadInt64();
                _partialchecksum = r.ReadDecimal();
				// Each trailing flag is read only if bytes remain. A payload that ends right after
				// the decimal keeps NeedsThumbnail true and Backup null. One extra byte sets only
				// NeedsThumbnail.
				if(ms.Position < ms.Length) _needsthumbnail = r.ReadBoolean();
				if(ms.Position < ms.Length) _backup = r.ReadBoolean();
			}
		}

		public override string ToString()
		{
			// Backup is not included in this text.
			return string.Format("DataID: {0}. CurrentSize: {1}. Size: {2}. Hash: {3}. FileId: {4}. Checksum: {5}. PartialChecksum: {6}. NeedsThumbnail: {7}", 
				_dataid, 
				_currentsize, 
				_size, 
				_hash, 
				_fileid, 
				_checksum, 
				_partialchecksum, 
				_needsthumbnail);
		}

		#endregion
	}
}
