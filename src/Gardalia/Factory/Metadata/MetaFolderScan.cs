/*
 * Mirrors a directory tree into a metadata store, which is kept as a parallel folder of ".ldmeta"
 * entries. SyncScanImpl lists the metadata folder for a path, then hands that list to ScanImpl.
 * ScanImpl walks the real directory, updates changed records, creates records for new entries, and
 * removes each name it sees from the list. Names left over in SyncScanImpl's dictionaries are then
 * deleted from the backup. Both methods yield to the scan context as they go and stop early when
 * the path lock reports an interruption or when Yield returns true.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Gardalia.Objects;

namespace Gardalia.Factory.Metadata
{
  public class MetaFolderScan : Interfaces.FolderScanBase
  {
    #region Properties
    /// <summary>
    /// Casts the session's handler on every access, so a session whose handler is not a
    /// FileMetaHandler throws InvalidCastException.
    /// </summary>
    private FileMetaHandler TheMetaData
    {
      get{return (FileMetaHandler)_userSession.MetadataHandler;}
    }
    #endregion

    /// <summary>
    /// Uses CascadeExcluded as the default exclusion policy.
    /// </summary>
    public MetaFolderScan(ScanContext context, Interfaces.IUserSession userSession, bool recurseSubFolders) :
      this(context, userSession, ExclusionPolicy.CascadeExcluded, recurseSubFolders)
    {}

    public MetaFolderScan(ScanContext context, Interfaces.IUserSession userSession, ExclusionPolicy exclusionPolicy, bool recurseSubFolders) : base(context, userSession, recurseSubFolders)
    {
      _exclusionPolicy = exclusionPolicy;
    }


    public override int SyncScanImpl(string path, GardaliaFileData parent, bool recurseSubFolders)
    {
      // Paths containing either marker folder are skipped entirely and report zero changes.
      if(path.Contains("/.LD/")||path.Contains("/~LD/"))
        return 0;

      Dictionary<string, string> allMetaNamesInCurrentFolder = new Dictionary<string,string>();
      Dictionary<string, string> allFolderNamesInCurrentFolder = new Dictionary<string,string>();
      // The parent's meta path with its meta extension stripped is the folder listing what the
      // backup currently holds for this path.
      string metaDataPath = TheMetaData.RemoveMetaExtension(parent.FullMetaPath);
      int itemCount = 0;
      foreach(DirectoryEntry enuKid in _userSession.FilesystemTools.GetDirectoryIterator(metaDataPath, "*.*"))
      {
        if(_context.PathLock.IsInterrupted)
        {
          return 0;
        }
        // Every 200th entry the scan yields, and if Yield returns true it gives up with 0 before
        // deleting anything.
        if((++itemCount % 200) == 0)
        {
          if(_context.Yield())
          {
            return 0;
          }
        }

        if(enuKid.IsDirectory)
        {
          // Dictionary.Add throws if a name repeats, and keys use the default case-sensitive
          // comparer.
          allFolderNamesInCurrentFolder.Add(enuKid.Name, null);
        }
        else if(enuKid.Name.EndsWith(".ldmeta"))
        {
          allMetaNamesInCurrentFolder.Add(TheMetaData.RemoveMetaExtension(enuKid.Name), null);
        }
      }
      ///////////////////////////
      //Do the actual scan
      foreach(string key in allMetaNamesInCurrentFolder.Keys)
      {
        // A name that has both a meta file and a folder is tracked only in the meta list, so it is
        // not deleted twice.
        allFolderNamesInCurrentFolder.Remove(key);    //To avoid double scanning
      }
      // ScanImpl prunes only allMetaNamesInCurrentFolder, so afterward it holds names with no
      // entry on disk, while allFolderNamesInCurrentFolder keeps its contents.
      int iScanCount = ScanImpl(path, parent, allMetaNamesInCurrentFolder, false, recurseSubFolders);

      // After an interruption the lists may be incomplete, so nothing is deleted.
      if(!_context.PathLock.IsInterrupted)
      {
        //Delete things that no longer exist beneath the meta path
        foreach(string key in allMetaNamesInCurrentFolder.Keys)
        {
          if(_context.PathLock.IsInterrupted)
          {
            return iScanCount;
          }
          // Builds the path from the source folder and the stale name, and the handler resolves it
          // to the backup entry.
          TheMetaData.DeleteBackupFileOrFolder(Path.Combine(path, key), _context);
          _context.Yield();
        }
        foreach(string key in allFolderNamesInCurrentFolder.Keys)
        {
          if(_context.PathLock.IsInterrupted)
          {
            return iScanCount;
          }
          TheMetaData.DeleteBackupFileOrFolder(Path.Combine(path, key), _context);
          _context.Yield();
        }
      }
      return iScanCount;
    }

    protected override int ScanImpl(string path, GardaliaFileData parent, Dictionary<string, string> metaEntities, bool createAlways, bool recurseSubFolders)
    {
      _userSession.ScanCurrentFolderPath = path;
      int iReturn = 0;	  
	  //Create the list first so we can close the queryed dirs before doing any inserts/writes
	  //This is important for concurency and working with value based objects like 'struct's
      List<DirectoryEntry>  lsFileEntries = new List<DirectoryEntry>();
      DirectoryEntry enuFileEntry;
	  
	  int itemCount = 0;
      foreach(DirectoryEntry theItem in _userSession.FilesystemTools.GetDirectoryIterator(path, "*.*"))
      {
        lsFileEntries.Add(theItem);
        if((++itemCount % 200) == 0)
        {
          // Clearing the caller's list when yielding out keeps SyncScanImpl from deleting entries
          // this pass never checked.
          if(_context.Yield())
          {
            if(metaEntities!=null)
              metaEntities.Clear();
            return 0;
          }
        }
      }

      //We can now safely close and release the enumerator to whatever the Dir Query Object is
      foreach(DirectoryEntry enuKid in lsFileEntries)
      {
        if(_context.PathLock.IsInterrupted)
          return iReturn;
        enuFileEntry = enuKid;
        if (_context.FileProgress != null)
          _context.FileProgress.SetFilename(enuFileEntry.FullName);

        if(metaEntities!=null)
        {
          // Marks this name as still present on disk so the caller keeps its backup entry.
          metaEntities.Remove(enuFileEntry.Name);
        }
        GardaliaFileData item=null;
        if(!createAlways)
        {
          try
          {
            // Any lookup failure is swallowed and treated as a missing record, so the entry is
            // handled as new.
            item = TheMetaData.GetMetadataByParentIdAndName(parent.Id, enuFileEntry.Name);
          }
          catch{}
        }
        if (item != null)
        {
          //Already exists
          if (!enuFileEntry.IsDirectory)
          {
            // The exclusion check can only set DontTransfer, never clear it.
            item.DontTransfer = item.DontTransfer || TheMetaData.InternalBackupExclusionCheck(item);
            // The disk time is compared in the form that matches the stored Kind. For example, a
            // stored 10:00 UTC compared with a local 12:00 at UTC+2 converts to 10:00, so no
            // change is recorded.
            if (item.Size != enuFileEntry.Length || (item.ModifiedDate.Kind == DateTimeKind.Local      && item.ModifiedDate != enuFileEntry.LastWriteTime) ||
                                                   (item.ModifiedDate.Kind == DateTimeKind.Utc        && item.ModifiedDate != enuFileEntry.LastWriteTime.ToUniversalTime()) ||
                                                   (item.ModifiedDate.Kind == DateTimeKind.Unspecified && item.ModifiedDate != enuFileEntry.LastWriteTime))
            {
              item.Size = enuFileEntry.Length;
              // The raw LastWriteTime replaces the stored date, so its Kind follows what the
              // directory entry returns.
              item.ModifiedDate = enuFileEntry.LastWriteTime;
              TheMetaData.SaveFileData(item);
              TheMetaData.LogChange(item, ChangeType.Modified);
              TheMetaData.LogChange(item, ChangeType.TransferSend);
              iReturn++;
            }
          }
          else
          {
            if(recurseSubFolders)
            {
              if(metaEntities!=null)
              {
                // In sync mode, subfolders are also synced so that their stale entries get
                // deleted; otherwise a plain recursive scan is done.
                iReturn += SyncScan(enuFileEntry.FullName, item);
              }
              else
              {
                iReturn += Scan(enuFileEntry.FullName, item, true/*RecurseSubFolders*/);
              }
            }
          }
          // Under CascadeTrue the parent's value, true or false, overwrites the child's. Under any
          // other policy except DontCascade, only a parent's true value is pushed down.
          if(_exclusionPolicy!=ExclusionPolicy.DontCascade)
          {
            if(parent.DontTransfer != item.DontTransfer)
            {
              if(_exclusionPolicy==ExclusionPolicy.CascadeTrue||parent.DontTransfer)
              {
                _userSession.LogEvent(_userSession, "DBG: setting DontTransfer on " + item.FullDataPath + " to " + parent.DontTransfer);
                item.DontTransfer = parent.DontTransfer;
                TheMetaData.SaveFileData(item);
              }
            }
          }
        }
        else if(!enuFileEntry.IsSystemFile)
        {
          //New item
          GardaliaFileData ldFileData = GardaliaFileData.CreateNewFileDataForPath(enuFileEntry.FullName);
          ldFileData.Backup       = true;
          ldFileData.ParentId     = parent.Id;
          ldFileData.ModifiedDate = enuFileEntry.LastWriteTime;
          if(!enuFileEntry.IsDirectory)
          {
            ldFileData.Type = FileType.File;
            ldFileData.Size = enuFileEntry.Length;
          }
          else
          {
            ldFileData.Type = FileType.Folder;
          }

          try
          {
            // The count is incremented before creation, so an item rejected for path length is
            // still counted.
            iReturn++;
			
			if(ldFileData.Type == FileType.Folder)
			{
				string folderCheck = Path.Combine(TheMetaData.RemoveMetaExtension(parent.FullMetaPath), ldFileData.FileName);

				// A metadata folder path over 248 characters is rejected; the catch below logs it
				// and skips the item.
				if(folderCheck.Length > 248)
					throw new PathTooLongException(string.Format("Folder path is longer than 248 characters. {0}", folderCheck));
			}

            item = TheMetaData.CreateNewFileMetadata(ldFileData);
            // A new item is excluded if its parent is excluded or if the handler's check excludes
            // it.
            item.DontTransfer = parent.DontTransfer || TheMetaData.InternalBackupExclusionCheck(item);
            TheMetaData.LogChange(item, ChangeType.New);
            if(ldFileData.Type == FileType.File)
            {
              TheMetaData.LogChange(item, ChangeType.TransferSend);
            }
            else
            {
              //!!!!Must create the container equiv of the underlying file system directory!!!
              string meatCreatePath = TheMetaData.RemoveMetaExtension(ldFileData.FullMetaPath);
              // The metadata folder must exist before recursing, so that the children's meta
              // entries have a place to go.
              if(!Directory.Exists(meatCreatePath))
                Directory.CreateDirectory(meatCreatePath);
              // Passing null means the new subtree is scanned without any stale-entry pruning.
              iReturn += Scan(enuFileEntry.FullName, item, null, false, recurseSubFolders);
            }
          }
          catch(System.IO.PathTooLongException theException)
          {
            Log("Unable to create metadata for {0} as the path is too long", enuFileEntry.FullName, theException.GetType().Name);
            DebugLog("{0}\n{1}", theException.Message, theException.StackTrace);
          }
        }
        // The scan yields after each entry; true means stop, and the list is cleared so the caller
        // deletes nothing.
        if(_context.Yield())
        {
          if(metaEntities!=null)
            metaEntities.Clear();
          return iReturn;
        }
      }
      return iReturn;
    }
  }
}
