using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;
using Gardalia.Interfaces;
using System.Security.Cryptography;

namespace Gardalia.Objects
{
	public class DownloadData : ITransmittable
	{
		private string _fileid;
		private long _dataid;
		private ulong _partialchecksum;
		private byte[] _partialhash = new byte[0];
		private long _position;
		private bool _encrypted = false;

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

		public ulong PartialChecksum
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

		public byte[] PartialHash
		{
			get
			{
				return _partialhash;
			}
			set
			{
				_partialhash = value;
			}
		}

		public long Position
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

		public bool Encrypted
		{
			get { return _encrypted; }
			set { _encrypted = value; }
		}

		#region ITransmittable Members

		public DownloadData() { }

		public DownloadData(byte[] data)
		{
			Unpack(data);
		}

		/// <summary>
		/// Field order here must match Unpack exactly; BinaryWriter writes the string
		/// length-prefixed.
		/// </summary>
		public byte[] Pack()
		{
			using (var ms = new MemoryStream())
			{
				using (var bw = new BinaryWriter(ms))
				{
					bw.Write(_fileid);
					bw.Write(_dataid);
					bw.Write(_partialchecksum);
					bw.Write(_partialhash);
					bw.Write(_position);
					bw.Write(Encrypted);
				}

				return ms.ToArray();
			}
		}

		public void Unpack(byte[] data)
		{
			using (var ms = new MemoryStream(data))
			{
				using (var br = new BinaryReader(ms))
				{
					_fileid = br.ReadString();
					_dataid = br.ReadInt64();
					_partialchecksum = br.ReadUInt64();
					// The hash, position and flag are read only when enough bytes remain, so
					// shorter records still load and keep defaults.
					if (ms.Length - ms.Position >= 104)
						_partialhash = br.ReadBytes(104);
					if (ms.Length - ms.Position >= 8)
						_position = br.ReadInt64();
					if (ms.Length - ms.Position >= 1)
						Encrypted = br.ReadBoolean();
				}
			}
		}

		#endregion
	}
}
