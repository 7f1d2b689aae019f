/*
 * Deletes a file or folder on the server after checking its current state there. Message first
 * asks for the item's details. FileDetails stops if the server already marks the item deleted or
 * if local metadata shows its data was recreated; otherwise it asks for a folder's children or
 * deletes a file outright. SubItems sends one ForceDeleteObject for each live child and requeues
 * this folder until none remain, then deletes it. A FileDeleted reply removes the local metadata.
 */
using System;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Synchronisation
{
    public class ForceDeleteObject : SyncObject
    {
        private const string LOGNAME = "ForceDeleteObject";

        private Message _message;
        private File _file;
        private string _fileid;

        public ForceDeleteObject(IUserSession session, string fileid)
            : base(session, fileid)
        {
            _fileid = fileid;
        }

        public override Message Message
        {
            get
            {
                // Built lazily from _fileid, and rebuilt here after TransmissionFail clears it, so
                // a failed step restarts with the details request.
                if (_message == null)
                    _message = new Message(MessageCode.GetFileDetails, new ITransmittable[] { new FileId(_fileid, IsBackup) });
                return _message;
            }
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }

        public override string DisplayName
        {
            get
            {
                // Null until FileDetails has stored the server record.
                return _file != null
                    ? string.Format(GetResourceString("Sync_DeletingFile", "Deleting file '{0}'"), _file.Name)
                    : null;
            }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.FileDetails:
                    return FileDetails(msg);
                case MessageCode.SubItems:
                    return SubItems(msg);
                case MessageCode.FileDeleted:
                    try
                    {
                        // Errors while removing local metadata are swallowed, so this reply still
                        // ends with true.
                        _usersession.MetadataHandler.DeleteFileMetaData(UniqueIdentifier, true, false);
                    }
                    catch
                    {
                    }
                    return true;
            }
            return true;
        }

        public override void TransmissionFail(FailureReason reason, string message)
        {
            _message = null;
            base.TransmissionFail(reason, message);
        }

        private bool SubItems(Message msg)
        {
            File[] files = new File[msg.Data.Length];
            int index = 0;
            foreach (byte[] data in msg.Data)
                files[index++] = new File(data);

            bool allDeleted = true;
            bool transmitted = false;
            foreach (File file in files)
            {
                // A DeletedDate other than DateTime.MinValue marks a child the server has already
                // deleted.
                if (file.DeletedDate != DateTime.MinValue)
                    continue;
                allDeleted = false;
                Transmit(new SyncItem(new ForceDeleteObject(_usersession, file.Id)));
                transmitted = true;
            }

            // Also taken when the server lists no children, so an empty folder is deleted straight
            // away.
            if (allDeleted)
            {
                _message = new Message(MessageCode.DeleteFile, new ITransmittable[] { _file });
                return false;
            }

            if (transmitted)
            {
                // Some children were sent off for deletion, so the folder is checked again from
                // its details later instead of being deleted now.
                _message = new Message(MessageCode.GetFileDetails, new ITransmittable[] { new FileId(_file.Id, _file.Backup) });
                ReQueue();
            }
            return true;
        }

        private bool FileDetails(Message msg)
        {
            File file = new File(msg.Data[0]);
            // Already deleted on the server, so there is nothing to do.
            if (file.DeletedDate != DateTime.MinValue)
                return true;

            _file = file;
            GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(file.Id);
            // Local data that exists and is not marked deleted means the file was recreated, so
            // the server copy is left alone.
            if (fileData != null && !fileData.Deleted)
            {
                LogEvent("File data has been recreated for {0}, exiting", file.Id);
                return true;
            }

            DetailsRetrieved();
            _message = _file.Type != FileType.File
                ? new Message(MessageCode.GetSubItems, new ITransmittable[] { file })
                : new Message(MessageCode.DeleteFile, new ITransmittable[] { file });
            return false;
        }
    }
}
