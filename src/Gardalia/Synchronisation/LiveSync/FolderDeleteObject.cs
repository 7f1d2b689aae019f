/*
 * Deletes a folder on the server once nothing under it still needs work. Message first asks the
 * server for the folder's sub-items. SubItems then either swaps the cached message for a
 * DeleteFile request, or queues the work each live child needs and requeues the folder. A
 * FileDeleted reply removes the local metadata, a FileChanged reply hands the folder to a
 * down-sync update, and any other reply resets and requeues.
 */
using System;
using Gardalia.Communications;
using Gardalia.Objects;

namespace Gardalia.Synchronisation.LiveSync
{
	public class FolderDeleteObject : SyncObject
	{
		#region Fields

		private const string LOGNAME = "FolderDeleteObject";
		private string _fileid;
		private Communications.Message _message;
		private Objects.File _file;

		#endregion


		#region Constructors

		public FolderDeleteObject(Interfaces.IUserSession session, string fileid)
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
					Objects.GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(_fileid);
					if (fileData == null)
						return null;

					_file = BuildFileItem(fileData);

					// Only a folder that is deleted locally is sent; a live folder yields null and
					// nothing is transmitted.
					if (_file == null || _file.DeletedDate == DateTime.MinValue)
						return null;

					// If the file has not synced, AND the changelog
					// contains a create change, then just delete the file here. No need
					// to transmit a message to the server. After all, it created it...
					if (!fileData.IsSynced
						&& fileData.ChangeLogContains(ChangeType.Create))
					{
						FileDeleted();
						return null;
					}
					// The folder's sub-items are fetched before any delete is requested.
					_message = new Communications.Message(Communications.MessageCode.GetSubItems, _file);
				}
				return _message;
			}
		}

		public override string DisplayName
		{
			get
			{
				return _file != null 
					? String.Format(GetResourceString("Sync_DeletingFolder", "Deleting folder '{0}'"), _file.Name)
					: null;
			}
		}

		public override SyncDirection Direction
		{
			// Backup items count as down-sync and all others as up-sync.
			get { return IsBackup ? SyncDirection.Down : SyncDirection.Up; }
		}

		public override string LogName
		{
			get { return LOGNAME; }
		}

		#endregion


		#region Methods

		public override bool TransmissionComplete(Communications.Message msg)
		{
			base.TransmissionComplete(msg);
			// Handle the data from the transmission here.
			switch (msg.Code)
			{
				case MessageCode.FileDeleted:
					return FileDeleted();

				case MessageCode.SubItems:
					return SubItems(msg);

				case MessageCode.FileChanged:
					return FolderChanged(msg);
			}

			// Any other code ends up here. The cached message is dropped, so the next attempt
			// starts again from GetSubItems.
			_message = null;
			LogEvent(msg);
			ReQueue();
			return true;
		}

		public override void TransmissionFail(FailureReason reason, string message)
		{
			_message = null;

			base.TransmissionFail(reason, message);
		}

		private bool FileDeleted()
		{
			LogEvent("FileDeleted() id {0}, Name {1}", _file.Id, _file.Name);
			
			_usersession.MetadataHandler.DeleteFileMetaData(_fileid, true);

			return true;
		}

		private bool SubItems(Communications.Message msg)
		{
			LogEvent("SubItems()");

			Objects.File[] filelist = new Objects.File[msg.Data.Length];
			int count = 0;

			foreach (byte[] data in msg.Data)
				filelist[count++] = new Objects.File(data);

			bool delete	= true;
			bool requeued = false;

			// An empty folder is deleted directly: the cached message becomes DeleteFile and the
			// method returns false, where the other paths return true.
			if (filelist.Length == 0)
			{
				LogEvent("files.Length == 0");
				_message = new Communications.Message(Communications.MessageCode.DeleteFile, _file);
				return false;
			}

			foreach (Objects.File file in filelist)
			{
				// Children already deleted on the server do not block the delete.
				if (file.DeletedDate != DateTime.MinValue)
				{
					continue;
				}
				Objects.GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(file.Id);

				// Two cases stop the scan: a child unknown locally, or one whose row version
				// differs from the local copy. In either case a down-sync create pulls the child
				// in and the folder is requeued.
				if (fileData == null)
				{
					LogEvent("File is new, cannot delete {0}", file.Name);
					if (file.Type == FileType.File)
						Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFileCreateObject(_usersession, new Gardalia.Objects.FileId(file.Id, file.Backup))));
					else
						Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFolderCreateObject(_usersession, new Gardalia.Objects.FileId(file.Id, file.Backup))));

					delete = false;
					requeued = true;
					break;
				}

				if (!Objects.GardaliaFileData.RowVersionsMatch(file.RowVersion, fileData.RowVersion))
				{
					LogEvent("File has changed on server, cannot delete {0}", file.Name);

					LogEvent("file.RowVersion = {0}, fileData.RowVersion = {1}", BitConverter.ToString(file.RowVersion, 0), BitConverter.ToString(fileData.RowVersion, 0));

					if (file.Type == FileType.File)
						Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFileCreateObject(_usersession, new Gardalia.Objects.FileId(file.Id, file.Backup))));
					else
						Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFolderCreateObject(_usersession, new Gardalia.Objects.FileId(file.Id, file.Backup))));

					delete = false;
					requeued = true;
					break;
				}

				// If the file has not been deleted on the server but has been deleted locally, queue it for deletion.
				// If it exists but has moved then queue a change request.
				if (file.DeletedDate == DateTime.MinValue)
				{
					LogEvent("Fileid {0} has not been deleted on the server yet", file.Id);
					if (fileData.Deleted)
					{
						LogEvent("File is deleted on the client, queuing delete");
						if (file.Type == FileType.File)
							Transmit(new SyncItem(new Synchronisation.LiveSync.FileDeleteObject(_usersession, file.Id)));
						else
							Transmit(new SyncItem(new Synchronisation.LiveSync.FolderDeleteObject(_usersession, file.Id)));
					}
					else
					{
						if (file.ParentId != fileData.ParentId)
						{
							LogEvent("Client item has moved, queuing update");
							if (file.Type == FileType.File)
								Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFileUpdateObject(_usersession, new Gardalia.Objects.FileId(file.Id, file.Backup))));
							else
								Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFolderUpdateObject(_usersession, new Gardalia.Objects.FileId(file.Id, file.Backup))));
						}
						else
						{
							LogEvent("Client item is not marked for deletion while deleting parent, serious error");
						}
					}
					delete = false;
					requeued = true;
				}
			}

			// delete stays true only when every child already carries a deleted date from the
			// server.
			if (delete)
			{
				LogEvent("Sending Delete");
				_message = new Communications.Message(Communications.MessageCode.DeleteFile, _file);
				return false;
			}
			else if (requeued)
			{
				_message = null;
				ReQueue();
				return true;
			}
			return true;
		}


		private bool FolderChanged(Communications.Message msg)
		{
			LogEvent("FolderChanged()");

			Objects.File identifier = msg.Data.Length <= 0 ? null : new Objects.File(msg.Data[0]);

			// Uses the same morph-or-queue step as FileRenameObject.FileChanged, always as a
			// folder update.
			SyncObject so = new Synchronisation.DownSync.DownSyncFolderUpdateObject(_usersession, new Objects.FileId(_fileid, IsBackup));

			if (identifier == null 
				|| !Morph(so, new Communications.Message(Communications.MessageCode.FileDetails, identifier)))
			{
				Transmit(new SyncItem(so));
			}

			return true;
		}

		#endregion
	}
}
