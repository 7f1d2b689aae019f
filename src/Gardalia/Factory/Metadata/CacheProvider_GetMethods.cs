/*
 * Looks up cached file data by id and resolves names or separator-split paths to ids by walking
 * the TreeNode map, either from a root or from a given parent id, all while holding the provider's
 * lock. Unless includedeleted is set, a lookup returns an id only if the node's cache entry
 * exists, is not deleted, and still has the same FileName and ParentId as the tree node. Misses
 * return null from GetIdForParentidAndName and string.Empty from the path overloads.
 */
using System;
using System.IO;
using Gardalia.Common;
using Gardalia.Objects;

namespace Gardalia.Factory.Metadata
{
	partial class CacheProvider
	{
		public GardaliaFileData GetById(string id)
		{
			GardaliaFileData result = null;
			if (!id.IsNullOrEmpty())
			{
				lock (this)
				{
					CacheProvider.CacheEntry item = null;
					if (_cache.TryGetValue(id, out item))
					{
						// Reading through GetById refreshes LastAccessed, while GetEntryById hands
						// back the entry without touching it.
						item.LastAccessed = DateTime.Now;
						result = item.FileData;
					}
				}
			}

			return result;
		}

		internal CacheProvider.CacheEntry GetEntryById(string id)
		{
			CacheProvider.CacheEntry result = null;
			if (!id.IsNullOrEmpty())
			{
				lock (this)
					if (!_cache.TryGetValue(id, out result))
						result = null;
			}
			return result;
		}

		public string GetIdForParentidAndName(string parentid, string name, bool includedeleted)
		{
			string result = null;
			if (!parentid.IsNullOrEmpty())
			{
				lock (this)
				{
					TreeNode node = null;
					if (_treemap.TryGetValue(parentid, out node))
					{
						// The child is found without regard to case, but the check below compares
						// FileName and ParentId case-sensitively. So asking for "readme.txt" when
						// the cached name is "ReadMe.txt" finds the node but returns null and
						// writes the mismatch message.
						TreeNode schild = node.GetChild(name, CacheProvider.IGNORE_CASE);
						if (schild != null)
						{
							if (includedeleted)
							{
								// With includedeleted the tree's id is returned without consulting
								// _cache at all, so an id whose cache entry was removed can still
								// come back.
								result = schild.Identifier;
							}
							else
							{
								CacheEntry temp = null;
								if (_cache.TryGetValue(schild.Identifier, out temp))
								{
									if (!temp.FileData.Deleted)
									{
										if (temp.FileData.FileName == name && temp.FileData.ParentId == parentid)
										{
											result = schild.Identifier;
										}
										else
										{
											System.Console.WriteLine("Retrieved item for {0}\\{1} but got item matching {2}\\{3}!!",
												parentid, name, temp.FileData.ParentId, temp.FileData.FileName);
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}


		public string GetIdForPath(string path)
		{
			// Get the full cached version of a path first.
			// Note: As per MSJDEA-380 path should be considered first, e.g "folder1\folder2\folder1\folder2\folder3"
			// where in the original code f2 in f3 would be considered first.
			string result = GetIdForPath(path, true);
			// The backup tree is tried first, and the briefcase tree only when it yields no live
			// match. If neither matches, the result is string.Empty.
			if (result.IsNullOrEmpty())
				return GetIdForPath(path, false);
			return result;
		}

		public string GetIdForPath(string path, bool IsBackup)
		{
			return GetIdForPath(path, IsBackup, false);
		}

		public string GetIdForPath(string path, bool IsBackup, bool includedeleted)
		{
			// We use a lock down as othewise it is possible for file creation etc to fail due to the database
			// being updated while a request is in play
			lock (this)
			{
				// RemoveEmptyEntries drops leading, trailing and doubled separators, so an empty
				// path produces no tokens and resolves to the starting root itself.
				string[] tokens = path.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
				// Backup paths start below the client's own folder rather than at the shared
				// backup root.
				TreeNode nextnode = !IsBackup ? GetBriefcaseRoot() : GetBackupRoot();
				for (int i = 0; i < tokens.Length; i++)
				{
					nextnode = nextnode.GetChild(tokens[i], CacheProvider.IGNORE_CASE);
					if (nextnode == null)
					{
						break;
					}
				}

				// A root node has a null Parent, so the name and parent check below is skipped
				// when the path resolves to a root.
				if (nextnode != null)
				{
					if (includedeleted)
						return nextnode.Identifier;

					CacheEntry found = null;
					if (_cache.TryGetValue(nextnode.Identifier, out found))
					{
						if (!found.FileData.Deleted)
						{
							if (nextnode.Parent == null || (found.FileData.FileName == nextnode.Name && found.FileData.ParentId == nextnode.Parent.Identifier))
							{
								return nextnode.Identifier;
							}
						}
					}
				}
			}

			return string.Empty;
		}

		public string GetIdForPath(string parentid, string path)
		{
			return GetIdForPath(parentid, path, false);
		}

		public string GetIdForPath(string parentid, string path, bool includedeleted)
		{
			lock (this)
			{
				if (_treemap.ContainsKey(parentid))
				{
					var nextnode = _treemap[parentid];
					// The path is relative to parentid, so an empty path resolves to the parent
					// itself.
					string[] tokens = path.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < tokens.Length; i++)
					{
						nextnode = nextnode.GetChild(tokens[i], CacheProvider.IGNORE_CASE);
						if (nextnode == null)
						{
							break;
						}
					}

					if (nextnode != null)
					{
						if (includedeleted)
							return nextnode.Identifier;

						CacheEntry found = null;
						if (_cache.TryGetValue(nextnode.Identifier, out found))
						{
							if (!found.FileData.Deleted)
							{
								if (nextnode.Parent == null || (found.FileData.FileName == nextnode.Name && found.FileData.ParentId == nextnode.Parent.Identifier))
								{
									return nextnode.Identifier;
								}
							}
						}
					}
				}
			}

			return string.Empty;
		}
	}
}
