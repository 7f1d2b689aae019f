/*
 * Records one version of a file: id, file id, data id, version number, timestamp and size. Pack
 * always writes every field. Unpack reads the trailing size only if bytes remain, so shorter
 * payloads still unpack.
 */
using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	[Serializable]
	public class Version : ITransmittable
	{
		#region Fields

		private long _id;
		private string _fileid;
		private long _dataid;
		private int _versionnumber;
		private DateTime _timestamp;
		private long _size;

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

		public string FileId
		{
			get
			{
				return _fileid;
			}
			set
			{
				_fileid = value;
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

		public int VersionNumber
		{
			get
			{
				return _versionnumber;
			}
			set
			{
				_versionnumber = value;
			}
		}

		public DateTime TimeStamp
		{
			get
			{
				return _timestamp;
			}
			set
			{
				_timestamp = value;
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

		#endregion

		#region Constructors

		/// <summary>
		/// Default ctor
		/// </summary>
		public Version() { }

		/// <summary>
		/// Constructor taking the version id
		/// </summary>
		/// <param name="id"></param>
		public Version(long id)
		{
			_id = id;
		}

		/// <summary>
		/// Unpack constructor
		/// </summary>
		/// <param name="data"></param>
		public Version(byte[] data)
		{
			Unpack(data);
		}

		#endregion

		#region ITransmittable Members

		/// <summary>
		/// Layout is id (8 bytes), length-prefixed FileId, data id (8), version number (4),
		/// timestamp as a file time (8), and size (8).
		/// </summary>
		public byte[] Pack()
		{
			using (MemoryStream ms = new MemoryStream())
			using (BinaryWriter w = new BinaryWriter(ms))
			{
				w.Write(_id);
				w.Write(_fileid);
				w.Write(_dataid);
				w.Write(_versionnumber);
				// MinValue is sent as file time 0, which Unpack turns back into MinValue. Other
				// values are converted to a UTC file time.
				w.Write(_timestamp != DateTime.MinValue ? _timestamp.ToFileTimeUtc() : (long)0);
				w.Write(_size);
			
				return ms.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using (MemoryStream ms = new MemoryStream(data))
			using (BinaryReader r = new BinaryReader(ms))
			{
				_id = r.ReadInt64();
				_fileid = r.ReadString();
				_dataid = r.ReadInt64();
				_versionnumber = r.ReadInt32();
				long timestamp = r.ReadInt64();
				_timestamp = timestamp != 0 ? DateTime.FromFileTimeUtc(timestamp) : DateTime.MinValue;
				// Without the trailing bytes, Size keeps its default of 0.
				if(ms.Position < ms.Length)
					_size = r.ReadInt64();
			}
		}

		#endregion
	}
}
