using System;
using System.Text;
using System.IO;
using Gardalia.Objects;
using System.Security.Cryptography;

namespace Gardalia.Factory
{
#if !DEBUG
	[System.Diagnostics.DebuggerNonUserCode()]
#endif
	public class MetadataConverter
	{
		#region Map constants

		public static long OffsetMapParentID(short version)
		{
			if (version == 2)
			{
				return 13 + 36;
			}
			else
			{
				return 13;
			}
		}

		public static long OffsetMetaID(short version)
		{
			if (version == 2)
			{
				return 33 + 35;
			}
			else
			{
				return 33;
			}
		}

		public static long OffsetMapDeleted(short version)
		{
			if (version == 2)
			{
				return 3;
			}
			else
			{
				return 0;
			}
		}

		public static long OffsetMapDownloading(short version)
		{
			if (version == 2)
			{
				return 12 + 3;
			}
			else
			{
				return 12;
			}
		}
		public static long OffsetMapFilename(short version)
		{
			if (version == 2)
			{
				return 78 + 36;
			}
			else
			{
				return 78;
			}
		}
		public static long OffsetMetaDownloading(short version)
		{
			if (version == 2)
			{
				return 1 + 14;
			}
			else
			{
				return 1;
			}
		}
		#endregion

		public static void SetMetadataVersion1(GardaliaFileData fileData, byte[] meta)
		{
			if (meta == null) return;

			using (MemoryStream stream = new MemoryStream(meta))
			{
				using (System.IO.BinaryReader reader = new BinaryReader(stream, System.Text.Encoding.Unicode))
				{
					fileData.Downloading = reader.ReadBoolean();
					fileData.Online = reader.ReadBoolean();
					fileData.ReadOnly = reader.ReadBoolean();
					fileData.Hidden = reader.ReadBoolean();
					fileData.Uploading = reader.ReadBoolean();
					fileData.DownloadPref = (DownloadPreference)reader.ReadInt16();
					fileData.ShareId = reader.ReadInt64();
					fileData.ShareType = (ShareType)reader.ReadInt16();
					fileData.DataId = reader.ReadInt64();
					fileData.Size = reader.ReadInt64();
					reader.ReadString(); // skip IconKey
					if (stream.Position + 16 > stream.Length)
					{
						fileData.Checksum = 0;
						fileData.ModifiedDate = DateTime.MinValue;
					}
					else
					{
						fileData.Checksum = reader.ReadUInt64();
						long ft = reader.ReadInt64();
						fileData.ModifiedDate = ft == 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc(ft);
					}
				}
			}
		}

		public static GardaliaFileData ConvertFromVersion1(byte[] map, string path, string id)
		{
			GardaliaFileData fileData = new GardaliaFileData(path, id);

			using (MemoryStream stream = new MemoryStream(map))
			{
				using (System.IO.BinaryReader reader = new BinaryReader(stream, System.Text.Encoding.Unicode))
				{
					fileData.Deleted = reader.ReadBoolean();
					fileData.Duplicate = reader.ReadBoolean();
					fileData.RowVersion = reader.ReadBytes(8);
					fileData.Type = (FileType)reader.ReadInt16();
					reader.ReadBoolean(); //skip ReadOnly
					fileData.ParentId = reader.ReadString();
					fileData.FileName = reader.ReadString().TrimEnd(new char[] { '\0' });
					fileData.Hash = reader.ReadString().TrimEnd(new char[] { '\0' });
					if (fileData.Hash == string.Empty)
						fileData.Hash = null;
					// read changes
					while (stream.Position < stream.Length)
					{
						try
						{
							ChangeType change = (ChangeType)reader.ReadInt16();
							var oldvalue = reader.ReadString();
							var newvalue = reader.ReadString();
							fileData.LogChange(new Change(change, oldvalue, newvalue));
						}
						catch { break; }
					}
				}
			}

			fileData.VersionUpdate = true;
			return fileData;
		}
	}
}
