/*
 * Sends a changed file or folder record to the server as UpdateFileDetails and reacts to each
 * reply the server can give. Message builds the record once from local metadata, caches it and
 * takes a snapshot of the change log. If the item turns out to be deleted locally, a delete object
 * is queued instead. A reply either finishes the item, hands it to a down-sync object, turns it
 * into a create, or clears the cached message and requeues the item so the message is rebuilt. The
 * folder, move and update classes derive from this one and change only their display text and log
 * name.
 */
using System;
using Gardalia.Communications;


namespace Gardalia.Synchronisation.LiveSync
{
	public class FileRenameObject : SyncObject
	{
		#region Fields

		private const string LOGNAME = "FileRenameObject";
		private string _fileid;
		private Communications.Message _message;
		/// <summary>
		/// Derived classes read this field for their DisplayName.
		/// </summary>
		internal Objects.File _file;
		private Objects.Change[] _changelog;

		#endregion


		#region Constructors

		public FileRenameObject(Interfaces.IUserSession session, string fileid)
			: base(session, fileid)
		{
			_fileid = fileid;
		}

		#endregion


		#region Properties

		public override Communications.Message Message
		{
			get 
			{
				if (_message == null)
				{
					_file = BuildFileItem(_fileid);

					// Returning null means nothing is sent for this item.
					if (_file == null)
						return null;

					// If the _file has been deleted, change this into
					// a delete action.
					if (_file.DeletedDate != DateTime.MinValue)
					{
						// A delete object is queued in place of this one, and the rename itself is
						// not sent.
						if (_file.Type == FileType.File)
							this.Transmit(new SyncItem(new Synchronisation.LiveSync.FileDeleteObject(_usersession, _file.Id)), true);
						else
							this.Transmit(new SyncItem(new Synchronisation.LiveSync.FolderDeleteObject(_usersession, _file.Id)), true);

						return null;
					}
					// Array.Clone copies only the array, so the snapshot holds the same Change
					// objects as the loaded metadata. Changes logged after this point are not in
					// it.
					_changelog = (Objects.Change[])_usersession.MetadataHandler.LoadFileData(_fileid).ChangeLog.Clone();

					_message = new Communications.Message(Communications.MessageCode.UpdateFileDetails, _file);
				}
				return _message;
			}
		}

		public override SyncDirection Direction
		{
			get { return SyncDirection.Up; }
		}

		public override string DisplayName
		{
			get 
			{
				return _file != null 
					? String.Format(GetResourceString("Sync_RenamingFile", "Renaming file '{0}'"), _file.Name)
					: null;
			}
		}

		public override string LogName
		{
			get { return LOGNAME; }
		}
		// for debugistical reasons
		~FileRenameObject()
		{
			_fileid		= null;
			_message	= null;
			_file		= null;
			_changelog	= null;
		}

		#endregion


		#region Methods

		public override bool TransmissionComplete(Communications.Message msg)
		{
			base.TransmissionComplete(msg);

			// Handle the data from the transmission here.
			switch (msg.Code)
			{
				case MessageCode.FileDetailsUpdated:
					FileDetailsUpdated(msg);
					break;

				case MessageCode.FileChanged:
					return FileChanged(msg);

				case MessageCode.ParentNotFound:
					return ParentNotFound(msg);

				case MessageCode.FileExists:
					return FileExists(msg);

				case MessageCode.FileNotFound:
					return FileNotFound();

				// Instead of being retried, the item is handed to a down-sync delete for the same
				// id.
				case MessageCode.CannotUndeleteFile:
					if (_file.Type == FileType.File)
						this.Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFileDeleteObject(_usersession, new Objects.FileId(_fileid, IsBackup))));
					else
						this.Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFolderDeleteObject(_usersession, new Objects.FileId(_fileid, IsBackup))));
					return true;

				case MessageCode.InvalidParent:
					if (_file.Type == FileType.File)
						this.Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFileUpdateObject(_usersession, new Objects.FileId(_fileid, IsBackup))), true);
					else
						this.Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFolderUpdateObject(_usersession, new Objects.FileId(_fileid, IsBackup))), true);
					return true;

				default:
					// Clearing the cached message makes the requeued item rebuild it from current
					// metadata on its next send.
					_message = null;
					LogEvent(msg);
					ReQueue();
					break;
			}
			return true;
		}

		public override void TransmissionFail(FailureReason reason, string message)
		{
			// The same reset happens on a transport failure, so any retry sends fresh data.
			_message = null;

			base.TransmissionFail(reason, message);
		}


		private bool FileChanged(Communications.Message msg)
		{
			LogEvent("FileChanged()");

			Objects.File identifier = msg.Data.Length <= 0 ? null : new Objects.File(msg.Data[0]);

			SyncObject so;
			if (_file.Type != FileType.File)
				so = new Synchronisation.DownSync.DownSyncFolderUpdateObject(_usersession, new Objects.FileId(_fileid, IsBackup));
			else
				so = new Synchronisation.DownSync.DownSyncFileUpdateObject(_usersession, new Objects.FileId(_fileid, IsBackup));

			// When the reply carries the server's record, this object is morphed into the
			// down-sync update using that record. If there is no record, or Morph returns false,
			// the update is queued as a separate item.
			if (identifier == null 
				|| !Morph(so, new Communications.Message(Communications.MessageCode.FileDetails, identifier)))
			{
				Transmit(new SyncItem(so));
			}

			return true;
		}


		private bool FileExists(Communications.Message msg)
		{
			LogEvent("FileExists()");

			Objects.File identifier = msg.Data.Length <= 0 ? null : new Objects.File(msg.Data[0]);
			SyncObject so;
			// Unlike FileChanged, the update targets the id of the existing server item when the
			// reply names one, and otherwise this item's id.
			if (_file.Type != FileType.File)
				so = new Synchronisation.DownSync.DownSyncFolderUpdateObject(_usersession, new Objects.FileId(identifier != null ? identifier.Id : _fileid, IsBackup));
			else
				so = new Synchronisation.DownSync.DownSyncFileUpdateObject(_usersession, new Objects.FileId(identifier != null ? identifier.Id : _fileid, IsBackup));

			if (identifier == null 
				|| !Morph(so, new Communications.Message(Communications.MessageCode.FileDetails, identifier)))
			{
				Transmit(new SyncItem(so));
			}
			
			return true;
		}


		private bool ParentNotFound(Communications.Message msg)
		{
			LogEvent("ParentNotFound()");

			_file = BuildFileItem(_fileid);
			// If the item has been deleted in the meantime, nothing is retried.
			if (_file == null || _file.DeletedDate != DateTime.MinValue)
			{
				LogEvent("ID {0} has been deleted, exiting", _fileid);
				return true;
			}

			Objects.File identifier = msg.Data.Length <= 0 ? null : new Objects.File(msg.Data[0]);
			// The inherited overload deals with the missing parent, and then this object is reset
			// and requeued.
			ParentNotFound(identifier, _fileid);

			_message = null;
			ReQueue();
			return true;
		}


		private void FileDetailsUpdated(Communications.Message msg)
		{
			Objects.File identifier = new Objects.File(msg.Data[0]);
			LogEvent("FileDetailsUpdated() id {0}. Name \"{1}\"", identifier.Id, identifier.Name);

			try
			{
				Objects.GardaliaFileData filedata = _usersession.MetadataHandler.LoadFileData(identifier.Id);

				if (filedata == null || filedata.Deleted)
					return;

				filedata.RowVersion = (byte[])identifier.RowVersion.Clone();

				// Go through the changelog that we stored,
				// and mark entries as processed that aren't a
				// contents or duplicate change.

				// This is to ensure that we don't process them again.
				foreach (Objects.Change change in _changelog)
				{
					// Every change other than Contents, Duplicate and Upload is marked processed,
					// and those three stay pending. For a snapshot of [Rename, Contents], only
					// Rename is marked.
					if (change.Type != ChangeType.Contents
						&& change.Type != ChangeType.Duplicate
						&& change.Type != ChangeType.Upload)
					{
						filedata.MarkChangeLogDirty();
						change.Processed = true;
					}

				}
				_usersession.MetadataHandler.SaveFileData(filedata);
			}
			catch (Exceptions.FileNotFoundException)
			{
				LogEvent("FileNotFoundException in rename for {0} in {1}", identifier.Name, identifier.ParentId);
			}
		}

		
		private bool FileNotFound()
		{
			LogEvent("FileNotFound, Queuing a Create sync object");

			// A missing server item turns the rename into a create of the same id.
			if (_file.Type == FileType.File)
				Transmit(new SyncItem(new FileCreateObject(_usersession, _file.Id)), true);
			else
				Transmit(new SyncItem(new FolderCreateObject(_usersession, _file.Id)), true);

			return true;
		}

		#endregion
	}
}
