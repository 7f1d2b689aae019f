/*
 * Carries the result of one file download as a plain bag of settable values (the file, its total
 * size, a message and an error flag), with no checks or logic of its own.
 */
using static RestoreUI.Common;

namespace RestoreUI
{
    public class FileDownloadCompleteEventArgs
    {
        private File file;
        private long totalFileSize;
        private string message;
        /// <summary>
        /// Left unset, isError is false, so a new instance reads as a success until a sender sets
        /// it.
        /// </summary>
        private bool isError;

        public File File
        {
            get
            {
                return this.file;
            }
            set
            {
                this.file = value;
            }
        }

        public long TotalFileSize
        {
            get
            {
                return this.totalFileSize;
            }
            set
            {
                this.totalFileSize = value;
            }
        }

        public string Message
        {
            get
            {
                return this.message;
            }
            set
            {
                this.message = value;
            }
        }

        public bool IsError
        {
            get
            {
                return this.isError;
            }
            set
            {
                this.isError = value;
            }
        }
    }
}
