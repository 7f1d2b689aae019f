/*
 * Abstract base for download handlers: it holds the user session for subclasses, reports a fixed
 * log name, and declares what a concrete handler must provide for temporary download files,
 * partial-download state, crypto temp cleanup and moving a finished file into place. Files are
 * identified by a GardaliaFileData together with a data id.
 */
using System;
using Gardalia.Objects;
using Gardalia.Interfaces;

namespace Gardalia.Interfaces
{
    public abstract class IDownloadHandler : ILogName
    {
        protected const String LOGNAME = "DownloadHandler";
        public string LogName
        {
            get
            {
                return LOGNAME;
            }
        }

        protected IUserSession _usersession;

        public IDownloadHandler(IUserSession session)
        {
            _usersession = session;
        }

        #region Chunk size
        /// <summary>
        /// 512 * 1024 = 524288 bytes; SignaturePairs also uses it as its default block length.
        /// </summary>
        public const long CHUNK_SIZE = 512 * 1024;
        #endregion
        public abstract bool CheckMetadataExists(GardaliaFileData fileData, long dataid);
        public abstract void RetryDownload(GardaliaFileData fileData, long dataid);
        public abstract void ClearAllTemporaryFiles();
        public abstract void ClearTemporaryFiles(String id);
        public abstract String GetTempDownloadPath(GardaliaFileData fileData, long dataid);
        public abstract String GetMetaPathFromTmpPath(String tmpPath);
        /// <summary>
        /// Returns the saved resume state through out parameters; SetPartialDetails stores the same
        /// four values.
        /// </summary>
        public abstract void GetPartialDetails(GardaliaFileData fileData, long dataid, out UInt64 partialChecksum, out long position, out byte[] partialHash, out bool Encrypted);
        public abstract void SetPartialDetails(GardaliaFileData fileData, long dataid, UInt64 partialCheckum, long position, byte[] partialhash, bool Encrypted);
        public abstract void MoveFileToLive(GardaliaFileData fileData, long dataid);
        public abstract void MoveFileToLive(GardaliaFileData fileData, long dataid, bool? isEncrypted);
        public abstract void ClearFile(GardaliaFileData fileData, long dataid);
        public abstract void ClearTemporaryDecryptionFiles();
        public abstract void ClearTemporaryEncryptionFiles();
        public abstract void ClearTemporaryCryptoFilesForFile(string id);
    }
}
