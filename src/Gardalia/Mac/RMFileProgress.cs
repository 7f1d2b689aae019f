/*
 * Writes a downloaded file to disk one chunk at a time and reports per-file progress through
 * ResponseHandler. Download events drive it: OnFileDownloadStart reports 0 percent, each
 * OnFileDownloadChunk opens the target file on its first chunk, appends that chunk's bytes and
 * sends percent and byte counts, and OnFileDownloadComplete closes the file, logs the outcome with
 * Reporter and sends a completion response. The shared Stream and IsWritable fields carry state
 * between these calls; once IsWritable is false, later chunks return early. End and
 * OnClearBrokenDownload also close the stream, and the latter deletes the partial file.
 */
using System;
using System.IO;

using RestoreUI;
using RestoreUI.Interfaces;
using RestoreUI.Utilities.Diagnostics;
using RestoreUI.Localisation;

namespace Gardalia.Mac
{
    public class RMFileProgress : IFileProgressCallback, IRestoreProgress
    {
        private int progressMin;
        private int progressMax;
		/// <summary>
		/// Marked volatile so a value set on one thread is seen by reads on another without a lock.
		/// </summary>
		private volatile bool _isAborting;
		private bool _isPaused;
        private bool AmWriting = false;
        private FileStream Stream = null;
        private bool IsWritable = true;
        private DateTime TimeThen = DateTime.Now;
        private Int64 BytesRead = 0;

        public RMFileProgress()
        {

        }

		public bool IsAborting
		{
			get
			{
				return _isAborting;
			}
			set
			{
				_isAborting = value;

			}
		}

		public bool IsPaused { 
			get 
			{
				return _isPaused;
			}
			private set
			{
				_isPaused = value;
			}
		}

        public void Begin()
        {

        }

        /// <summary>
        /// Clears any abort request from an earlier run; the range arguments are not used.
        /// </summary>
        public void Begin(int minimum, int maximum)
        {
            IsAborting = false;
            
        }

        public void SetRangeComplete(int minimum, int maximum)
        {

        }

        public void End()
        {
            if (Stream != null)
            {
                Stream.Close();
            }
            Stream = null;
        }

        public void SetRangeFile(int minimum, int maximum)
        {
            progressMin = minimum;
            progressMax = maximum;

        }

        public void SetTextFile(string text)
        {

        }

        /// <summary>
        /// Each call sends one eRestoreFileProgressUpdate response, following the start, set
        /// argument, execute, completed order used for every response in this class.
        /// </summary>
        public void StepToFile(int val)
        {
			ResponseHandler.ResponseStart(ResponseType.eRestoreFileProgressUpdate, 0);
			ResponseHandler.ResponseSetIntArgument("percent", val);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
        }

        public void IncrementFile(int val)
        {
            
        }

        public void SetByteCount(long TotalBytes, long Bytes)
        {
			ResponseHandler.ResponseStart(ResponseType.eRestoreFileStatusUpdate, 0);
			ResponseHandler.ResponseSetLongArgument("size", Bytes);
			ResponseHandler.ResponseSetLongArgument("total", TotalBytes);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
        }

        public void OnFileDownloadStart(object sender, FileDownloadChunkEventArgs EventArgs)
        {
            // Only reports 0 percent; the file itself is opened by the first chunk.
            StepToFile(0);
        }

        public void OnFileDownloadComplete(object sender, FileDownloadCompleteEventArgs EventArgs)
        {
            // A close error is handled like a write failure, and the completion response below is
            // still sent.
            if (Stream != null)
            {
                try
                {
                    Stream.Close();
                }
                catch (Exception e)
                {
                    // A file already logged as not restored by a failed chunk write is not logged
                    // again here.
                    if (IsWritable)
                    {
                        Reporter.AddLogEntry(EventArgs.File.ID, EventArgs.File.FullName, LocalisationManager.GetString("Common_FileNotRestored"), RestoreUI.Common.ReadableExceptionMessage(e), 0);
                        IsWritable = false;
                    }
                }
            }
            // Cleared even when Close threw, so the next file's first chunk opens a fresh stream.
            Stream = null;

            // When a write failed, the file was already logged as not restored, so
            // it is not logged a second time.
            if (IsWritable)
            {
                if (EventArgs.IsError)
                {
                    Reporter.AddLogEntry(EventArgs.File.ID, EventArgs.File.FullName, LocalisationManager.GetString("Common_FileNotRestored"), EventArgs.Message, 0);
                }
                else
                {
                    Reporter.AddLogEntry(EventArgs.File.ID, EventArgs.File.FullName, LocalisationManager.GetString("Common_FileRestored"), String.Empty, EventArgs.TotalFileSize);
                }
            }

			ResponseHandler.ResponseStart(ResponseType.eRestoreFileDownloadComplete, 0);
			// Reports 1 only when the download had no error and every local write succeeded.
			ResponseHandler.ResponseSetIntArgument("didcomplete",(EventArgs.IsError || !IsWritable)? 0 : 1);
			if (EventArgs.IsError || !IsWritable)
			{
				// After a local write or close failure, or when Message is null, the fixed text
				// "Unexpected error" is sent instead of the download message.
				ResponseHandler.ResponseSetArgument("statustext", (EventArgs.Message != null && IsWritable )? EventArgs.Message : "Unexpected error");
			}
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
        }

        public void OnFileDownloadChunk(object sender, FileDownloadChunkEventArgs EventArgs)
        {
            if (!IsWritable)
                return;

            // With TotalFileSize 2000 and TotalBytesLoaded 500 this sends 100 / 2000 * 500 = 25
            // percent; a zero-byte file sends 1, avoiding a division by zero.
            StepToFile(EventArgs.TotalFileSize == 0 ? 1 : (int)((100.0 / (double)EventArgs.TotalFileSize) * (double)EventArgs.TotalBytesLoaded));

            string DirName = Path.GetDirectoryName(EventArgs.File.FullName);

            try
            {
                if (!Directory.Exists(DirName))
                {
                    Directory.CreateDirectory(DirName);
                }
                if (Stream == null)
                {
                    // FileMode.Create truncates any existing file; this runs only while Stream is
                    // null, so later chunks of the same file append to the open stream.
                    Stream = new FileStream(EventArgs.File.FullName, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                }

                Stream.Write(EventArgs.Data, 0, (int)EventArgs.BytesLoaded);
            }
            catch (Exception e)
            {
                // Any failure creating the directory, opening or writing logs the file as not
                // restored and makes later chunks return early; the byte count below is still
                // sent.
                Reporter.AddLogEntry(EventArgs.File.ID, EventArgs.File.FullName, LocalisationManager.GetString("Common_FileNotRestored"), RestoreUI.Common.ReadableExceptionMessage(e), 0);
                IsWritable = false;
            }

            SetByteCount(EventArgs.TotalFileSize, EventArgs.TotalBytesLoaded);
        }

        public void OnRestoreEntryRead(object sender, RestoreEntryReadEventArgs e)
        {

        }

        public void OnScanComplete(object sender, ScanCompleteEventArgs e)
        {

        }

        /// <summary>
        /// The partial file is deleted only when a stream was open, and only after closing it,
        /// since the stream was opened with FileShare.None; delete errors are ignored.
        /// </summary>
        public void OnClearBrokenDownload(object sender, RestoreUI.Common.File file)
        {
            if (Stream != null)
            {
                Stream.Close();
                Stream = null;
                try
                {
                    System.IO.File.Delete(file.FullName);
                }
                catch
                {
                }
            }
        }
    }
}
