/*
 * Wraps an opaque byte index and sends it as raw bytes with no length prefix.
 */
using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	[Serializable]
	public class TimeStamp : ITransmittable
	{
		#region Fields
		private byte[] _index;
		#endregion //Fields

		#region Public Properties
		public byte[] Index
		{
			get { return _index; }
		}
		#endregion //Public Properties

		#region Constructors
		public TimeStamp(byte[] index, bool istimestamp)
		{
			_index = index;
		}

		public TimeStamp(byte[] data)
		{
			Unpack(data);
		}
		#endregion //Constructors

		#region ITransmittable Implementation
		public byte[] Pack()
		{
			using (var ms = new MemoryStream())
			using (var writer = new BinaryWriter(ms))
			{
				// No length prefix is written, so Unpack has to rely on the total buffer length.
				writer.Write(_index);

				return ms.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using (var ms = new MemoryStream(data))
			using (var reader = new BinaryReader(ms))
			{
				// Only a buffer of exactly 8 bytes is kept as the index. A 12-byte or an empty
				// buffer both yield an empty index.
				if (ms.Length == 8)
					_index = reader.ReadBytes(8);
				else
					_index = new byte[0];
			}
		}
		#endregion //ITransmittable Implementation
	}
}
