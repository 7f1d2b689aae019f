/*
 * Keeps two id-keyed maps in step: _cache holds file data with access times, and _treemap holds
 * TreeNodes linked into name-sorted child lists. Adding caches the entry and links a node under
 * its parent, removing drops both, UpdateFilePath re-links a node after a rename or move, and
 * UpdateId rekeys both maps. Every method locks this, and because the lock is re-entrant, methods
 * can call each other while holding it.
 */
using System;
using System.Collections.Generic;
using Gardalia.Common;
using Gardalia.Objects;
using System.IO;

namespace Gardalia.Factory.Metadata
{
	partial class CacheProvider
	{
		public void RemoveFromCache(string Id)
		{
			if (!Id.IsNullOrEmpty())
			{
				lock (this)
				{
					// Only the cache entry goes; the tree node stays, so path lookups still reach
					// its id unless includedeleted is false, in which case they then find no cache
					// entry.
					_cache.Remove(Id);
				}
			}
		}

		public void RemoveItem(GardaliaFileData fileData)
		{
			if (fileData != null)
			{
				lock (this)
				{
					_cache.Remove(fileData.Id);
					DeletePath(fileData);
				}

			}
		}

		public bool DeletePath(string path, bool IsBackup)
		{
			//We use a lock down as othewise it is possible for file creation etc to fail due to the database
			// being updated while a request is in play
			lock (this)
			{
				string[] tokens = path.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
				TreeNode nextnode = !IsBackup ? GetBriefcaseRoot() : GetBackupRoot();
				for (int i = 0; i < tokens.Length; i++)
				{
					nextnode = nextnode.GetChild(tokens[i], CacheProvider.IGNORE_CASE);
					if (nextnode == null)
					{
						break;
					}
				}
				// A root node has no parent and is never removed. Only the reached node is
				// unlinked and dropped from _treemap, so the ids of its descendants stay in
				// _treemap.
				if (nextnode != null && nextnode.Parent != null)
				{
					nextnode.Parent.RemoveChild(nextnode.Name, CacheProvider.IGNORE_CASE);
					_treemap.Remove(nextnode.Identifier);
					return true;
				}
				return false;
			}
		}

		public void DeletePath(GardaliaFileData fileData)
		{
			if (fileData != null)
			{
				lock (this)
				{
					TreeNode node = null;
					if (_treemap.TryGetValue(fileData.Id, out node))
					{
						node.Parent.RemoveChild(node.Name, CacheProvider.IGNORE_CASE);
						_treemap.Remove(fileData.Id);
					}
					else
					{
						// When the id is not in the tree, the node is looked up by walking its
						// path instead.
						DeletePath(fileData.Path, fileData.Backup);
					}
				}
			}
		}

		public void AddItem(GardaliaFileData fileData)
		{
			if (fileData != null)
			{
				lock (this)
				{
					// This replaces any entry with the same id, but AddPath skips ids already in
					// the tree, so an existing node keeps its old name and parent.
					_cache[fileData.Id] = new CacheEntry(fileData);
					AddPath(fileData);
				}
			}
		}

		public bool UpdateItem(GardaliaFileData fileData)
		{
			bool result = false;
			if (fileData != null)
			{
				lock (this)
				{
					CacheProvider.CacheEntry item = null;
					if (_cache.TryGetValue(fileData.Id, out item))
					{
						item.LastAccessed = DateTime.Now;
						// The cached object is updated in place, so the tree is untouched; renames
						// and moves also need UpdateFilePath.
						item.FileData.UpdateWith(fileData);
						result = true;
					}
				}
			}
			return result;
		}

		public void UpdateOrAddItem(GardaliaFileData fileData)
		{
			if (fileData != null)
			{
				lock (this)
				{
					// The outer lock stops another thread adding the same id between the failed
					// update and the add.
					if (!UpdateItem(fileData))
					{
						AddItem(fileData);
					}
				}
			}
		}

		public void UpdateFilePath(GardaliaFileData fileData)
		{
			if (fileData != null)
			{
				lock (this)
				{
					TreeNode node = null;
					if (_treemap.TryGetValue(fileData.Id, out node))
					{
						var currentparent = node.Parent;
						var oldparent = currentparent;
						if (currentparent.Identifier != fileData.ParentId)
						{
							currentparent = _treemap[fileData.ParentId];
						}
						// The node must be removed under its old name before Name changes, because
						// RemoveChild finds it by name. AddChild then puts it at its sorted
						// position under the new name.
						oldparent.RemoveChild(node.Name, CacheProvider.IGNORE_CASE);
						if (currentparent != oldparent)
						{
							node.Parent = currentparent;
						}
						node.Name = fileData.FileName;
						currentparent.AddChild(node);
					}
				}
			}

		}

		public void UpdateId(string oldid, string newid)
		{
			if (!oldid.IsNullOrEmpty())
			{
				lock (this)
				{
					CacheProvider.CacheEntry item = null;
					if (_cache.TryGetValue(oldid, out item))
					{
						item.LastAccessed = DateTime.Now;
						_cache.Remove(oldid);
						// The entry's FileData.Id is not changed here, and neither is the ParentId
						// of any children.
						_cache[newid] = item;
					}
					TreeNode node = null;
					if (_treemap.TryGetValue(oldid, out node))
					{
						node.Identifier = newid;
						_treemap.Remove(oldid);
						_treemap[newid] = node;
					}
				}
			}

		}

		public void AddPath(GardaliaFileData fileData)
		{
			if (fileData != null)
			{
				// Deleted items get no tree node, even though AddItem still caches them.
				if (!fileData.Deleted)
				{
					var pid = fileData.ParentId;
					lock (this)
					{
						if (!_treemap.ContainsKey(fileData.Id))
						{
							TreeNode node = null;
							// If the parent is not in the tree yet, the node is not linked, so
							// parents must be added before their children.
							if (_treemap.TryGetValue(fileData.ParentId, out node))
							{
								if (node != null)
								{
									var childnode = new TreeNode(node, fileData.FileName, fileData.Id, fileData.IsFolder);
									node.AddChild(childnode);
									_treemap[fileData.Id] = childnode;
								}
							}
						}
					}
				}
			}
		}

		#region private methods

		private TreeNode GetBackupRoot()
		{
			var Backupnode = _treemap[BACKUP_ROOT_ID];
			// The backup root's first child is the client's folder, added in the constructor.
			return Backupnode.Children[0];
		}

		private TreeNode GetBriefcaseRoot()
		{
			// _briefcaseroot tracks ReplaceBriefcaseRootId, which rekeys the tree through
			// UpdateId.
			return _treemap[_briefcaseroot];
		}
		#endregion
	}
}
