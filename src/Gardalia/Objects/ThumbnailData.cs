/*
 * Holds thumbnail bytes tagged with a data id and converts them to and from a length-prefixed byte
 * array for transmission.
 */
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	public class ThumbnailData : ITransmittable
	{
		#region Fields

		private long _dataid;
		private byte[] _thumbnaildata;

		#endregion //Fields

		#region Public Properties

		public long DataId
		{
			get
			{
				return _dataid;
			}
		}

		public byte[] Thumbnail
		{
			get
			{
				return _thumbnaildata;
			}
			set
			{
				_thumbnaildata = value;
			}
		}

		#endregion //Public Properties

		#region Constructors

		public ThumbnailData (long dataid, byte[] thumbnail)
		{
			_dataid = dataid;
			_thumbnaildata = thumbnail;
		}

		public ThumbnailData(byte[] data)
		{
			Unpack(data);
		}

		#endregion //Constructors

		#region ITransmittable Implementation

		/// <summary>
		/// Layout is an 8-byte data id, a 4-byte length, then the raw thumbnail bytes. Thumbnail
		/// must be non-null because its Length is read.
		/// </summary>
		public byte[] Pack()
		{
			using(var ms = new MemoryStream())
			using(var writer = new BinaryWriter(ms))
			{
				writer.Write(_dataid);
				writer.Write(_thumbnaildata.Length);
				writer.Write(_thumbnaildata);

				return ms.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using(var ms = new MemoryStream(data))
			using(var reader = new BinaryReader(ms))
			{
				_dataid = reader.ReadInt64();
				// The length prefix bounds the read. ReadBytes returns fewer bytes if the buffer
				// ends before that count.
				int l = reader.ReadInt32();
				_thumbnaildata = reader.ReadBytes(l);
			}
		}

		#endregion //ITransmittable Implementation
	}
}
