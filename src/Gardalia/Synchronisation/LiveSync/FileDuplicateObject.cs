/*
 * Asks the server to create a duplicate of an existing item, using the first Duplicate change in
 * the local metadata, whose OldName holds the id of the original. The Message getter builds the
 * request lazily and caches it in _message; failures and several responses clear it so the next
 * dispatch rebuilds it from current metadata. Not-found responses fetch the original's details,
 * then delete the duplicate locally, queue a create for the original or the duplicate ahead of a
 * requeue, or just finish. A successful update removes the Duplicate change.
 */
using System;

using Gardalia.Synchronisation.DownSync;
using Gardalia.Interfaces;


using Gardalia.Communications;
using Gardalia.Objects;


namespace Gardalia.Synchronisation.LiveSync
{
	public class FileDuplicateObject : SyncObject
	{
		private const string LOGNAME = "FileDuplicateObject";
		
		#region Members
		
		private GardaliaFileData _filedata;		
		private Message _message;
		
		private string _id;
		private string _path;
		/// <summary>
		/// Id of the original item, taken from the Duplicate change's OldName; the response
		/// handlers query the server with it, so they rely on Message having been built first.
		/// </summary>
		string _oldfileid;
		string _displayname;
		#endregion
		#region Public Properties
		public FileDuplicateObject( Interfaces.IUserSession session, string id, string path ) : base( session, id )
		{
			_id = id;
			_path = path;
			_usersession.LogEvent( this, "Queuing FileDuplicateObject for " + id );
			_displayname = GetResourceString( "FileDuplicateObject_DisplayName", "Creating duplicate item" );
		}
		
		public override SyncDirection	Direction
		{
			get
			{										
				return SyncDirection.Up;
			}
		}
		
		public override string DisplayName
		{
			get
			{										
				return _displayname;					
			}			
		}
		
		public override Message Message
		{			
			get
			{
				if( _message == null )
				{
					if( _id == null ) { LogEvent( "_id was null!" ); return null; }
					
					_filedata = _usersession.MetadataHandler.LoadFileData( _id );
					// Falls back to a path lookup when no metadata exists under the queued id, so
					// an item whose id has since changed can still be found at the same path.
					if( _filedata == null && _path != null ) _filedata = _usersession.MetadataHandler.GetFileDataByPath( _path );
					
					if( _filedata == null || _filedata.Deleted ) return null;
					
					Change duplicatecl = _filedata.FindFirstChangeType( ChangeType.Duplicate );
					if( duplicatecl == null ) return null;
					// An empty OldName leaves nothing to duplicate from, so that change is dropped
					// and saved, and the object requeues to pick up any further Duplicate change
					// instead of sending.
					if( String.IsNullOrEmpty(duplicatecl.OldName) )
					{
						LogEvent( "DuplicateChange details were null" );
						
						_filedata.RemoveFirstChangeType( ChangeType.Duplicate );
						_usersession.MetadataHandler.SaveFileData( _filedata );
						ReQueue(); return null;
					}
					
					_oldfileid = duplicatecl.OldName;
					
					_message = new Message( MessageCode.DuplicateFile, 
					                       new Interfaces.ITransmittable[]{ new DuplicateFile(_filedata.Id, _filedata.ParentId, _filedata.FileName, _oldfileid ) } );
				}
				
				return _message;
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
		public override bool TransmissionComplete( Message msg )
		{
			base.TransmissionComplete(msg);
			
			switch( msg.Code )
			{
			case MessageCode.FileNotFound:
				return FileNotFound();
			case MessageCode.FileDetailsUpdated:
				return FileDetailsUpdated( msg );
			case MessageCode.DataNotFound:
				return DataNotFound();
			}
			
			// Any other response code discards the cached request so the requeued attempt rebuilds
			// it from current metadata.
			_message = null;
			LogEvent( "Unhandled response {0}", msg.Code );
			ReQueue(); return true;
		}
		
		///<summary>
		/// Invoked when a transfer fails, allows the object to interrupt the dispatch cycle in order to requeue.
		/// <param name="reason">Reason for failure</param>
		/// <param name="message">Failure description</param>
		/// </summary>
		public override void TransmissionFail( FailureReason reason, string message )
		{
			_message=null;
			base.TransmissionFail( reason, message );
		}
		#endregion
		#region Private Methods
		bool DataNotFound()
		{
			// The server lacks data for the copy, so the original's own details are fetched
			// synchronously to decide whether it still exists.
			Message response = GetAdditionalData( new Message(MessageCode.GetFileDetails,
                                                              					new FileId(_oldfileid, IsBackup)));
			
			// Response will be null if there has been an unexpected error
			if( response!=null && response.Code==MessageCode.FileDetails )
			{
				File filedetails = new File( response.Data[ 0 ] );
				
				if( filedetails.DeletedDate != DateTime.MinValue )
				{
					DeleteFile();
					return true;
				}
				
				// An original that is not deleted is taken to be still uploading its contents, so
				// the object finishes without requeuing.
				LogEvent("File has not been uploaded yet, returning true");
				
				return true;
			}
			else
			{
				LogEvent("Unknown error retrieving file details for old fileid - {0}", _oldfileid);
				ReQueue();
				return true;
			}
		}
		
		bool FileNotFound()
		{
			
			// Might not be uploaded yet, reset sendcount, requeue and wait or duplicate might be on the way.
			Message response = GetAdditionalData( new Message(MessageCode.GetFileDetails, 
                                                              					new FileId(	_oldfileid, IsBackup)));
			
			// Response will be null if there has been an unexpected error
			if( response != null && response.Code != MessageCode.Error )
			{
				// FileNotFound for the original means it is not on the server either; the outcome
				// then depends on whether it is still present locally.
				if( response.Code == MessageCode.FileNotFound )
				{
					GardaliaFileData filedata = _usersession.MetadataHandler.LoadFileData( _oldfileid );
					// What if something has gone horribly wrong and filedata is null? Can this happen, are ids recycled?
					if( filedata == null || filedata.Deleted )
					{
						// Original file data has been deleted, original file was never created, cry(!), delete duplicate
						LogEvent("Unable to duplicate file as original file was not created");
						
						GardaliaFileData dupedata = _usersession.MetadataHandler.LoadFileData(_filedata.Id);
						if( dupedata == null || dupedata.Deleted)
						{
							LogEvent( "File already deleted" );
							
							return true;
						}
						else
						{
							DeleteFile();
							
							return true;
						}
					}
					else
					{
						LogEvent("Original file not created yet");
						
						// The original is queued for creation and this object requeued behind it,
						// with its request cleared so OldName is read again on retry.
						Transmit( new SyncItem (new FileCreateObject( _usersession, _oldfileid ) ) );
						ReQueue();
						
						_message=null;
						return true;
					}
				}
				else
				{
					// Any other non-error answer means the original is known to the server, so the
					// missing item is the duplicate itself and its create is queued first.
					GardaliaFileData dupedata = _usersession.MetadataHandler.LoadFileData(_filedata.Id);
					if( dupedata == null || dupedata.Deleted)
					{
						LogEvent( "Duplicate has been deleted, ignoring" );
						
						return true;
					}
					
					LogEvent( "Duplicate not created yet" );
					
					Transmit( new SyncItem (new FileCreateObject( _usersession, dupedata.Id ) ) );
					
					ReQueue();
					
					return true;
				}
			}
			else
			{
				// A null or Error response leaves the original's state unknown, so the attempt is
				// retried with a fresh send count and a rebuilt request.
				LogEvent( "Unknown response, response was " + ( ( response != null ) ? response.Code.ToString() : "null" ) );
				ResetSendCount();
				ReQueue();
				_message=null;
				return true;
			}
		}
		
		bool FileDetailsUpdated( Message msg )
		{
			File file= new File( msg.Data[ 0 ] );
			
			// The Duplicate change is only removed when metadata for the id the server returned
			// exists and is not deleted.
			GardaliaFileData filedata = _usersession.MetadataHandler.LoadFileData(file.Id);
			if( filedata != null && !filedata.Deleted )
				RemoveFirstChangeType( file, ChangeType.Duplicate );
			
			return true;
		}
		
		void DeleteFile()
		{
			// Reloads the duplicate by its queued id rather than trusting _filedata, so nothing
			// happens if it is already deleted; the notification still takes its name from
			// _filedata.
			GardaliaFileData dupe = _usersession.MetadataHandler.LoadFileData( _id );
			if( dupe == null || dupe.Deleted )
				return;
			
			_usersession.ShowNotification( String.Format(GetResourceString( "FileDuplicateObject_FileDeleted",
			                                                               "Original file data for a duplicate online only file has been removed, deleting duplicate item - {0}"),_filedata.FileName), 
			                              ToolTipIcon.Warning);
			
			LogEvent( "Original file {0} has been deleted, deleting duplicate {1}", _oldfileid, _id );

		  	// A failure to log the Remove change is only logged, so the calling response handler
		  	// still returns true.
		  	try
		  	{
		  		// Destroying duplicate file
                // Removing change ensures we aren't too concerened about potential fallout.
                _usersession.MetadataHandler.LogChange(dupe, ChangeType.Remove);
		  	}
		  	catch( Exception ex )
		  	{
		  		LogEvent( ex.ToString() );
		  	}
		}
		#endregion
	}
}
