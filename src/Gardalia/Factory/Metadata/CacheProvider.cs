using System;
using System.Collections.Generic;
using Gardalia.Factory.Metadata;
using Gardalia.Objects;
using Gardalia.Common;

namespace Gardalia.Factory.Metadata
{
#if !DEBUG
	[System.Diagnostics.DebuggerNonUserCode()]
#endif
	partial class CacheProvider
	{
		#region private class CacheEntry

		internal class CacheEntry
		{
			public GardaliaFileData FileData;
			public DateTime LastAccessed;

			public CacheEntry(GardaliaFileData fileData)
			{
				FileData = fileData;
				LastAccessed = DateTime.Now;
			}
		}
		#endregion

		#region private fields

		private const bool IGNORE_CASE = true;

		private const string BACKUP_ROOT_ID = "11111111111111111111111111111111";
		private const string USERS_ROOT_ID = "22222222222222222222222222222222";
		private const string TEAMFOLDERS_ID = "33333333333333333333333333333333";
		private const string USERS_FOLDER_NAME = ":Users";

		private Dictionary<string, CacheEntry> _cache;
		private Dictionary<string, TreeNode> _treemap;
		private string _briefcaseroot;
		#endregion

		#region public properties

		public string[] Keys
		{
			get
			{
				lock (this)
				{
					string[] result = new string[_cache.Keys.Count];
					_cache.Keys.CopyTo(result, 0);
					return result;
				}
			}
		}
		#endregion

		#region ctors

		public CacheProvider(string ClientIdent, string briefcaseroot, bool includeTeamFolders, string teamFoldersName)
		{
			_briefcaseroot = briefcaseroot;
			var rootnode = new TreeNode(null, string.Empty, BACKUP_ROOT_ID, true);	
			var briefcasenode = new TreeNode(null, string.Empty, briefcaseroot, true);

			var root = new GardaliaFileData(FileSystemConstants.ROOTCHAR, briefcaseroot)
			{
				ParentId = string.Empty,
				Type = FileType.Folder,
				FullDataPath = FileSystemConstants.ROOTCHAR,
				FullMapPath = string.Empty,
				FullMetaPath = string.Empty
			};
			_cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
			_cache[briefcaseroot] = new CacheEntry(root);
			_treemap = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase) { { briefcaseroot, briefcasenode }, { BACKUP_ROOT_ID, rootnode } };

			if (includeTeamFolders)
			{
				var usersRoot = new GardaliaFileData(FileSystemConstants.ROOTCHAR + USERS_FOLDER_NAME, USERS_ROOT_ID)
				{
					ParentId = string.Empty,
					Type = FileType.Folder,
					FullDataPath = FileSystemConstants.ROOTCHAR,
					FullMapPath = string.Empty,
					FullMetaPath = string.Empty,
					FileName = USERS_FOLDER_NAME
				};

				_cache[usersRoot.Id] = new CacheEntry(usersRoot);
				var node = new TreeNode(null, USERS_FOLDER_NAME, USERS_ROOT_ID, true);
				_treemap[usersRoot.Id] = node;

				var teamFolers = new GardaliaFileData(FileSystemConstants.ROOTCHAR + teamFoldersName, TEAMFOLDERS_ID)
				{
					ParentId = briefcaseroot,
					Type = FileType.Folder,
					FullDataPath = FileSystemConstants.ROOTCHAR,
					FullMapPath = string.Empty,
					FullMetaPath = string.Empty,
					Backup = false,
					FileName = teamFoldersName
				};

				_cache[TEAMFOLDERS_ID] = new CacheEntry(teamFolers);
				var tnode = new TreeNode(briefcasenode, teamFoldersName, TEAMFOLDERS_ID, true);
				briefcasenode.AddChild(tnode);
				_treemap[TEAMFOLDERS_ID] = tnode;
			}

			var backup = new GardaliaFileData(FileSystemConstants.ROOTCHAR, BACKUP_ROOT_ID)
			{
				ParentId = string.Empty,
				Type = FileType.Folder,
				FullDataPath = FileSystemConstants.ROOTCHAR,
				FullMapPath = string.Empty,
				FullMetaPath = string.Empty,
				Backup = true
			};

			_cache[BACKUP_ROOT_ID] = new CacheEntry(backup);

			var backup2 = new GardaliaFileData(FileSystemConstants.ROOTCHAR, ClientIdent)
			{
				ParentId = BACKUP_ROOT_ID,
				Type = FileType.Folder,
				FullDataPath = FileSystemConstants.ROOTCHAR,
				FullMapPath = string.Empty,
				FullMetaPath = string.Empty,
				Backup = true,
				FileName = ClientIdent
			};

			_cache[ClientIdent] = new CacheEntry(backup2);
			var bnode = new TreeNode(rootnode, ClientIdent, ClientIdent, true);
			rootnode.AddChild(bnode);
			_treemap[backup2.Id] = bnode;
		}
		#endregion

		/// <summary>
		/// Replaces a briefcase root folder id
		/// </summary>
		/// <param name="oldroot"></param>
		/// <param name="newroot"></param>
		public void ReplaceBriefcaseRootId(string oldroot, string newroot)
		{
			lock (this)
			{
				_briefcaseroot = newroot;
				CacheProvider.CacheEntry item = null;
				if (_cache.TryGetValue(oldroot, out item))
				{
					item.FileData.Id = newroot;
				}
				UpdateId(oldroot, newroot);
			}
		}
	}
}
