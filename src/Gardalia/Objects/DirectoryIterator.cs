using System;
using System.Collections;
using System.IO;

namespace Gardalia.Objects
{
	/// <summary>
	/// Subclasses enumerate entries under the trimmed path that match the mask.
	/// </summary>
	public abstract class DirectoryIterator : IEnumerable
	{
		protected bool _directoriesOnly = false;
		protected readonly char[] _slash = new char[] { Path.DirectorySeparatorChar };
		protected string _mask, _path;

		public DirectoryIterator(string path, string mask)
		{
			// Trailing separators are trimmed so "dir/" and "dir" give the same base path.
			_path = path.TrimEnd(_slash);
			_mask = mask;
		}

		public bool DirectoriesOnly
		{
			get { return _directoriesOnly; }
			set { _directoriesOnly = value; }
		}

		#region IEnumerable Members

		public abstract IEnumerator GetEnumerator();

		#endregion
	}
}
