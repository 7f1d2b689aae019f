/*
 * Pairs a file id with a TeamFolderPermissions value and converts it to and from bytes through
 * Pack and Unpack. Equality, hashing and ordering look only at FileId, never at Permission.
 */
using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
	[Serializable]
	public class TeamFolderMapping : ITransmittable, IComparable<TeamFolderMapping>, IComparable
	{
		public TeamFolderPermissions Permission { get; set; }

		public string FileId { get; set; }

		public TeamFolderMapping()
		{
		}

		public TeamFolderMapping(byte[] data)
		{
			Unpack (data);
		}

		/// <summary>
		/// Layout is the length-prefixed FileId string followed by Permission as a 16-bit value,
		/// and Unpack reads them in the same order. BinaryWriter throws on a null string, so FileId
		/// must be set first.
		/// </summary>
		public byte[] Pack()
		{
			using(var ms = new MemoryStream ())
			using(var writer = new BinaryWriter (ms))
			{
				writer.Write (FileId);
				writer.Write ((short)Permission);

				return ms.ToArray ();
			}
		}

		public void Unpack(byte[] data)
		{
			using(var ms = new MemoryStream (data))
			using(var reader = new BinaryReader (ms))
			{
				FileId = reader.ReadString ();
				Permission = (TeamFolderPermissions)reader.ReadInt16 ();
			}
		}

		/// <summary>
		/// A plain string is compared with FileId ignoring case, so a mapping equals its own id
		/// string. Any type other than a string or a mapping is unequal.
		/// </summary>
		public override bool Equals (object obj)
		{
			if (obj is string) {
				return ((string)obj).Equals (FileId, StringComparison.OrdinalIgnoreCase);
			} else if (obj is TeamFolderMapping) {
				return ((TeamFolderMapping)obj).FileId.Equals (FileId, StringComparison.OrdinalIgnoreCase);
			}

			return false;
		}

		public override int GetHashCode ()
		{
			return FileId.GetHashCode ();
		}

		#region IComparable[TeamFolderMapping] implementation

		public int CompareTo (TeamFolderMapping other)
		{
			return FileId.CompareTo (other.FileId);
		}

		#endregion

        #region IComparable[object] implementation

        /// <summary>
        /// Strings are compared against FileId and mappings go to the typed overload. Anything
        /// else, including null, returns -1.
        /// </summary>
        public int CompareTo (object obj)
		{
			if (obj is string) {
				return FileId.CompareTo (obj);
			} else if (obj is TeamFolderMapping) {
				return CompareTo ((TeamFolderMapping)obj);
			}
			return -1;
		}

		#endregion
	}
}
