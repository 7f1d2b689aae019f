/*
 * Extension methods on string for null checks, character counting and path handling; the path
 * helpers split on the platform directory separator, and the containment check is passed on to
 * PathUtils.
 */
using System.IO;

namespace Gardalia.Common
{
	public static class StringExtensions
	{
		public static bool IsNullOrEmpty(this string value)
		{
			return string.IsNullOrEmpty(value);
		}

		public static bool IsPathRooted(this string path)
		{
			if (path.IsNullOrEmpty()) return false;

			// A path beginning with a backslash counts as not rooted even where Path.IsPathRooted
			// would accept it.
			return path[0] != '\\' && Path.IsPathRooted(path);
		}

		public static string FilenameExtension(this string path)
		{
			var extension = Path.GetExtension(path);
			if (extension.IsNullOrEmpty()) return extension;
			// Path.GetExtension keeps the leading dot, so "a.txt" yields "txt"; a null or empty
			// extension is returned unchanged.
			return extension.Substring(1);
		}

		public static int CountOccurrences(this string value, char needle)
		{
			var characters = value.ToCharArray();
			var counter = 0;

			for (int i = 0; i < characters.Length; i++)
			{
				if (characters[i] == needle)
				{
					counter++;
				}
			}

			return counter;
		}

		public static string GetDirectoryName(this string value)
		{
			var path = value;
			var root = "" + Path.DirectorySeparatorChar;
			if (string.IsNullOrEmpty(path)) 
				return root;
			
			if (path.StartsWith(root))
			{
				if (path.EndsWith(root)) path = path.Remove(path.Length - 1);
				var index = path.LastIndexOf(root);
				// A separator at index 0 or 1 means only the root remains, so "/a/" trimmed to
				// "/a" gives the root.
				if (index < 2) return root;
				return path.Substring(0, index);
			}

			if (path.EndsWith(root)) path = path.Remove(path.Length - 1);
			var directoryIndex = path.LastIndexOf(root);
			// A name with no separator has no directory part.
			if (directoryIndex == -1) return string.Empty;
			// A separator at index 2, as after a drive prefix such as "C:", is kept so the result
			// stays rooted.
			if (directoryIndex == 2) return path.Substring(0, directoryIndex + 1);
			return path.Substring(0, directoryIndex);
		}

		/// <summary>
		/// True when the path lies inside the other path or is the same path.
		/// </summary>
		public static bool IsWithinPath(this string path, string other)
		{
			return PathUtils.IsWithinPath(path, other);
		}
	}
}
