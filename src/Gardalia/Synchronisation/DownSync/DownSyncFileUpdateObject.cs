/*
 * Handles one server-to-client metadata sync step for a single item. It asks the server for the
 * item's details, compares them with the locally stored metadata, and then does one of several
 * things: updates the local item, sends a merged update back, hands off to a create, delete or
 * folder-create sync object, records a conflict, or requeues itself. TransmissionComplete receives
 * every reply and dispatches on its code. FileDetails does the comparison and stores the loaded
 * server and client records in fields that FileDetailsUpdated and ParentNotFound later read. Every
 * false return in this file follows assigning a new _message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Synchronisation.DataTransfer;
using File = Gardalia.Objects.File;

namespace Gardalia.Synchronisation.DownSync
{
	/// <summary>
	/// Downloads file details from the server
	/// </summary>
	public class DownSyncFileUpdateObject : SyncObject
	{
		private const string LOGNAME = "DownSyncFileUpdateObject";

		/// <summary>
		/// Cached outgoing request. The Message getter rebuilds it as a details request whenever it
		/// is null, so clearing it makes the next send fetch fresh details.
		/// </summary>
		private Message _message;
		/// <summary>
		/// Plain id string taken from the FileId at construction; requests rebuild a FileId from it
		/// together with the current IsBackup.
		/// </summary>
		private string _fileid;

		/// <summary>
		/// Local metadata and server record for this id, both filled by FileDetails;
		/// FileDetailsUpdated and the delete choice for CannotUndeleteFile read them afterwards.
		/// </summary>
		private GardaliaFileData _clientfile;
		private File _serverfile;

		/// <summary>
		/// Stays null until FileDetails finds a root permission other than None, which keeps
		/// DisplayName null for items the user may not see.
		/// </summary>
		internal string _displayname;

		/// <summary>
		/// Parent id of the last composite sent to the server; ParentNotFound uses it to queue a
		/// folder create when the server's reply carries no parent data.
		/// </summary>
		private string _parentid = null;

		/// <summary>
		/// One-shot flag: the first time a location clash cannot be resolved, the object requeues
		/// so other items can sync; on the next attempt it records a conflict instead.
		/// </summary>
		private bool _requeued = false;
		/// <summary>
		/// When set, the client's view of the item is sent to the server with only the server's row
		/// version taken over, and no server-side merge is done.
		/// </summary>
		private bool _forceupdate = false;

		/// <summary>
		/// Starts as ReadWrite and is replaced by the root's permission once server details arrive.
		/// </summary>
		private TeamFolderPermissions _rootPermission = TeamFolderPermissions.ReadWrite;

		/// <summary>
		/// Base constructor that every other overload chains to; it is the only place _fileid is
		/// set.
		/// </summary>
		public DownSyncFileUpdateObject( IUserSession session, FileId fileid ) : base( session, fileid.Id )
		{
			_fileid = fileid.Id;
		}

		/// <summary>
		/// Leaves CheckParent false.
		/// </summary>
		public DownSyncFileUpdateObject( IUserSession session, FileId fileid, bool ForceUpdate ) : this( session, fileid, ForceUpdate, false )
		{

		}

		/// <summary>
		/// Chains to the two-argument constructor first, so _fileid is set before the flags.
		/// </summary>
		public DownSyncFileUpdateObject( IUserSession session, FileId fileid, bool ForceUpdate, bool checkParent ) : this( session, fileid )
		{
			_forceupdate = ForceUpdate;
			CheckParent = checkParent;
		}

		/// <summary>
		/// Gets and sets the CheckParent flag
		/// </summary>
		public bool CheckParent { get; set; }

		/// <summary>
		/// Returns null until details were retrieved for a visible item, otherwise the localised
		/// "Updating file" text with the server name.
		/// </summary>
		public override string DisplayName
		{
			get
			{
				if ( _displayname == null )
					return null;

				return string.Format( GetResourceString( "Sync_UpdatingFile", "Updating file '{0}'"), _displayname );
			}
		}

		/// <summary>
		/// Lazily builds the GetFileDetails request from _fileid and the current IsBackup, and
		/// reuses it until something clears or replaces _message.
		/// </summary>
		public override Message Message
		{
			get
			{
				if ( _message == null )
					_message = new Message( MessageCode.GetFileDetails, new FileId( _fileid, IsBackup ) );

				return _message;
			}
		}

		public override SyncDirection Direction { get { return SyncDirection.Down; } }

		public override string LogName { get { return LOGNAME; } }
		
		/// <summary>
		/// The base handler runs before the dispatch. Codes handled by the switch return straight
		/// from their handler. Any other code clears the cached request, is logged and requeues, so
		/// the next attempt starts again with a details request.
		/// </summary>
		public override bool TransmissionComplete( Message msg )
		{
			base.TransmissionComplete( msg );

			switch ( msg.Code )
			{
				case MessageCode.FileDetails:
					return FileDetails( msg );
				case MessageCode.FileDetailsUpdated:
					return FileDetailsUpdated( msg );
				case MessageCode.FileChanged:
					return FileChanged();
				case MessageCode.ParentNotFound:
					return ParentNotFound( msg );
				// The server refused an undelete, so the item is removed locally instead. If no
				// server record was loaded yet, the file delete object is used by default;
				// otherwise the server's type picks file or folder delete.
				case MessageCode.CannotUndeleteFile:
					{
						if ( _serverfile == null || _serverfile.Type == FileType.File )
							Transmit( new SyncItem( new DownSyncFileDeleteObject( _usersession, new FileId( _fileid, IsBackup ) ) ) );
						else
							Transmit( new SyncItem( new DownSyncFolderDeleteObject( _usersession, new FileId( _fileid, IsBackup ) ) ) );

						ReQueue();

						return true;
					}
				case MessageCode.FileNotFound:
					return FileNotFound();
			}

			_message = null;

			LogEvent( msg );

			ReQueue();

			return true;
		}

		/// <summary>
		/// Clearing the request before the base failure handling makes any retry send a fresh
		/// details request.
		/// </summary>
		public override void TransmissionFail( FailureReason reason, string message )
		{
			_message = null;

			base.TransmissionFail( reason, message );
		}

		/// <summary>
		/// The server has no record of this id. A local item that is missing or already deleted
		/// needs nothing. Otherwise a Create change is logged the first time. If a Create is
		/// already pending, a live create object matching the local type is sent directly.
		/// </summary>
		private bool FileNotFound()
		{
			LogEvent( "File not found on server with ID {0}, queuing create", _fileid );

			GardaliaFileData clientData = _usersession.MetadataHandler.LoadFileData( _fileid );

			if ( clientData == null || clientData.Deleted )
				return true;

			if ( !clientData.ChangeLogContains( ChangeType.Create ) )
				_usersession.MetadataHandler.LogChange( clientData, ChangeType.Create );
			else
			{
				Transmit(clientData.Type == FileType.File ? new SyncItem(new LiveSync.FileCreateObject(_usersession, _fileid)) : new SyncItem(new LiveSync.FolderCreateObject(_usersession, _fileid)));
			}

			return true;
		}

		/// <summary>
		/// Compares the server record with local metadata and picks an action. First come server
		/// create and delete, then the local-deleted branch (undelete, delete push, or name clash
		/// handling). Then come location differences between the client and server versions, and
		/// finally a plain details update. Returning true ends processing for this reply. Returning
		/// false comes after _message was set to an update request.
		/// </summary>
		private bool FileDetails( Message msg )
		{
			// Only the first data entry is used as the server record for this id.
			_serverfile = new File( msg.Data[0] );
			_clientfile = _usersession.MetadataHandler.LoadFileData( _fileid );

			LogEvent( "FileDetails() _serverfile.Id = {0}, _clientfile.Id = {1}", _serverfile.Id, _clientfile != null ? _clientfile.Id : "null" );

			// Check we allow the item to be visible...
			_rootPermission = _usersession.MetadataHandler.GetPermissionForRootId(_serverfile.RootId);
			// The display name is set and the base is told details arrived only when the item's
			// root is visible to the user.
			if ( _rootPermission != TeamFolderPermissions.None )
			{
				_displayname = _serverfile.Name;
				DetailsRetrieved();
			}

			// If this is the *root* id, the user has switched the team folder "off"
			if ( _serverfile.Id == _usersession.MetadataHandler.RootId )
				return true;

			// DateTime.MinValue on DeletedDate marks a live server item. A live server item with
			// no local metadata becomes a create; the new object takes over this reply through
			// Morph where possible and is otherwise queued separately.
			if ( _clientfile == null && _serverfile.DeletedDate == DateTime.MinValue )
			{
				LogEvent( "File does not exist on the client, sending create" );
				SyncObject create;

				if ( _serverfile.Type == FileType.File )
					create = new DownSyncFileCreateObject( _usersession, new FileId( _serverfile.Id, _serverfile.Backup ) );
				else
					create = new DownSyncFolderCreateObject( _usersession, new FileId( _serverfile.Id, _serverfile.Backup ) );

				if ( !Morph( create, msg ) )
					Transmit( new SyncItem( create ), true );

				return true;
			}

			// Any server deletion date sends the matching file or folder delete, again morphing
			// first.
			if ( _serverfile.DeletedDate != DateTime.MinValue )
			{
				LogEvent( "The file has been deleted, sending delete" );
				SyncObject delete;

				if ( _serverfile.Type == FileType.File )
					delete = new DownSyncFileDeleteObject( _usersession, new FileId( _serverfile.Id, _serverfile.Backup ) );
				else
					delete = new DownSyncFolderDeleteObject( _usersession, new FileId( _serverfile.Id, _serverfile.Backup ) );

				if ( !Morph( delete, msg ) )
					Transmit( new SyncItem( delete ), true );

				return true;
			}

			// #6580 Ignore sync when the folder is retained (if yanked from a team folder, it's gone)
			if ( _clientfile != null && !_clientfile.Deleted && !IsValidTeamFolder() )
			{
				if ( _usersession.MetadataHandler.IsPathRetainedTeamFolder( _clientfile.Path ) )
					LogEvent( @"Skipping sync from retained folder" );
				else
				{
					LogEvent( @"Deleting item being moved to invalid team folder" );
					_usersession.MetadataHandler.DeleteFileMetaData( _clientfile.Id, true, true );
				}
				return true;
			}

			File composite;

			// From here on _clientfile is non-null.
			if ( _clientfile.Deleted )
			{
				if ( !IsValidTeamFolder() )
				{
					LogEvent( @"Skipping update for a deleted client file" );
					return true;
				}

				LogEvent( "The client file has been deleted" );

				// Row versions match or client row version length is < 1
				if ( GardaliaFileData.RowVersionsMatch( _clientfile.RowVersion, _serverfile.RowVersion ) || _clientfile.RowVersion.Length < 1 )
				{
					// After more than five sends, for example a SendCount of 6, a live delete is
					// pushed in addition to the requeue below.
					if ( SendCount > 5 )
					{
						LogEvent( "Requeuing for the " + SendCount + "th time, queuing Live delete" );

						// PRE-SYNC FIX - If the row version length is < 1, we need to update the client row version
						if ( _clientfile.RowVersion.Length < 1 )
						{
							// Gives the local record the server's row version before the delete
							// goes up; the new array is sized for an 8-byte row version.
							_clientfile.RowVersion = new byte[8];
							_serverfile.RowVersion.CopyTo( _clientfile.RowVersion, 0 );
							_usersession.MetadataHandler.SaveFileData( _clientfile );
						}

						SyncObject itemDelete;

						if ( _clientfile.Type == FileType.File )
							itemDelete = new SyncItem( new LiveSync.FileDeleteObject(_usersession, _clientfile.Id) );
						else
							itemDelete = new SyncItem( new LiveSync.FolderDeleteObject(_usersession, _clientfile.Id) );

						itemDelete.IsBackup = _clientfile.Backup;
						Transmit( itemDelete, true );
					}

					// May not have been queued for a while, could have been pre-sync etc. We shouldn't
					// really need to worry about repercussions of this call as we only need to purge the file system of files once
					// there are no sync objects waiting.
					IsBackup = _clientfile.Backup;
					ReQueue();
					return true;
				}

				// Check for other files with the same ParentId ad Name, if there are none, undelete the client file
				GardaliaFileData existingFile = _usersession.MetadataHandler.GetMetadataByParentIdAndName( _serverfile.ParentId, _serverfile.Name );

				// Nothing occupies the slot, or the occupant is this same id, so the item can be
				// recreated from the server record.
				if ( existingFile == null || existingFile.Id == _serverfile.Id )
				{
					LogEvent( "existingFile == null" );

					// Check that the server parent id actually exists
					GardaliaFileData parentItem = _usersession.MetadataHandler.LoadFileData(_serverfile.ParentId);

					// The parent must exist locally before the item can be created. This object is
					// requeued (with priority the first time) and a folder create for the server
					// parent is queued.
					if ( parentItem == null || parentItem.Deleted )
					{
						LogEvent( "parentItem == null" );

						if ( !PriorityQueued )
							ReQueuePriority();
						else
							ReQueue();

						Transmit( new SyncItem( new DownSyncFolderCreateObject(_usersession, new FileId(_serverfile.ParentId, _serverfile.Backup), true ) ), true );
						return true;
					}

					// Unused file handles are released before new filesystem objects are created.
					_usersession.FileSystem.ReleaseUnusedFiles();

					LogEvent( "Creating new filesystem object {0} ({1}) at {2}", _serverfile.Name, _serverfile.Id, _serverfile.ParentId );
					_usersession.MetadataHandler.CreateNewFilesystemObject( _serverfile, _serverfile.Type == FileType.File );

					//if this is created during a resync, we should regard it for download
					if ( _serverfile.Type == FileType.File && !_usersession.IsPresyncing )
					{
						GardaliaFileData filedata = _usersession.MetadataHandler.LoadFileData(_serverfile.Id);

						if (!filedata.Deleted && _usersession.MetadataHandler.ShouldTransfer(filedata))
						{
							QueueDownload(new FileDownloadObject(_usersession, filedata));
						}
					}

					return true;
				}

				// The occupant was created locally and not yet synced. If it has the same type and
				// is not a duplicate, it is merged with the server record and sent as an update
				// that takes over the server id.
				if ( existingFile.ChangeLogContains( ChangeType.Create ) )
				{
					LogEvent( "ChangeLog contains Create" );

					// The item has not been synced up to the server
					if ( existingFile.Type == _serverfile.Type && !existingFile.Duplicate )
					{
						LogEvent( "Files are of the same type" );

						// The occupant becomes the client record, so later replies such as
						// FileDetailsUpdated act on it.
						_clientfile = existingFile;

						composite = CreateCompositeFile( BuildFileItem( existingFile ), _serverfile, existingFile.ChangeLog );

						// A null composite is treated as a conflict and processing stops.
						if ( composite == null )
						{
							LogEvent( "We have a conflict" );
							return true;
						}

						LogEvent( "Sending update message" );
						_parentid = composite.ParentId;

						_message = new Message( MessageCode.UpdateFileDetailsTakeID, composite );
						// Returning false with the new request set sends UpdateFileDetailsTakeID
						// instead of finishing.
						return false;
					}

					// A type mismatch or duplicate flag becomes a conflict. The server path is
					// looked up so the conflict can show where the server item lives, with an
					// empty path if the lookup fails.
					ConflictType conflict = existingFile.Duplicate ? ConflictType.DuplicateFile : ConflictType.TypeConflict;
					LogEvent( !existingFile.Duplicate ? "We have a 'Type' conflict" : "Exsisting file is a duplicate" );

					Message reply = GetAdditionalData( new Message( MessageCode.GetPathFromId, new FileId(_serverfile.Id, _serverfile.Backup) ) );

					if ( reply != null && reply.Code == MessageCode.FilePath )
					{
						FilePath serverPath = new FilePath( reply.Data[0] );
						AddConflict( new ConflictFile( existingFile ), new ConflictFile( _serverfile, serverPath.Path ), conflict, existingFile.ChangeLog );
					}
					else
					{
						AddConflict( new ConflictFile( existingFile ), new ConflictFile( _serverfile, string.Empty ), conflict, existingFile.ChangeLog );
					}

					return true;
				}

				if ( existingFile.Id == _serverfile.Id )
				{
					LogEvent( "File marked as deleted but still has metadata, checking for physical item" );

					if ( System.IO.File.Exists(existingFile.FullDataPath) || Directory.Exists( existingFile.FullDataPath ) )
					{
						existingFile.Deleted = false;
						_usersession.MetadataHandler.SaveFileDataReal( existingFile );
						return true;
					}

					LogEvent( "Physical file does not exist, Integrity check is required" );
					return true;
				}

				// The occupant is a different, already-synced item; the server is asked for that
				// item's details.
				Message getServerChanges = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(existingFile.Id, existingFile.Backup)));

				if (getServerChanges != null && getServerChanges.Code == MessageCode.FileDetails)
				{
					//there should only ever be one
					File serverItem = null;
					// The first non-deleted entry is kept; if every entry is deleted, serverItem
					// ends up null.
					foreach (byte[] fdata in getServerChanges.Data)
					{
						serverItem = new File(fdata);

						if (serverItem.DeletedDate == DateTime.MinValue)
							break;

						serverItem = null;
					}

					// The occupant has no live server record, so the undelete would collide with
					// it; this is recorded as a location clash.
					if (serverItem == null) // We don't need to attempt an undelete, conflict it
					{
						LogEvent("Item is marked as deleted on the server but undelete will fail as an item exists, conflict");
						AddConflict(new ConflictFile(existingFile), new ConflictFile(_serverfile, string.Empty), ConflictType.LocationClash, existingFile.ChangeLog);
						return true;
					}

					LogEvent("Physical file exists locally and on the server, checking for changes");

					File newComposite = serverItem;

					// The occupant's local structural changes are merged with its server record
					// when there are any; otherwise the server record is used as it stands.
					if (existingFile.HasStructureChanged)
					{
						LogEvent("Existing file has changed, create a composite");
						newComposite = CreateCompositeFile(BuildFileItem(existingFile), serverItem, existingFile.ChangeLog);
					}

					if (newComposite == null)
					{
						LogEvent("Existing composite is null, we have a composite");
						return true;
					}

					// If the occupant stays where this deleted item would be restored, the
					// undelete cannot succeed, so a location clash is recorded with the server
					// path when available.
					if (StringsMatch(newComposite.ParentId, _serverfile.ParentId) && StringsMatch(newComposite.Name, _serverfile.Name))
					{
						LogEvent("Existing composite matches server item, undelete will fail, forcing conflict");

						Message reply = GetAdditionalData(
							new Message(MessageCode.GetPathFromId, new FileId(_serverfile.Id, _serverfile.Backup)));

						if (reply != null && reply.Code == MessageCode.FilePath)
						{
							FilePath clientPath = new FilePath( reply.Data[ 0 ] );
							AddConflict(new ConflictFile(newComposite, clientPath.Path), new ConflictFile(_serverfile, clientPath.Path), ConflictType.LocationClash, existingFile.ChangeLog);
						}
						else
						{
							AddConflict( new ConflictFile(newComposite, string.Empty), new ConflictFile(_serverfile, string.Empty), ConflictType.LocationClash, existingFile.ChangeLog);
						}

						return true;
					}
				}

				// The occupant is moving elsewhere, or its details were unavailable. A down-sync
				// update for the occupant is queued and this item is requeued so it is retried
				// after the slot may have cleared.
				LogEvent( "File does not exist, requeuing" );

				if ( existingFile.Type == FileType.File )
					Transmit( new SyncItem( new DownSyncFileUpdateObject( _usersession, new FileId(existingFile.Id, existingFile.Backup) ) ), false );
				else
					Transmit( new SyncItem( new DownSyncFolderUpdateObject( _usersession, new FileId(existingFile.Id, existingFile.Backup) ) ), false );

				ReQueue();
				return true;
			}

			// Client item exists and is not deleted. The composite defaults to the server record.
			// updateComplete becomes true when the composite already holds the client's changes,
			// which means the local item needs no update from the server and the composite only
			// has to be sent up.
			bool updateComplete = false;

			composite = _serverfile;

			GardaliaFileData clientItem = _clientfile;
			File clientConverted = BuildFileItem(clientItem);

			if (_forceupdate)
			{
				composite = clientConverted;
				// The row version is cloned so the forced composite carries the server's version
				// without sharing its array.
				composite.RowVersion = (byte[]) _serverfile.RowVersion.Clone();
				updateComplete = true;
			}
			else if (clientItem.HasStructureChanged && !_forceupdate && IsValidTeamFolder())
			{
				LogEvent("ChangeLog.HasChanged, creating composite");

				composite = CreateCompositeFile(BuildFileItem(clientItem), _serverfile, clientItem.ChangeLog);
				updateComplete = true;
			}

			if (composite == null)
			{
				LogEvent("composite == null, We have a conflict");
				return true;
			}

			LogEvent("We have a composite item");

			// The client and server disagree on name or parent, so the chosen composite location
			// may clash with another item.
			if (!StringsMatch(clientConverted.ParentId, _serverfile.ParentId) ||
				 !StringsMatch(clientConverted.Name, _serverfile.Name))
			{
				LogEvent("The item has a different name or different location");

				// The composite keeps the client's location, so the server is asked whether a live
				// item already sits at that parent and name.
				if (StringsMatch(composite.Name, clientConverted.Name) &&
					StringsMatch(composite.ParentId, clientConverted.ParentId))
				{
					LogEvent("The item matches the client location");

					Message getServerChanges = GetAdditionalData(new Message(MessageCode.GetFileDetails,new FileId(composite.ParentId, composite.Name, composite.Backup)));

					if (getServerChanges == null)
					{
						LogEvent("additionalData == null");
						ReQueue();
						return true;
					}

					File serverFile = null;

					if (getServerChanges.Code == MessageCode.FileDetails)
					{
						//there should only ever be one
						for (int i = 0; i < getServerChanges.Data.Length; i++)
						{
							serverFile = new File(getServerChanges.Data[i]);

							if (serverFile.DeletedDate == DateTime.MinValue)
								break;
							else
								serverFile = null;
						}
					}

					// No live server item blocks the client location, so the composite can be sent
					// as a normal update.
					if (serverFile == null)
					{
						LogEvent("serverFile == null");

						// The server has changed, and the server item reflects our changes. Update the client item.
						if (!updateComplete)
						{
							LogEvent("Updating client item");
							UpdateClientItem(_serverfile);
						}

						LogEvent("Updating server");
						// Send an update message to the server
						_parentid = composite.ParentId;

						// Content changes in the client change log choose the contents variant of
						// the update code.
						_message = new Message(_clientfile.ChangeLogContains(ChangeType.Contents) ?
														MessageCode.UpdateFileDetailsContents :
														MessageCode.UpdateFileDetails, composite);

						// For example, with the server record as composite (updateComplete false),
						// the client was just updated locally and this returns true. With a merged
						// composite it returns false.
						return !updateComplete;
					}

					GardaliaFileData existingClientFile = _usersession.MetadataHandler.LoadFileData(serverFile.Id);

					// The blocking server item has no local metadata, so the two cannot be
					// reconciled here and a location clash is recorded with its server path when
					// available.
					if (existingClientFile == null)
					{
						LogEvent("existingClientFile == null");
						Message reply = GetAdditionalData( new Message( MessageCode.GetPathFromId, new FileId( serverFile.Id, serverFile.Backup ) ) );

						if ( reply != null && reply.Code == MessageCode.FilePath )
						{
							FilePath serverPath = new FilePath( reply.Data[ 0 ] );
							AddConflict( new ConflictFile( composite, serverPath.Path ), new ConflictFile( serverFile, serverPath.Path ), ConflictType.LocationClash, _clientfile.ChangeLog );
						}
						else
						{
							AddConflict( new ConflictFile( composite, string.Empty ), new ConflictFile( serverFile, string.Empty ), ConflictType.LocationClash, _clientfile.ChangeLog );
						}

						return true;
					}

					// The blocker is deleted locally. Matching row versions mean only a requeue is
					// needed. Otherwise a down-sync update for the blocker is queued as well, and
					// processing continues with the checks below.
					if (existingClientFile.Deleted)
					{
						if (GardaliaFileData.RowVersionsMatch(existingClientFile.RowVersion, serverFile.RowVersion))
						{
							ReQueue();
							return true;
						}

						SyncObject newDownSync = serverFile.Type != FileType.File
							? new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(serverFile.Id, serverFile.Backup)))
							: new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(serverFile.Id, serverFile.Backup)));

						ReQueue();
						Transmit(newDownSync, false);
					}

					// The blocker's own composite shows where it will end up: its server record,
					// or a merge with its local changes when it has changed and is not deleted.
					File newComposite = serverFile;

					if (existingClientFile.HasChanged && !existingClientFile.Deleted)
					{
						LogEvent("existingClientFile.HasChanged == true");
						updateComplete = true;
						newComposite = CreateCompositeFile(BuildFileItem(existingClientFile), serverFile, existingClientFile.ChangeLog);
					}

					if (newComposite == null)
					{
						LogEvent("newComposite == null, we have a conflict");
						return true;
					}

					// Both items would end at the same parent and name, which is a location clash.
					if (StringsMatch(newComposite.Name, composite.Name) &&
						StringsMatch(newComposite.ParentId, composite.ParentId))
					{
						LogEvent("newComposite.Name == composite.Name ({0}) && newComposite.ParentId == composite.ParentId ({1})", newComposite.Name, newComposite.Id);
						AddConflict( new ConflictFile( composite, string.Empty ), new ConflictFile( newComposite, string.Empty ), ConflictType.LocationClash, _clientfile.ChangeLog );
						return true;
					}

					// The blocker is moving into this item's server location, so the two items
					// swap places. Both target parents must exist locally first.
					if (StringsMatch(newComposite.ParentId, _serverfile.ParentId) &&
						StringsMatch(newComposite.Name, _serverfile.Name))
					{
						//test the parent folders - if either doesnt exist, request it via DownSync

						LogEvent("newComposite.Name == _serverfile.Name ({0}) && newComposite.ParentId == _serverfile.Id ({1})", newComposite.Name, newComposite.ParentId);

						bool requeued = false;

						GardaliaFileData compositeParent = _usersession.MetadataHandler.LoadFileData(composite.ParentId);
						GardaliaFileData newCompositeParent = _usersession.MetadataHandler.LoadFileData(newComposite.ParentId);

						if (compositeParent == null || compositeParent.Deleted || !_usersession.MetadataHandler.PhysicalItemExists(compositeParent))
						{
							LogEvent("compositeParent does not exist");

							// Requeue with priority the first time, or plain requeue if already
							// priority queued, and queue creation of the missing parent folder.
							if (!PriorityQueued)
								ReQueuePriority();
							else
								ReQueue();

							Transmit( new SyncItem( new DownSyncFolderCreateObject(_usersession, new FileId(composite.ParentId, composite.Backup), true)), true );
							requeued = true;
						}

						if (newCompositeParent == null || newCompositeParent.Deleted || !_usersession.MetadataHandler.PhysicalItemExists(newCompositeParent))
						{
							LogEvent("newCompositeParent does not exist");

							// The requeued flag prevents a second requeue when both parents are
							// missing, while still queuing both folder creates.
							if (!requeued)
							{
								LogEvent("ReQueuePriority()");

								if (!PriorityQueued)
									ReQueuePriority();
								else
									ReQueue();
							}

							Transmit( new SyncItem( new DownSyncFolderCreateObject( _usersession, new FileId( newComposite.ParentId, newComposite.Backup ), true ) ), true );
							requeued = true;
						}

						if (requeued)
						{
							LogEvent("ReQueued, returning true");
							return true;
						}

						if (!updateComplete)
						{
							_usersession.FileSystem.ReleaseUnusedFiles();

							LogEvent("Switching file locations {0} to {1}", composite.Id, newComposite.Id);
							// When the composite came from the server, both local items are moved
							// to their new locations before the server is told.
							UpdateClientItems(composite, newComposite);
						}

						// Send an update message to the server
						LogEvent("Sending UpdateFileDetails message");
						_parentid = composite.ParentId;
						// Both composites go in one request so the server can apply the swap
						// together.
						_message = new Message(MessageCode.UpdateMultipleFiles, composite, newComposite);
						return !updateComplete;
					}

					// A different, unresolved arrangement is given one requeue so other items can
					// sync first; the next attempt records a single-location clash.
					if (!_requeued)
					{
						_requeued = true;
						LogEvent("Requeuing to allow other items to sync first");
						ReQueue();
						return true;
					}

					//at least one item has to be different
					//we will force this to be a conflict, if we have done all other checks
					LogEvent("Raising this as a conflict");
					AddConflict(new ConflictFile(newComposite, ""), null, ConflictType.SingleLocationClash, existingClientFile.ChangeLog);
					ReQueue();

					return true;
				}

				// The composite takes the server's location, which differs from where the client
				// item is now, so the local slot at that server location is checked.
				if (StringsMatch(composite.Name, _serverfile.Name) &&
					StringsMatch(composite.ParentId, _serverfile.ParentId))
				{
					// The current clientfile id refers to an item that has the same name and parentid as this serverfile, but a different Id.
					LogEvent("composite.Name == _serverfile.Name ({0}) && composite.ParentId == _serverfile.ParentId ({1})", composite.Name, composite.ParentId);

					GardaliaFileData existingClientFile = _usersession.MetadataHandler.GetMetadataByParentIdAndName(composite.ParentId, composite.Name);

					if (existingClientFile == null)
					{
						LogEvent("existingClientFile == null");

						GardaliaFileData parentData = _usersession.MetadataHandler.LoadFileData(composite.ParentId);

						if (parentData == null || parentData.Deleted || !_usersession.MetadataHandler.PhysicalItemExists(parentData))
						{
							// Once SendCount passes 2, for example at 3, the object requeues and
							// resets the count instead of requesting the parent again. Earlier
							// sends requeue (with priority the first time) and queue the parent
							// folder create.
							if (SendCount > 2)
							{
								ReQueue();
								ResetSendCount();
							}
							else
							{
								LogEvent("parentData == null - {0}, PhysicalItemExists({1}) - {2}", parentData == null, parentData != null && !parentData.Deleted ? parentData.Path : "null", parentData != null && !parentData.Deleted ? _usersession.MetadataHandler.PhysicalItemExists(parentData) : false );

								if(!PriorityQueued)
									ReQueuePriority();
								else
									ReQueue();

								Transmit( new SyncItem( new DownSyncFolderCreateObject(_usersession, new FileId(composite.ParentId, composite.Backup), true) ), true );
							}
							return true;
						}

						if (!updateComplete)
						{
							LogEvent("Updating client item");
							// The local item is moved to the server location before the update is
							// sent.
							UpdateClientItem(composite);
						}

						LogEvent("Sending UpdateFileDetails message");
						_parentid = composite.ParentId;
						_message = new Message(_clientfile.ChangeLogContains(ChangeType.Contents) ?
														MessageCode.UpdateFileDetailsContents :
														MessageCode.UpdateFileDetails, composite);

						return !updateComplete;
					}

					// We need the composite of the server item AND composite of the client item.

					Message getServerChanges = GetAdditionalData(new Message(MessageCode.GetFileDetails,new FileId(existingClientFile.Id, existingClientFile.Backup)));

					if (getServerChanges == null)
					{
						LogEvent("additionalData == null, this is a problem");
						ReQueue();
						return true;
					}

					// Only the first entry is used here, with no filtering of deleted entries; an
					// empty reply gives null.
					File serverItem = getServerChanges.Data.Length == 0 ? null : new File(getServerChanges.Data[0]);


					// The local occupant has no server record, so a location clash is recorded,
					// with the composite's server path when it can be fetched.
					if (serverItem == null)
					{
						LogEvent("serverFile == null");
						Message getServerPath = GetAdditionalData(new Message(MessageCode.GetPathFromId, new FileId(composite.Id, composite.Backup)));

						if (getServerPath == null || getServerPath.Data.Length == 0)
						{
							LogEvent("getServerPath == null - {0}, getServerPath.Data.Length == {1}", getServerPath == null, getServerPath != null ? getServerPath.Data.Length : 0);
							AddConflict( new ConflictFile( existingClientFile ), new ConflictFile( composite, string.Empty ), ConflictType.LocationClash, existingClientFile.ChangeLog );
						}
						else
						{
							FilePath serverPath = new FilePath(getServerPath.Data[0]);
							LogEvent("LocationClash conflict");
							AddConflict(new ConflictFile(existingClientFile), new ConflictFile(composite, serverPath.Path), ConflictType.LocationClash, existingClientFile.ChangeLog);
						}

						return true;
					}

					// The occupant was deleted on the server and has no local changes, so a
					// down-sync for it (folder or file by type) is queued with priority, and this
					// item is retried afterwards.
					if (serverItem.DeletedDate != DateTime.MinValue && !existingClientFile.HasChanged) // Server has changed
					{
						SyncObject newDownSync = serverItem.Type != FileType.File ?
							new SyncItem( new DownSyncFolderUpdateObject(_usersession, new FileId(serverItem.Id, serverItem.Backup))) :
							new SyncItem( new DownSyncFileUpdateObject(_usersession, new FileId( serverItem.Id, serverItem.Backup ) ) );

						if ( !PriorityQueued )
							ReQueuePriority();
						else
							ReQueue();

						Transmit(newDownSync, true);
						return true;
					}

					// The occupant's composite is its server record, or a merge with its local
					// changes, which also marks this update as client-driven.
					File newComposite = serverItem;

					if (existingClientFile.HasChanged)
					{
						LogEvent("existingClientFile.HasChanged == true");
						newComposite = CreateCompositeFile(BuildFileItem(existingClientFile), serverItem, existingClientFile.ChangeLog);
						updateComplete = true;
					}

					if (newComposite == null)
					{
						LogEvent("newComposite == null, this is a conflict");
						return true;
					}

					// Have clash on server location name, rename server item
					if (StringsMatch(newComposite.ParentId, composite.ParentId) &&
						StringsMatch(newComposite.Name, composite.Name))
					{
						LogEvent("newComposite.ParentId == composite.ParentId - {0}, newComposite.Name == composite.Name - {1}. LocationClash conflict", newComposite.ParentId, newComposite.Name);
						AddConflict(new ConflictFile(composite, string.Empty), new ConflictFile(newComposite, string.Empty), ConflictType.LocationClash, _clientfile.ChangeLog);
						return true;
					}

					// The occupant is heading to this item's current local location, so the two
					// swap. This uses the same parent checks, single requeue and combined update
					// as the swap above.
					if (StringsMatch(newComposite.ParentId, _clientfile.ParentId) &&
						StringsMatch(newComposite.Name, _clientfile.FileName))
					{
						LogEvent("newComposite.ParentId == _clientfile.ParentId && newComposite.Name == _clientfile.FileName");

						bool requeued = false;

						GardaliaFileData compositeParent = _usersession.MetadataHandler.LoadFileData(composite.ParentId);
						GardaliaFileData newCompositeParent = _usersession.MetadataHandler.LoadFileData(newComposite.ParentId);

						if (compositeParent == null || compositeParent.Deleted || !_usersession.MetadataHandler.PhysicalItemExists(compositeParent))
						{
							LogEvent("compositeParent does not exist");

							if (!PriorityQueued)
								ReQueuePriority();
							else
								ReQueue();

							Transmit( new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(composite.ParentId, composite.Backup), true ) ), true );
							requeued = true;
						}

						if (newCompositeParent == null || newCompositeParent.Deleted || !_usersession.MetadataHandler.PhysicalItemExists(newCompositeParent))
						{
							LogEvent("newCompositeParent does not exist");

							if (!requeued)
							{
								LogEvent("ReQueuePriority()");

								if (!PriorityQueued)
									ReQueuePriority();
								else
									ReQueue();
							}

							LogEvent("Sending DownSync for {0}", newComposite.ParentId);
							Transmit( new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(newComposite.ParentId, newComposite.Backup), true)), true );
							requeued = true;
						}

						if (requeued)
						{
							LogEvent("Item requeued, returning true");
							return true;
						}

						if (!updateComplete)
						{
							LogEvent("Switching file locations from {0} to {1}", composite.Id, newComposite.Id);
							// Both local items are moved to their new locations before the
							// combined update is sent.
							UpdateClientItems(composite, newComposite);
						}

						LogEvent("Updating file details");

						// Send an update message to the server
						_parentid = composite.ParentId;
						_message = new Message(MessageCode.UpdateMultipleFiles, composite, newComposite);
						return !updateComplete;
					}

					// First unresolved attempt requeues; the second records a single-location
					// clash on the occupant's composite and requeues.
					if (!_requeued)
					{
						_requeued = true;
						LogEvent("ReQueuing");
						ReQueue();
						return true;
					}

					//at least one item has to be different, we will force this to be a conflict, if we have done all other checks
					LogEvent("Forcing a conflict");
					AddConflict(new ConflictFile(newComposite, ""), null, ConflictType.SingleLocationClash, existingClientFile.ChangeLog);
					ReQueue();

					return true;
				}

				// There is a different item that contains the same id, request server changes to this id (By using this id) and moving our item so they can take its place?

				Message getClientChanges = GetAdditionalData( new Message( MessageCode.GetFileDetails, new FileId( composite.ParentId, composite.Name, composite.Backup ) ) );

				if ( getClientChanges == null )
				{
					ReQueue();
					return true;
				}

				GardaliaFileData existingClient = _usersession.MetadataHandler.GetMetadataByParentIdAndName( composite.ParentId, composite.Name );

				File serverItemData = null;

				// Keeps the first live server entry at the composite location, or null if there is
				// none.
				for ( int i = 0; i < getClientChanges.Data.Length; i++ )
				{
					serverItemData = new File( getClientChanges.Data[ i ] );

					if ( serverItemData.DeletedDate == DateTime.MinValue )
						break;
					else
						serverItemData = null;
				}

				// The merged location is free on both sides. After confirming the local parent
				// exists, the local item is moved if needed and the composite is sent as an
				// update.
				if ( existingClient == null && serverItemData == null )
				{
					// We need to update the client item itself, there are no server or client items that match this
					LogEvent("existingClient == null && serverItem == null");
					GardaliaFileData parentItem = _usersession.MetadataHandler.LoadFileData( composite.ParentId );

					if ( parentItem == null || parentItem.Deleted || !_usersession.MetadataHandler.PhysicalItemExists( parentItem ) )
					{
						LogEvent( parentItem != null ? ( !parentItem.Deleted ? "Physical item does not exist" : "Parent is deleted" ) : "Parent is null" );

						if(!PriorityQueued)
							ReQueuePriority();
						else
							ReQueue();

						// Pre sync fix for a parent not existing locally (only really required here), conditional transmission required.
						Transmit(new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(composite.ParentId, composite.Backup), true)), true);
						return true;
					}

					if (!updateComplete)
					{
						LogEvent("Updating client item");
						UpdateClientItem(composite);
					}

					// Send an update messge
					LogEvent("Sending UpdateFileDetails");

					_parentid = composite.ParentId;

					_message = new Message( _clientfile.ChangeLogContains( ChangeType.Contents ) ?
														MessageCode.UpdateFileDetailsContents :
														MessageCode.UpdateFileDetails, composite );

					return !updateComplete;
				}

				if ( existingClient == null )
				{
					// We need to update the client item once we have moved the existing item
					LogEvent("existingClient == null && serverItem != null");

					if ( serverItemData.DeletedDate != DateTime.MinValue )
					{
						// This server item is in a different location to the client item, synctool deals with this, but the api
						// is not handling it this way: Our parent item list is bogus.
						// The solution will be to force an object to be requeued.
						LogEvent("serverItem.DeletedData != DateTime.MinValue");
						GardaliaFileData parentItem = _usersession.MetadataHandler.LoadFileData( composite.ParentId );

						if ( parentItem == null || parentItem.Deleted || !_usersession.MetadataHandler.PhysicalItemExists( parentItem ) )
						{
							LogEvent("Parent does not exist");

							if(!PriorityQueued)
								ReQueuePriority();
							else
								ReQueue();

							// Pre sync fix for a parent not existing locally (only really required here), conditional transmission required.
							Transmit( new SyncItem( new DownSyncFolderCreateObject(_usersession, new FileId(composite.ParentId, composite.Backup), true ) ), true );
							return true;
						}

						if (!updateComplete)
						{
							LogEvent("Updating client item");
							UpdateClientItem(composite);
						}

						LogEvent("Sending UpdateFileDetails message");

						// Send an update messge
						_parentid = composite.ParentId;

						_message = new Message(_clientfile.ChangeLogContains(ChangeType.Contents) ?
														MessageCode.UpdateFileDetailsContents :
														MessageCode.UpdateFileDetails, composite);
						return !updateComplete;
					}

					// A live server item occupies the merged location while nothing local does, so
					// a location clash is recorded with that item's server path when available.
					LogEvent("We have a LocationClash conflict");
					Message reply = GetAdditionalData( new Message( MessageCode.GetPathFromId, new FileId( serverItemData.Id, serverItemData.Backup ) ) );

					if ( reply != null && reply.Code == MessageCode.FilePath )
					{
						FilePath serverPAth = new FilePath( reply.Data[ 0 ] );
						AddConflict( new ConflictFile( composite, string.Empty ), new ConflictFile( serverItemData, serverPAth.Path ), ConflictType.LocationClash, _clientfile.ChangeLog );
					}
					else
					{
						AddConflict( new ConflictFile( composite, string.Empty ), new ConflictFile( serverItemData, string.Empty ), ConflictType.LocationClash, _clientfile.ChangeLog );
					}
						
					return true;
				}

				// Only a local item occupies the merged location, which is recorded as a location
				// clash between it and the composite.
				if ( serverItemData == null )
				{
					// We will need to indicate this as needing user intervention.
					LogEvent("existingClient != null && serverItem == null, this is a conflict");
					AddConflict(new ConflictFile(composite, string.Empty), new ConflictFile(existingClient), ConflictType.LocationClash, _clientfile.ChangeLog);
					return true;
				}

				// The same item occupies the merged location on both sides but is not this one,
				// which is also a location clash.
				if ( StringsMatch ( existingClient.Id, serverItemData.Id ) )
				{
					LogEvent("existingClient.Id == serverItem.Id ({0}), this is a conflict", existingClient.Id);
					Message reply = GetAdditionalData(new Message(MessageCode.GetPathFromId, new FileId(serverItemData.Id, serverItemData.Backup)));

					if (reply != null && reply.Code == MessageCode.FilePath)
					{
						FilePath serverPath = new FilePath(reply.Data[0]);
						AddConflict(new ConflictFile(composite, string.Empty), new ConflictFile(serverItemData, serverPath.Path), ConflictType.LocationClash, _clientfile.ChangeLog);
					}
					else
					{
						AddConflict(new ConflictFile(composite, string.Empty), new ConflictFile(serverItemData, string.Empty), ConflictType.LocationClash, _clientfile.ChangeLog);
					}

					return true;
				}

				// Different items occupy the merged location locally and on the server, so a
				// single-location clash is recorded for the composite alone.
				LogEvent("This is a SingleLocationClash conflict");
				AddConflict(new ConflictFile(composite, string.Empty), null, ConflictType.SingleLocationClash, _clientfile.ChangeLog);
				return true;
			}

			// Name and parent agree. If the composite is still the server record, the local item
			// is updated from it, optionally after confirming the server parent is live.
			if (!updateComplete)
			{
				if ( CheckParent )
				{
					Message getParent = GetAdditionalData( new Message( MessageCode.GetFileDetails, new FileId(_serverfile.ParentId, _serverfile.Backup ) ) );

					if (getParent == null)
					{
						LogEvent("Error checking parent");
						ReQueue();
						return true;
					}

					// No usable parent record on the server: a forced down-sync update of the
					// parent is queued and this item is requeued.
					if ( getParent.Code != MessageCode.FileDetails || getParent.Data.Length < 1 )
					{
						LogEvent("No parent found, queuing sync");
						Transmit(new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(_serverfile.ParentId, _serverfile.Backup), true)), true);
						ReQueue();
						return true;
					}

					File serverParent = new File( getParent.Data[ 0 ] );

					// A deleted server parent goes to the File overload of ParentNotFound before
					// this item is requeued.
					if ( serverParent.DeletedDate != DateTime.MinValue )
					{
						ParentNotFound( serverParent );
						ReQueue();
						return true;
					}
				}

				LogEvent("Updating client item (_serverfile)");
				UpdateClientItem(_serverfile);
			}

			LogEvent("Sending UpdateFileDetails message");
			// Send an update message to the server
			_parentid = composite.ParentId;

			_message = new Message(_clientfile.ChangeLogContains(ChangeType.Contents) ?
													MessageCode.UpdateFileDetailsContents :
													MessageCode.UpdateFileDetails, composite);

			// Same return rule as above. A server-driven update returns true after the local
			// change; a client-driven composite returns false so the update request is sent.
			return !updateComplete;
		}

		/// <summary>
		/// Applies the server's reply to an update request. A single returned record either
		/// replaces the local id (when the ids differ, such as after a take-over), refreshes only
		/// the row version of a locally deleted item, or updates the local item. Several records go
		/// to UpdateClientItems together. Any exception is logged, the request is cleared and the
		/// object requeued; the method always returns true.
		/// </summary>
		private bool FileDetailsUpdated( Message msg )
		{
			LogEvent( "FileDetailsUpdated()" );

			try
			{
				// One record answers a single-item update, and several answer an
				// UpdateMultipleFiles request.
				if ( msg.Data.Length == 1 )
				{
					File serverfile = new File( msg.Data[ 0 ] );

					if ( !StringsMatch( serverfile.Id, _clientfile.Id ) && msg.Data.Length == 1 )
					{
						LogEvent( "Updating client item, serverfile.Id ({0}) != _clientfile.Id ({1})", serverfile.Id, _clientfile.Id );
						UpdateClientItem(_clientfile, serverfile);
					}
					else
					{
						LogEvent("IDs match, updating");

						GardaliaFileData existingClientFile = _usersession.MetadataHandler.LoadFileData( serverfile.Id );

						if(existingClientFile!=null && existingClientFile.Deleted)
						{
							LogEvent("Client file has been deleted");
							// A locally deleted item only takes the server's row version, so the
							// later delete push matches the server's current version.
							existingClientFile.RowVersion = (byte[])serverfile.RowVersion.Clone();
							_usersession.MetadataHandler.SaveFileData( existingClientFile );
						}
						else
						{
							UpdateClientItem(serverfile);
						}
					}
				}
				else
				{
					List<File> serverFiles = new List<File>();

					foreach ( byte[] serverfile in msg.Data )
					{
						serverFiles.Add( new File( serverfile ) );
					}

					UpdateClientItems( serverFiles.ToArray() );
				}
			}
			catch ( Exception e )
			{
				LogEvent( e.ToString() );
				_message = null;
				ReQueue();
			}
			
			return true;
		}

		/// <summary>
		/// The server rejected an update because its parent is missing. With no parent data, a live
		/// folder create is queued for the parent recorded when the update was built; otherwise the
		/// File overload handles the returned parent. Either way the request is cleared and the
		/// object requeued.
		/// </summary>
		private bool ParentNotFound( Message msg )
		{
			LogEvent( "ParentNotFound()" );

			File parentItem = msg.Data.Length > 0 ? new File(msg.Data[0]) : null;

			if (parentItem == null)
			{
				Transmit(new SyncItem(new LiveSync.FolderCreateObject(_usersession, _parentid)), true);
				LogEvent( "Queuing FolderCreate for id " + _parentid );
			}
			else
			ParentNotFound( parentItem );

			_message = null;

			ReQueue();
			return true;
		}

		/// <summary>
		/// The server reports the item changed meanwhile, so a fresh details request is set and
		/// false is returned to send it.
		/// </summary>
		private bool FileChanged()
		{
			LogEvent( "FileChanged() - trying again" );

			_message = new Message( MessageCode.GetFileDetails, new FileId( _fileid, IsBackup ) );
			return false;
		}

		/// <summary>
		/// Returns true in every case; callers combine it with their other conditions.
		/// </summary>
		private bool IsValidTeamFolder()
		{
			return true;
		}

	}
}
