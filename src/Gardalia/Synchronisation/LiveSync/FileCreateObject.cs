using System;

using Gardalia.Synchronisation.DownSync;
using Gardalia.Synchronisation.LiveSync;


using Gardalia.Communications;
using Gardalia.Objects;



namespace Gardalia.Synchronisation.LiveSync
{
	/// <summary>
	/// Upload job for a locally created file or folder: first asks the server for details of the
	/// id, then inserts, takes over a matching server item or hands off to a downsync job depending
	/// on the reply.
	/// </summary>
	public class FileCreateObject : SyncObject
	{
		private const string LOGNAME = "FileCreateObject";
		
		#region Members
		
		protected string _fileid;		
		private Message _message;
		protected File _file;
		private Change[] _changelog;
		
		#endregion
		
		#region Public Properties
		public FileCreateObject( Interfaces.IUserSession session, string fileid ) : base( session, fileid )
		{
			_fileid = fileid;
		}
		
		public override Message	Message
		{
			get
			{
				// The message is built lazily and cached; every path that wants a fresh request
				// sets _message back to null before requeuing.
				if( _message == null )
				{
					GardaliaFileData filedata = _usersession.MetadataHandler.LoadFileData( _fileid );
					if( filedata == null || filedata.Deleted ) return null;

					// Without a pending Create change there is nothing to upload, so the item is
					// refreshed from the server instead and no message is sent.
					if( !filedata.ChangeLogContains( ChangeType.Create ) )
					{
						if(filedata.Type == FileType.File)
							Transmit(new DownSyncFileUpdateObject(_usersession, new FileId(filedata.Id, filedata.Backup)));
						else
							Transmit(new DownSyncFolderUpdateObject(_usersession, new FileId(filedata.Id, filedata.Backup)));
						
						return null;
					}

					_file = BuildFileItem( filedata );
					if(_file == null || _file.DeletedDate != DateTime.MinValue) 
						return null;
					
					// A copy of the change log is kept so the changes marked processed after
					// insert are the ones that existed when the request was built.
					_changelog = (Change[])filedata.ChangeLog.Clone();

					// The first request only asks for details; the insert is sent later from
					// FileNotFound, once the server confirms the id is unknown.
					_message = new Message( MessageCode.GetFileDetails, 
					                       new Interfaces.ITransmittable[]{ new FileId( _fileid, _file.ParentId, _file.Name, IsBackup ) } );
				}
				return _message;
			}
		}
		
		public override string DisplayName
		{
			get
			{
				return ( _file != null ) ?
					String.Format( GetResourceString( "Sync_CreatingFile", "Creating file '{0}'" ), _file.Name ) : null;
			}
		}

		public override SyncDirection	Direction
		{
			get
			{
				return SyncDirection.Up;
			}
		}

		public override string LogName
		{
			get
			{
				return LOGNAME;
			}
		}
		#endregion
		#region Public Methods		
		/// <summary>
		/// Highest level handler for the completion of a file transmission. Processes any errors and handles the download if applicable. 
		/// </summary>
		/// <param name="msg">Response to the request message</param>
		public override bool TransmissionComplete( Message msg )
		{
			// The base handler runs first for every reply before the code is dispatched.
			base.TransmissionComplete(msg);

			switch( msg.Code )
			{
			case MessageCode.FileDetails:
				return FileDetails( msg );
			case MessageCode.FileNotFound:
				return FileNotFound();
				
			case MessageCode.FileChanged:
				return FileChanged();
			case MessageCode.FileDetailsUpdated:
				return FileDetailsUpdated( msg );
			case MessageCode.FileInserted:
				return FileInserted( msg );
			case MessageCode.ParentNotFound:
				return ParentNotFound(msg);
			case MessageCode.FileExists:
				return FileExists( msg );
			case MessageCode.CannotUndeleteFile:
				// The server refused to undelete the item, so the server's deletion is applied
				// locally through a delete downsync job.
				if(_file.Type == FileType.File)
					Transmit(new SyncItem(new DownSyncFileDeleteObject(_usersession, new FileId(_fileid, IsBackup))));
				else
					Transmit(new SyncItem(new DownSyncFolderDeleteObject(_usersession, new FileId(_fileid, IsBackup))));
				return true;
			default: 
				// Any unhandled reply drops the cached message so the retry rebuilds it from
				// current metadata.
				_message = null;
				LogEvent( msg ); ReQueue(); return true;
			}
		}
		
		///<summary>
		/// Invoked when a transfer fails, allows the object to interrupt the dispatch cycle in order to requeue.
		/// <param name="reason">Reason for failure</param>
		/// <param name="message">Failure description</param>
		/// </summary>
		public override void TransmissionFail( FailureReason reason, string message )
		{
			// Cleared so the next dispatch rebuilds the request rather than resending a stale one.
			_message=null;
			base.TransmissionFail( reason, message );
		}
		#endregion
		
		#region Private Methods
		
		private bool FileExists( Message msg )
		{
			// An empty reply with no clash item means either the local item is gone or the server
			// no longer holds it under this id.
			if( msg.Data.Length == 0 )
			{
				//Item must have been deleted while comms with server were ongoing
				GardaliaFileData existingdata = _usersession.MetadataHandler.LoadFileData( _fileid );
				if( existingdata == null || existingdata.Deleted ) 
				{
					//Deleted!
					return true;
				}
				else
				{
					//Item has been deleted on the server while the item existed locally, item has been moved
					//somewhere else, allow standard move routines to deal with the changes
					string newid = Guid.NewGuid().ToString("N");
					// A fresh id makes the item look new, so the next pass treats it as a create
					// elsewhere; _fileid must follow the metadata or later loads miss it.
					_usersession.MetadataHandler.UpdateFileId( _fileid, newid );
					_fileid = newid;
					_message = null; ReQueue(); return true;
				}
			}
			else
			{
				//File has the same id as an existing file, downsync overwrite it
				File serverfile = new File( msg.Data[ 0 ] );
				SyncObject sync = ( serverfile.Type != FileType.File ) ?
					(SyncObject)new DownSyncFolderUpdateObject( _usersession, new FileId( serverfile.Id, serverfile.Backup ) )
						: new DownSyncFileUpdateObject( _usersession, new FileId( serverfile.Id, serverfile.Backup ) );

                // Morph is tried first so the job turns into the downsync with the known server
                // details; a separate job is transmitted only when that fails.
                if( !Morph( sync, new Message(MessageCode.FileDetails, serverfile ) ) )
                    Transmit( new SyncItem(sync), true );
				
				return true;
			}
		}
		
		private bool FileNotFound()
		{
			LogEvent( "FileNotFound() - {0}", _fileid );
			
			// Called before rebuilding _file so the details step counts as done even if the item
			// is skipped.
			DetailsRetrieved();
			
			//Double-Check! New method as _fileid may not match _file.Id
			//NOTE: reset file object if file has been deleted
			_file = BuildFileItem( _fileid ); 
			
			if( _file == null || _file.DeletedDate != DateTime.MinValue )
			{
				LogEvent( "_file == null or is deleted" );
				return true;
			}
			
			LogEvent( "Sending InsertFile message" );			
			
			_message = new Message( MessageCode.InsertFile, 
			                       new Interfaces.ITransmittable[]{ _file } );
			
			// Returning false keeps this job active so the InsertFile message just built is sent
			// next.
			return false;
		}
		
		private bool FileDetails( Message msg )
		{
			// Every record in the reply is parsed up front; one record is the normal case, several
			// mean the server found name clashes.
			File[] files = new File[ msg.Data.Length ];
			int i = 0; foreach( byte[] data in msg.Data ) files[ i ++ ] = new File( data );
			
			DetailsRetrieved();
			
			// Reloaded because the item may have been deleted locally while the request was in
			// flight.
			GardaliaFileData filedata = _usersession.MetadataHandler.LoadFileData( _fileid );
			if( filedata == null || filedata.Deleted )
			{
				LogEvent( "The client item has been deleted" );
				return true;
			}
			
			GardaliaFileData existingfiledata = null;
			
			//Normal scenario just an updatefiledetails message
			if( files.Length == 1 ) 
			{
				LogEvent( "files.Length == 1" );
				// Same id on the server: a matching type is settled by downsync, a different type
				// forces the local item onto a new id.
				if( StringsMatch(files[0].Id, _fileid) )
				{
					LogEvent( "files[0].Id == _fileid ({0})", _fileid );
					//Check if file is a folder
					//IF not downsync to resolve
					if(filedata.Type == files[0].Type)
					{
						SyncObject sync = ( filedata.Type != FileType.File ) ?
							(SyncObject)new DownSyncFolderUpdateObject(_usersession, new FileId(_file.Id, _file.Backup)) :
								new DownSyncFileUpdateObject(_usersession, new FileId(_file.Id, _file.Backup));

                        if( !Morph( sync, new Message(MessageCode.FileDetails, files[0])))
						    Transmit( new SyncItem(sync));

					}
					else
					{
						//The server item has the same id but a different type (create)
						ChangeId(filedata);
					}
					return true;
				}
				else //server has file with a different id, could be a missing file or an existing file
				{
					// The server returned a different id for this name and parent; whether the
					// client already knows that id decides between taking it over and reconciling.
					existingfiledata = _usersession.MetadataHandler.LoadFileData( files[ 0 ].Id );
					if( existingfiledata == null || existingfiledata.Deleted )
					{
						LogEvent( "existingFileData == null ? {0} || existingFileData.Deleted ? {1}", existingfiledata == null, ( existingfiledata != null ) ? existingfiledata.Deleted : false );
					
						//Check if file is a folder
						//IF not downsync to resolve
						if(files[0].Type == _file.Type)
						{
							GardaliaFileData newfiledata = _usersession.MetadataHandler.LoadFileData(_fileid);
							if(newfiledata == null || newfiledata.Deleted)
								return true;
							else
								return TakeOverItem( newfiledata, existingfiledata, files[ 0 ] );
						}
						else
						{
							LogEvent("Downsyncing to resolve conflict");
							
							SyncObject sync = ( files[ 0 ].Type != FileType.File ) ?
							(SyncObject)new DownSyncFolderUpdateObject( _usersession, new FileId( files[ 0 ].Id, files[ 0 ].Backup ) ):
								new DownSyncFileUpdateObject( _usersession, new FileId( files[ 0 ].Id, files[ 0 ].Backup ) );
							
                            if( !Morph( sync, new Message(MessageCode.FileDetails, files[0])))
							    Transmit( new SyncItem(sync));
							
							return true;
						}
					}
					else
					{
						LogEvent( "Forcing a downsync" );
						
						//There must have been a beurk
						//Best thing to do is to downsync and allow for reconcillation
						SyncObject sync = ( files[ 0 ].Type != FileType.File ) ?
							(SyncObject)new DownSyncFolderUpdateObject( _usersession, new FileId( files[ 0 ].Id, files[ 0 ].Backup ) ):
								new DownSyncFileUpdateObject( _usersession, new FileId( files[ 0 ].Id, files[ 0 ].Backup ) );
						
                        if( !Morph( sync, new Message(MessageCode.FileDetails, files[0] )))
						    Transmit( new SyncItem(sync) );

						//Need to release the upsync message such that we don't lockup behind a conflict
						_message = null;

						// Requeue to the back of the line
						ReQueue();

						return true;
					}
				}
			}
			else
			{
				//Search for the clash file, may not exist but one of them must equal _file.Id
				//or they will both be renames won't they?
				File clashFile = null;
				foreach( File file in files )
				{
					// If any returned record has our own id the server already holds this item, so
					// a downsync settles it and the clash search stops.
					if( StringsMatch(file.Id, _file.Id )) //Check if file is a folder update takes care of this, if not force downsync of file as conflict
					{
						SyncObject sync = ( file.Type != FileType.File ) ?
							(SyncObject)new DownSyncFolderUpdateObject( _usersession, new FileId( file.Id, file.Backup ) ):
								new DownSyncFileUpdateObject( _usersession, new FileId( file.Id, file.Backup ) );
						
                        if( !Morph( sync,  new Message( MessageCode.FileDetails, file ) ) )
						    Transmit( new SyncItem(sync) );
				
						return true;
					}
					// The last live record with another id wins as the clash; deleted records are
					// ignored.
					if( !StringsMatch(file.Id, _file.Id) && file.DeletedDate == DateTime.MinValue )
					{
						clashFile = file;
					}
				}

				if( clashFile != null ) //Rename due to unique file name in location
				{
					existingfiledata = _usersession.MetadataHandler.LoadFileData( clashFile.Id );
					// A clash id the client does not track, or tracks as deleted, can be taken
					// over when the types match; otherwise it falls through to the downsync below.
					if( existingfiledata == null || existingfiledata.Deleted )
					{
						LogEvent( "existingFileData == null ? {0} || existingFileData.Deleted ? {1}", existingfiledata == null, ( existingfiledata != null ) ? existingfiledata.Deleted : false );

						//Check if file is a folder
						//IF not downsync to resolve
						if(clashFile.Type == _file.Type)
						{
							GardaliaFileData newfiledata = _usersession.MetadataHandler.LoadFileData( _fileid );
							if(newfiledata == null || newfiledata.Deleted) 
								return true;
							return TakeOverItem( newfiledata, existingfiledata, clashFile );
						}
					}

					LogEvent("clashFile != null");
					SyncObject sync = ( clashFile.Type != FileType.File ) ?
						(SyncObject)new DownSyncFolderUpdateObject( _usersession, new FileId( clashFile.Id, clashFile.Backup ) ):
							new DownSyncFileUpdateObject( _usersession, new FileId( clashFile.Id, clashFile.Backup ) );
						
                    if( !Morph( sync, new Message( MessageCode.FileDetails, clashFile ) ) )
				        Transmit( new SyncItem(sync) );
						
					//Need to release the upsync message such that we don't lockup behind a conflict
					_message = null;
					
					//Requeue to the back of the line
					this.SynchronisationHandler.ReQueue(new SyncItem (this), IsBackup);
					
					return true;
				}
				else
				{
					//If assert error when stacked, file didn't exist on the server but has a clash
					File serverFile = null;
					foreach( File file in files ) if( StringsMatch( file.Id, _file.Id )) { serverFile = file; break; }
					
					if( serverFile == null ) 
					{
						LogEvent( "serverFile == null" );
						//Space saving or possible assert failure (BUG?)
						serverFile = files[ 0 ];
					}
					
					GardaliaFileData newfiledata = _usersession.MetadataHandler.LoadFileData( _fileid );
					if( newfiledata == null || newfiledata.Deleted )
						return true;
						
					//Check if file is a folder
					if( !StringsMatch(serverFile.Id, _file.Id) && _file.DeletedDate == DateTime.MinValue )
					{
						return TakeOverItem( newfiledata, null, serverFile );
					}
					//IF not rename and re-upsync to fix
					if(filedata.Type == serverFile.Type)
					{
						SyncObject sync = ( _file.Type != FileType.File ) ?
							(SyncObject)new DownSyncFolderUpdateObject( _usersession, new FileId( _file.Id, _file.Backup ) ) :
								new DownSyncFileUpdateObject( _usersession, new FileId( _file.Id, _file.Backup ) );

                        if( !Morph( sync,  new Message(MessageCode.FileDetails, serverFile) ) )
						    Transmit( new SyncItem(sync) );
					}
					else
					{
						ChangeId(filedata);
					}
						
						return true;
				}
			}
		}
		
		private bool FileChanged()
		{
			LogEvent( "FileChanged()" );
			_message = null;
			
			//Requeue to the back of the line
			ReQueue();
			
			return true;
		}
		
		private bool FileDetailsUpdated( Message msg )
		{	
			File serverfile = new File( msg.Data[ 0 ] );
			
			// The server kept the id we sent, so only remote properties need storing, as for an
			// insert.
			if( serverfile.Id == _fileid ) return FileInserted( msg );
			
			LogEvent( "FileDetailsUpdated() id: {0}. Name: {1}", serverfile.Id, serverfile.Name );

			GardaliaFileData localfiledata = _usersession.MetadataHandler.LoadFileData( _fileid );
			if( localfiledata == null || localfiledata.Deleted ) 
			{
				LogEvent( "Local filedata has been deleted, resetting message and requeuing" ); 
				_message = null; ReQueue(); return true;
			}
			
			// The servers update will not correlate with the id we uploaded, need to update the local id to the server id
			_usersession.MetadataHandler.UpdateFileId( _fileid, serverfile.Id );
			
			// Reload with the new id so we don't lose reference to the new id
			GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData( serverfile.Id );
			
			// A positive DataId from the server clears the local DataId to -1.
			if(serverfile.DataId>0)
			{
				//Fix if  we can't hash due to unresolved 502 prior to previous client version
				fileData.DataId=-1;
			}
			
			// If this is a file rehash the contents if our last action is not a upload change
			if( _file.Type != FileType.Folder ) 
			{
				// Fix for online only mode loosing changes
				if( !fileData.ChangeLogContains( ChangeType.Duplicate ) && fileData.ChangeLogContains( ChangeType.Contents ) && String.IsNullOrEmpty(fileData.Hash))
				{
					LogEvent("Requeuing hash as id has changed");
					
					FileContentsChangeObject hash = new FileContentsChangeObject( _usersession, 
					                                                             fileData.Id, fileData.Path );
					
					Transmit( new SyncItem(hash) );
				}
				else if( fileData.ChangeLogContains( ChangeType.Upload ) )
				{
					LogEvent("Requeuing hash as id has changed");
					
					DirectUploadChangeObject hash = new DirectUploadChangeObject( _usersession, 
					                                                             fileData.Id, fileData.Path );
					Transmit( new SyncItem(hash) );					
				}
				else if( fileData.ChangeLogContains( ChangeType.Duplicate ) )
				{
					LogEvent("Queuing Duplicate");
					Transmit( new SyncItem(new FileDuplicateObject ( _usersession, 
					                                                fileData.Id, fileData.Path ) ));
				}
			}
			
			// Finally update the remote properties
			fileData.RowVersion = (byte[])serverfile.RowVersion.Clone();
			fileData.ShareId = serverfile.ShareId;
			fileData.ShareType = serverfile.ShareType;
			
			foreach( Change checkcl in _changelog )
			{
				// Only structural changes are marked processed here; Contents, Duplicate and
				// Upload stay pending for their own jobs.
				if( checkcl.Type != ChangeType.Contents && checkcl.Type != ChangeType.Duplicate && checkcl.Type != ChangeType.Upload )
				{
					// Don't mark for update if there are more than 1 changes to process
					fileData.MarkChangeLogDirty();
					checkcl.Processed = true;
				}
			}
			
			_usersession.MetadataHandler.SaveFileData( fileData );

			return true;
		}
		
		private bool FileInserted( Message msg )
		{
			// Insert the new item and refresh local objects
			File serverfile = new File( msg.Data[ 0 ] );
			
			LogEvent( "FileInserted() begin id {0}. Name \"{1}\"...", serverfile.Id, serverfile.Name );
			
			// Loaded by the server id, which must already exist locally; a null here would throw.
			GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData( serverfile.Id );

			fileData.RowVersion = (byte[])serverfile.RowVersion.Clone();
			fileData.ShareId = serverfile.ShareId;
			fileData.ShareType = serverfile.ShareType;
			
			foreach( Change checkcl in _changelog )
			{
				if( checkcl.Type != ChangeType.Contents && checkcl.Type != ChangeType.Duplicate && checkcl.Type != ChangeType.Upload )
				{
					// Don't mark for update if there are more than 1 changes to process
					fileData.MarkChangeLogDirty();
					checkcl.Processed = true;
				}
			}
			
			_usersession.MetadataHandler.SaveFileData( fileData );
			
			LogEvent( "FileInserted() done id {0}. Name \"{1}\"", serverfile.Id, serverfile.Name );
			
			return true;
		}
		
		private bool ParentNotFound( Message msg )
		{
			//Message Handler 
			LogEvent( "ParentNotFound()" );

			//Double-Check! New method as _fileid may not match _file.Id
			//NOTE: reset file object if file has been deleted
			_file = BuildFileItem( _fileid ); 
			if(_file == null || _file.DeletedDate != DateTime.MinValue)
			{
				LogEvent("ID {0} has been deleted, exiting", _fileid);
				return true;
			}
			
			// The server may or may not send its version of the parent; a missing one is passed on
			// as null.
			File serverparent = ( msg.Data.Length > 0 ) ? new File( msg.Data[ 0 ] ) : null;

			ParentNotFound(serverparent, _fileid);
			
			_message = null;
			// The job is requeued so it retries once the parent has been dealt with.
			ReQueue();
			
			return true;
		}

		/// <summary>
		/// Gives the local item a new random id so it no longer clashes with a server item of
		/// another type, then retries as a new create.
		/// </summary>
		private void ChangeId(GardaliaFileData local)
		{

			LogEvent("Server item has the same id but a different type, changing id");
			
			local.Id = Guid.NewGuid().ToString("N");
			_usersession.MetadataHandler.UpdateFileId( _fileid, local.Id );
			_usersession.MetadataHandler.SaveFileData(local);
			_fileid = local.Id;
			
			_message = null;
			
			ReQueue();
		}
		
		private bool TakeOverItem( GardaliaFileData fileData, GardaliaFileData existingFileData, File serverFile )
		{
			// A duplicate cannot claim a deleted server id because it has no content of its own,
			// so it is inserted as a new item instead.
			if( serverFile.DeletedDate != DateTime.MinValue && fileData.Duplicate )
			{
				LogEvent( "Cannot take over an id with a duplicate file" );
				return FileNotFound();
			}
			if( serverFile.DeletedDate == DateTime.MinValue && fileData.Duplicate )
			{
				LogEvent( "Cannot create a duplicate when a file already exists" );
				
				SyncObject sync = ( serverFile.Type != FileType.File ) ?
							(SyncObject)new DownSyncFolderUpdateObject( _usersession, new FileId( serverFile.Id, serverFile.Backup ) ):
								new DownSyncFileUpdateObject( _usersession, new FileId( serverFile.Id, serverFile.Backup ) );
						
                if( !Morph( sync,  new Message(MessageCode.FileDetails, serverFile ) ) )
				    Transmit( new SyncItem(sync), true );
				
				return true;
			}
			// Claim the remote item and force an update of server item
            bool safe = true;
			LogEvent("files[0].Type == _file.Type ({0})", _file.Type);
			// The local item adopts the server id, time, row version and client id so the server
			// accepts the update as a continuation of its own item.
			_file.Id = serverFile.Id;
			_file.UpdateTime = serverFile.UpdateTime;
			_file.RowVersion = (byte[])serverFile.RowVersion.Clone();
			_file.DeletedDate = DateTime.MinValue; // Might not have been deleted in our world but undelete anyway
			_file.UpdatedByClientId = serverFile.UpdatedByClientId; // Update to the old client id to avoid a don't overwrite changes msg			
			// If the server item has data and the local record is missing or has another row
			// version, the safe update code is sent so local content is not taken as matching.
			if(serverFile.DataId>0 && serverFile.DeletedDate == DateTime.MinValue) //Checks that the file should not have contents, error if so
				//File should have content, check rowversion matches existing local
				if(existingFileData==null || !GardaliaFileData.RowVersionsMatch(existingFileData.RowVersion, serverFile.RowVersion))
				{
					//We have a file without contents where the file has really changed change behaviour
					//Will force a duplicate as local file will go to conflict
					safe=false;
				}
			LogEvent( "Sending UpdateFileDetails message" );
			_message = new Message( (safe) ? MessageCode.UpdateFileDetails : MessageCode.UpdateFileDetailsSafe, 
			                       new Interfaces.ITransmittable[]{ _file } );
			
			// Returning false keeps the job active so the update message just built is sent.
			return false;
		}
		#endregion
	} 
}
