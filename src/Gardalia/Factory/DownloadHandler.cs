/*
 * Manages the temporary files that let a download resume and be installed. Partial data for a file
 * id and data id lives under $LDBACK$, paired with a .dldata sidecar holding a packed DownloadData
 * record of position, partial checksum, partial hash and encryption flag. SetPartialDetails writes
 * the sidecar, and GetPartialDetails reads it back after making the pair agree. MoveFileToLive
 * installs a finished download under the metadata handler's lock and records its encryption state.
 * The other methods delete leftovers in $LDTMP$: all of them, those of one file id, or those with
 * an .enc or .dec extension.
 */
using System;
using Gardalia.Interfaces;
using System.IO;
using Gardalia.Objects;
using File = System.IO.File;

namespace Gardalia.Factory
{
    public class DownloadHandler : IDownloadHandler
    {
        public DownloadHandler(IUserSession session)
            : base(session)
        {
        }

        /// <summary>
        /// True when the sidecar exists, whether or not the partial data does.
        /// </summary>
        public override bool CheckMetadataExists(GardaliaFileData fileData, Int64 dataid)
        {
            string dlPath = GetTempDownloadPath(fileData, dataid);
            string metaPath = GetMetaPathFromTmpPath(dlPath);
            return File.Exists(metaPath);
        }

        /// <summary>
        /// Deleting both the data and the sidecar makes the next attempt start from the beginning.
        /// </summary>
        public override void RetryDownload(GardaliaFileData fileData, Int64 dataid)
        {
            string dlPath = GetTempDownloadPath(fileData, dataid);
            string metaPath = GetMetaPathFromTmpPath(dlPath);

            if (File.Exists(dlPath))
                File.Delete(dlPath);
            if (File.Exists(metaPath))
                File.Delete(metaPath);
        }

        public override void ClearAllTemporaryFiles()
        {
            // An empty id makes the filter a bare wildcard, so every file in $LDTMP$ is removed.
            ClearTemporaryFiles(string.Empty);
        }

        /// <summary>
        /// Matches every name that starts with id, including names of other ids that share that
        /// prefix; a failed delete is logged and the rest continue.
        /// </summary>
        public override void ClearTemporaryFiles(string id)
        {
            string path = Path.Combine(_usersession.MetadataHandler.BasePath, "$LDTMP$");
            string filter = id + "*";
            String[] files = Directory.GetFiles(path, filter);

            foreach (string file in files)
            {
                _usersession.LogEvent(this, "Removing temp file " + Path.GetFileName(file));
                try
                {
                    System.IO.File.Delete(file);
                }
                catch (Exception x)
                {
                    _usersession.LogEvent(this, "Error deleting file\r\n" + x.ToString());
                }
            }
        }

        /// <summary>
        /// Id and data id are joined with no separator: id "ab" with data id 12 gives "ab12".
        /// </summary>
        public override string GetTempDownloadPath(GardaliaFileData fileData, Int64 dataid)
        {
            return Path.Combine(Path.Combine(_usersession.MetadataHandler.BasePath, "$LDBACK$"), string.Format("{0}{1}", fileData.Id, dataid));
        }

        public override string GetMetaPathFromTmpPath(string tmpPath)
        {
            return tmpPath + ".dldata";
        }

        /// <summary>
        /// The zero and empty defaults tell the caller to start over.
        /// </summary>
        public override void GetPartialDetails(GardaliaFileData fileData, Int64 dataid, out UInt64 partialChecksum, out Int64 position, out byte[] partialHash, out bool Encrypted)
        {

            position = 0;
            partialChecksum = 0;
            partialHash = new byte[] { };
            Encrypted = false;

            string tmpPath = GetTempDownloadPath(fileData, dataid);
            string metaPath = GetMetaPathFromTmpPath(tmpPath);

            byte[] buffer = new byte[1024];

            FileInfo tmpMeta = new FileInfo(tmpPath);
            FileInfo metaMeta = new FileInfo(metaPath);

            // When only one of the pair exists, it is deleted, so a lone data file or sidecar
            // never drives a resume.
            if (!tmpMeta.Exists)
            {
                if (metaMeta.Exists)
                    metaMeta.Delete();
            }
            else if (!metaMeta.Exists)
            {
                if (tmpMeta.Exists)
                    tmpMeta.Delete();
            }
            else
            {
                // Reads up to 1024 bytes, and DownloadData is parsed from the whole buffer.
                using (FileStream fs = new FileStream(metaPath, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length))
                {
                    fs.Read(buffer, 0, buffer.Length);
                    fs.Close();
                }

                DownloadData data = new DownloadData(buffer);

                // Data shorter than the recorded position cannot be resumed, so both files are
                // removed and the defaults returned.
                if (tmpMeta.Length < data.Position)
                {
                    if (tmpMeta.Exists)
                        tmpMeta.Delete();

                    metaMeta.Delete();
                }
                else
                {
                    // Bytes past the checkpoint are cut off so the resume starts exactly at it:
                    // position 4096 with a 5000-byte file leaves 4096 bytes.
                    if (tmpMeta.Length > data.Position)
                    {
                        using (FileStream fs = new FileStream(tmpPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                            fs.SetLength(data.Position);
                            fs.Flush();
                            fs.Close();
                        }
                    }

                    partialChecksum = data.PartialChecksum;
                    partialHash = data.PartialHash;
                    position = data.Position;
                    Encrypted = data.Encrypted;
                }
            }
        }

        /// <summary>
        /// Replaces the sidecar with a fresh record and leaves the partial data untouched.
        /// </summary>
        public override void SetPartialDetails(GardaliaFileData fileData, Int64 dataid, ulong partialCheckum, long position, byte[] partialHash, bool Encrypted)
        {
            string tmpPath = GetTempDownloadPath(fileData, dataid);
            string metaPath = GetMetaPathFromTmpPath(tmpPath);

            if (File.Exists(metaPath)) File.Delete(metaPath);

            DownloadData data = new DownloadData();
            data.DataId = fileData.DataId;
            data.FileId = fileData.Id;
            data.PartialChecksum = partialCheckum;
            data.PartialHash = partialHash;
            data.Position = position;
            data.Encrypted = Encrypted;

            byte[] bytes = data.Pack();

            using (FileStream fs = new FileStream(metaPath, FileMode.Create, FileAccess.Write, FileShare.Read, 1024))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush();
                fs.Close();
            }
        }

        public override void MoveFileToLive(GardaliaFileData fileData, Int64 dataid)
        {
            MoveFileToLive(fileData, dataid, null);
        }

        /// <summary>
        /// A null isEncrypted takes the flag from the sidecar, which must then exist; otherwise the
        /// given value is used.
        /// </summary>
        public override void MoveFileToLive(GardaliaFileData fileData, Int64 dataid, bool? isEncrypted)
        {
            // The reload, the move and the metadata save all happen inside one locked section.
            _usersession.MetadataHandler.EnterLockedSection();

            try
            {
                // Reloading reveals a deletion made since the download began; a missing or deleted
                // file returns early and leaves its temp files in place.
                fileData = _usersession.MetadataHandler.LoadFileData(fileData.Id);

                if (fileData == null || fileData.Deleted)
                    return;

                string livePath = fileData.FullDataPath;
                string tmpPath = GetTempDownloadPath(fileData, dataid);
                string metaPath = GetMetaPathFromTmpPath(tmpPath);

                if (!Directory.Exists(Path.GetDirectoryName(livePath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(livePath));

                if (isEncrypted == null)
                {
                    byte[] buffer = new byte[1024];
                    using (FileStream fs = new FileStream(metaPath, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length))
                    {
                        fs.Read(buffer, 0, buffer.Length);
                        fs.Close();
                    }

                    DownloadData data = new DownloadData(buffer);

                    fileData.Encryption = data.Encrypted ? 1 : 0;
                } else
                    fileData.Encryption = isEncrypted.Value ? 1 : 0;

                // This throws before the live file is deleted, so a missing download leaves the
                // old data intact.
                if (!File.Exists(tmpPath))
                    throw new FileNotFoundException("Downloaded file not found", tmpPath);

                // The old file goes first because File.Move does not overwrite an existing target.
                if (File.Exists(livePath))
                {
                    File.Delete(livePath);
                }

                File.Move(tmpPath, livePath);

                _usersession.MetadataHandler.SaveFileDataReal(fileData);

                if (File.Exists(metaPath))
                    File.Delete(metaPath);


                // Also removes $LDTMP$ files whose names start with this id, crypto outputs
                // included.
                ClearTemporaryFiles(fileData.Id);
            }
            finally
            {
                _usersession.MetadataHandler.LeaveLockedSection();
            }
        }

        /// <summary>
        /// Truncates the partial data to zero, creating it if absent; the sidecar is left as is.
        /// </summary>
        public override void ClearFile(GardaliaFileData fileData, Int64 dataid)
        {
            string tmpPath = GetTempDownloadPath(fileData, dataid);
            using (FileStream fs = new FileStream(tmpPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                fs.SetLength(0);
                fs.Flush();
                fs.Close();
            }
        }

        /// <summary>
        /// Deletes every .dec output in $LDTMP$; the crypto worker calls this before it starts
        /// encrypting, and a failed delete is only logged.
        /// </summary>
        public override void ClearTemporaryDecryptionFiles()
        {
            string path = Path.Combine(_usersession.MetadataHandler.BasePath, "$LDTMP$");
            string[] files = Directory.GetFiles(path, "*.dec");

            foreach (string file in files)
            {
                try
                {
                    System.IO.File.Delete(file);
                }
                catch (Exception x)
                {
                    _usersession.LogEvent(this, "Error deleting file\r\n" + x.ToString());
                }
            }
        }

        public override void ClearTemporaryEncryptionFiles()
        {
            string path = Path.Combine(_usersession.MetadataHandler.BasePath, "$LDTMP$");
            string[] files = Directory.GetFiles(path, "*.enc");

            foreach (string file in files)
            {
                try
                {
                    System.IO.File.Delete(file);
                }
                catch (Exception x)
                {
                    _usersession.LogEvent(this, "Error deleting file\r\n" + x.ToString());
                }
            }
        }

        /// <summary>
        /// The dot in the filter limits matches to names such as id.enc and id.dec, unlike the
        /// prefix match in ClearTemporaryFiles.
        /// </summary>
        public override void ClearTemporaryCryptoFilesForFile(string id)
        {
            string path = Path.Combine(_usersession.MetadataHandler.BasePath, "$LDTMP$");
            string filter = id + ".*";
            string[] files = Directory.GetFiles(path, filter);

            foreach (string file in files)
            {
                try
                {
                    System.IO.File.Delete(file);
                }
                catch (Exception x)
                {
                    _usersession.LogEvent(this, "Error deleting file\r\n" + x.ToString());
                }
            }
        }
    }
}
