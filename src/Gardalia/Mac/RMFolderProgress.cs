/*
 * Drives the folder restore progress display and writes each downloaded file to disk. Scan events
 * count the file entries and track the longest entry name; download events report the file count,
 * target directory, file name, byte rate and percent, then write the chunk. A write error can
 * prompt the user: OnFileDownloadChunk sends eRestoreShowErrorGUI and blocks on ErrorResetEvent
 * until HandleFileError stores the answer in ErrorResult and signals the event. Stream,
 * IsWritable, FilesFound, CurrentFile and SkipAllErrors are shared across calls;
 * OnFileDownloadComplete closes the stream, logs the result, resets IsWritable and advances
 * CurrentFile, and End sends eRestoreHasFinished.
 */
using System;
using System.Threading;
using System.IO;


using RestoreUI;
using RestoreUI.Interfaces;
using RestoreUI.Utilities.Diagnostics;
using RestoreUI.Localisation;

namespace Gardalia.Mac
{
    public class RMFolderProgress : IFolderProgressCallback, IFileProgressCallback, IRestoreProgress
    {
        /// <summary>
        /// HandleFileError casts its integer into this enum; in OnFileDownloadChunk only Retry,
        /// Abort and Ignore have their own branches, and any other value leaves the file unwritable
        /// with no log entry.
        /// </summary>
        public enum DialogResult
        {
            None = 0,
            OK = 1,
            Cancel = 2,
            Abort = 3,
            Retry = 4,
            Ignore = 5,
            Yes = 6,
            No = 7
        }

        private int progressMin;
        private int progressMax;

		// variables for handling prompting on filesystem errors:
		private ManualResetEvent ErrorResetEvent;
		/// <summary>
		/// Written by HandleFileError before it sets ErrorResetEvent, so the waiting chunk handler
		/// reads the user's choice after WaitOne returns.
		/// </summary>
		private DialogResult ErrorResult;

		private string _GardaliaFolderID;
		/// <summary>
		/// Raised during scanning to the longest entry name length seen; nothing here lowers it.
		/// </summary>
		private int _LongestPath;
		private Boolean _PromptOnFileSystemErrors;
		private string _OriginalPath;
		private string _DefaultPath;
		private string _TargetRestorePath;

		/// <summary>
		/// Marked volatile so a value set on one thread is seen by reads on another without a lock.
		/// </summary>
		private volatile bool _isAborting;
		private bool _isPaused;
        private bool AmWriting = false;
        private bool IsWritable = true;
        private DateTime TimeThen = DateTime.Now;
        private Int64 BytesRead = 0;
        /// <summary>
        /// FilesFound counts only file entries seen in the scan; CurrentFile starts at 1, so the
        /// first download reports 1 of FilesFound.
        /// </summary>
        private int FilesFound = 0;
        private int CurrentFile = 1;
        private FileStream Stream = null;
		/// <summary>
		/// Set when the user chooses Abort; after that, write errors are logged without prompting
		/// for the rest of this object's use, as nothing here clears it.
		/// </summary>
		private Boolean SkipAllErrors = false;

		public RMFolderProgress()
		{
			// Starts unsignalled so the first error prompt waits until HandleFileError answers it.
			ErrorResetEvent = new ManualResetEvent(false);
		}

		public string GardaliaFolderID
		{
			get
			{
				return _GardaliaFolderID;
			}
			set
			{
				_GardaliaFolderID = value;
			}
		}

		public int LongestPath
		{
			get
			{
				return _LongestPath;
			}
			set
			{
				_LongestPath = value;
			}
		}

		public Boolean PromptOnFileSystemErrors
		{
			get
			{
				return _PromptOnFileSystemErrors;
			}
			set
			{
				_PromptOnFileSystemErrors = value;
			}
		}

		public string OriginalPath
		{
			get
			{
				return _OriginalPath;
			}
			set
			{
				_OriginalPath = value;
			}
		}

		public string DefaultPath
		{
			get
			{
				return _DefaultPath;
			}
			set
			{
				_DefaultPath = value;
			}
		}

		public string TargetRestorePath
		{
			get
			{
				return _TargetRestorePath;
			}
			set
			{
				_TargetRestorePath = value;
			}
		}


		public bool IsAborting
		{
			get
			{
				return _isAborting;
			}
			set
			{
				// Logs on every assignment, including when the flag is cleared.
				Logging.LogDetail("RMFolderProgress Aborting");
				_isAborting = value;

			}
		}
		
		public bool IsPaused
		{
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
            Logging.LogNormal("RMFolderProgress Begin");
        }

        public void Begin(int minimum, int maximum)
        {
			Logging.LogNormal("RMFolderProgress Begin {0} {1}", minimum, maximum);
        }

        public void SetCurrentFile(string File)
        {
			Logging.LogVerbose("RMFolderProgress SetCurrentFile \"{0}\"", File);
			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderCurrentFile, 0);
			ResponseHandler.ResponseSetArgument("filename", File);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
        }

        public void SetByteCount(long TotalBytes, long Bytes)
        {

			// TimeThen is set only when the object is created, so the speed below is an average
			// over the time since construction, not over the current file.
			TimeSpan timespan = DateTime.Now - TimeThen;

			// The 0 of 0 case sends speed 0 without computing a rate.
			if (TotalBytes == 0 && Bytes == 0)
			{
				Logging.LogDetail("RMFolderProgress SetByteCount 0 of 0 (0 Kbps)");
				ResponseHandler.ResponseStart(ResponseType.eRestoreFolderStatusUpdate, 0);
				ResponseHandler.ResponseSetLongArgument("size", Bytes);
				ResponseHandler.ResponseSetLongArgument("total", TotalBytes);
				ResponseHandler.ResponseSetLongArgument("speed", 0);
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
			}
			else
			{
				double KbitsPerSec = 0;
				// Avoids dividing by zero when no measurable time has passed.
				if (timespan.TotalSeconds != 0)
				{
					// Bytes is a long, so Bytes / 1024 drops the remainder first; 2,048,000 bytes
					// after 10 seconds gives 2000 / 10 * 8 = 1600 Kbit/s.
					KbitsPerSec = ((Bytes / 1024) / timespan.TotalSeconds) * 8;
				}
				Logging.LogDetail("RMFolderProgress SetByteCount {0} {1} {2}", TotalBytes, Bytes, KbitsPerSec);
				ResponseHandler.ResponseStart(ResponseType.eRestoreFolderStatusUpdate, 0);
				ResponseHandler.ResponseSetLongArgument("size", Bytes);
				ResponseHandler.ResponseSetLongArgument("total", TotalBytes);
				ResponseHandler.ResponseSetLongArgument("speed", (long)KbitsPerSec);
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
			}
        }

        public void SetSavingTo(string Directory)
        {
			Logging.LogDetail("RMFolderProgress SetSavingTo \"{0}\"", Directory);
			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderSavingTo, 0);
			ResponseHandler.ResponseSetArgument("destination", Directory);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
        }

        public void SetRangeFile(int minimum, int maximum)
        {
            progressMin = minimum;
            progressMax = maximum;
            
			Logging.LogDetail("RMFolderProgress SetRangeFile Begin {0} {1}", minimum, maximum);
			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderRangeFile, 0);
			ResponseHandler.ResponseSetIntArgument("min", minimum);
			ResponseHandler.ResponseSetIntArgument("max", maximum);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
        }

        public void SetStatusText(string text)
        {
			Logging.LogVerbose("RMFolderProgress SetStatusText \"{0}\"", text);
			// Sends eRestoreFolderCurrentFile with the text as the filename argument, so status
			// text appears where the current file name is shown.
			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderCurrentFile, 0);
			ResponseHandler.ResponseSetArgument("filename", text);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
        }

        public void SetFileCountText(int current, int total)
        {
			Logging.LogDetail("RMFolderProgress SetFileCountText {0} of {1}", current, total);
			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderFileCountText, 0);
			ResponseHandler.ResponseSetLongArgument("count", current);
			ResponseHandler.ResponseSetLongArgument("total", total);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
        }

        public void IncrementFile(int val)
        {
        }

        public void StepToFile(int val)
        {
			Logging.LogDetail("RMFolderProgress StepToFile {0}", val);
			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderStepToFile, 0);
			ResponseHandler.ResponseSetIntArgument("percent", val);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
        }

        public void SetRangeComplete(int minimum, int maximum)
        {
			Logging.LogDetail("RMFolderProgress SetRangeComplete Begin {0} {1}", minimum, maximum);
			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderRangeComplete, 0);
			ResponseHandler.ResponseSetIntArgument("min", minimum);
			ResponseHandler.ResponseSetIntArgument("max", maximum);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
        }
        
        public void IncrementComplete(int val)
        {
			Logging.LogDetail("RMFolderProgress IncrementComplete {0}", val);
			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderIncrementComplete, 0);
			ResponseHandler.ResponseSetIntArgument("val", val);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
        }

        public void StepToComplete(int val)
        {
			Logging.LogDetail("RMFolderProgress StepToComplete {0}", val);
			ResponseHandler.ResponseStart(ResponseType.eRestoreFolderStepToComplete, 0);
			ResponseHandler.ResponseSetIntArgument("val", val);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
        }
        
        public void SetTextFile(string text)
        {
			Logging.LogDetail("SetTextFile {0}", text);
        }

        public void End()
        {
			Logging.LogDetail("RMFolderProgress End");
			ResponseHandler.ResponseStart(ResponseType.eRestoreHasFinished, 0);
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();

            if (Stream != null)
            {
                Stream.Close();
            }
            Stream = null;
        }

        public void OnRestoreEntryRead(object sender, RestoreEntryReadEventArgs EventArgs)
        {
			Logging.LogDetail("RMFolderProgress Session_RestoreEntryRead");
            // Only entries of type File add to FilesFound; folders and other types still update
            // the status text.
            if (EventArgs.Type == (int)FileType.File)
            {
                FilesFound++;
            }
			SetStatusText(String.Format("Scanning restore entries: {0}, found {1} files.", EventArgs.Name, FilesFound));
            // Measures the entry's Name string, whatever path form it holds.
            if (EventArgs.Name.Length > LongestPath)
            {
                LongestPath = EventArgs.Name.Length;
            }
        }

        public void OnScanComplete(object sender, ScanCompleteEventArgs e)
        {
			Logging.LogNormal("RMFolderProgress Session_ScanComplete");
			// Empty text clears the scanning message once scanning ends.
			SetStatusText(string.Empty);
        }

        public void OnFileDownloadStart(object sender, FileDownloadChunkEventArgs EventArgs)
        {
            // Refreshes every display field and resets the percent to 0; the file is opened by the
            // first chunk, not here.
            SetFileCountText(CurrentFile, FilesFound);

            string FileName = Path.GetFileName(EventArgs.File.FullName);
            string DirName = Path.GetDirectoryName(EventArgs.File.FullName);

			SetSavingTo(DirName);
			SetCurrentFile(FileName);
			SetByteCount(EventArgs.TotalFileSize, EventArgs.TotalBytesLoaded);
			StepToFile(0);
        }

        public void OnFileDownloadChunk(object sender, FileDownloadChunkEventArgs EventArgs)
        {
			Logging.LogDetail("RMFolderProgress Session_FileDownloadChunk {0}", EventArgs.File.FullName);

            if (!IsWritable)
            {
                return;
            }

            // Each chunk resends the counts, directory, name, bytes and percent before writing, so
            // the display follows the latest chunk.
            SetFileCountText(CurrentFile, FilesFound);

            string FileName = Path.GetFileName(EventArgs.File.FullName);
            string DirName = Path.GetDirectoryName(EventArgs.File.FullName);

			SetSavingTo(DirName);
			SetCurrentFile(FileName);
			SetByteCount(EventArgs.TotalFileSize, EventArgs.TotalBytesLoaded);
			// With TotalFileSize 4000 and TotalBytesLoaded 1000 this sends 100 / 4000 * 1000 = 25
			// percent; a zero-byte file sends 1.
			StepToFile(EventArgs.TotalFileSize == 0 ? 1 : (int)((100.0 / EventArgs.TotalFileSize) * EventArgs.TotalBytesLoaded));

            string DirectoryName = Path.GetDirectoryName(EventArgs.File.FullName);
            Logging.LogDetail("RMFolderProgress Session_FileDownloadChunk DirectoryName {0}", DirectoryName);

            bool retryFileAccess;
            // The whole create, open and write sequence repeats only when the user answers Retry.
            do
            {
                retryFileAccess = false;

                try
                {
                    if (!Directory.Exists(DirectoryName))
                    {
                        Directory.CreateDirectory(DirectoryName);
                    }
                    if (Stream == null)
                    {
                        // FileMode.Create truncates an existing file; this runs only while Stream
                        // is null, so on Retry a stream opened in an earlier pass is reused.
                        Stream = new FileStream(EventArgs.File.FullName, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                    }

                    Stream.Write(EventArgs.Data, 0, (int)EventArgs.BytesLoaded);
                }
                catch (FileNotFoundException fnfException)
                {
					Logging.LogError("FileNotFoundException");
                    // If the file does not exist, then log it and dont retry.

                    Reporter.AddLogEntry(EventArgs.File.ID, EventArgs.File.FullName, LocalisationManager.GetString("Common_FileNotRestored"), RestoreUI.Common.ReadableExceptionMessage(fnfException), 0);
                    IsWritable = false;
                    // Leaves the loop at once without prompting; with IsWritable false, the
                    // remaining chunks of this file return early until the download completes.
                    break;
                }
                catch (DirectoryNotFoundException dnfException)
                {
					Logging.LogError("DirectoryNotFoundException");
                    // If the directory does not exist, then something wrong has happened, and we should log this and not retry.

                    Reporter.AddLogEntry(EventArgs.File.ID, EventArgs.File.FullName, LocalisationManager.GetString("Common_FileNotRestored"), RestoreUI.Common.ReadableExceptionMessage(dnfException), 0);
                    IsWritable = false; 
                    break;
                }
                catch (Exception e)
                {
					Logging.LogError(e);
					// The prompt appears only when prompting is enabled and the user has not
					// chosen Abort on an earlier error.
					if (PromptOnFileSystemErrors && !SkipAllErrors)
					{
						ResponseHandler.ResponseStart(ResponseType.eRestoreShowErrorGUI, 0);
						ResponseHandler.ResponseSetArgument("filename", EventArgs.File.FullName);
						ResponseHandler.ResponseSetArgument("statustext", e.Message);
						ResponseHandler.ResponseExecute();
						ResponseHandler.ResponseExecuteCompleted();
					
						// Blocks this thread until HandleFileError signals; Reset afterwards makes
						// the next prompt wait again.
						ErrorResetEvent.WaitOne();
						ErrorResetEvent.Reset();
						switch(ErrorResult)
						{
							case DialogResult.Retry:
								retryFileAccess = true;
								break;
							// Abort logs this file and turns off prompting for later errors; it
							// does not set IsAborting.
							case DialogResult.Abort:
								retryFileAccess = false;
								SkipAllErrors = true;
								Reporter.AddLogEntry(EventArgs.File.ID, EventArgs.File.FullName, LocalisationManager.GetString("Common_FileNotRestored"), RestoreUI.Common.ReadableExceptionMessage(e), 0);
								break;
							case DialogResult.Ignore:
								Reporter.AddLogEntry(EventArgs.File.ID, EventArgs.File.FullName, LocalisationManager.GetString("Common_FileNotRestored"), RestoreUI.Common.ReadableExceptionMessage(e), 0);
								break;
						}
					}
					else
					{
						Reporter.AddLogEntry(EventArgs.File.ID, EventArgs.File.FullName, LocalisationManager.GetString("Common_FileNotRestored"), RestoreUI.Common.ReadableExceptionMessage(e), 0);
					}
					// Retry keeps IsWritable true and loops again; every other outcome marks the
					// file unwritable so its remaining chunks are skipped.
					IsWritable = retryFileAccess;
                }
            }
            while(retryFileAccess);
        }

		/// <summary>
		/// Meant to run on another thread while a chunk handler waits; if no prompt is pending, the
		/// event stays set and the next prompt returns at once with this result.
		/// </summary>
		public void HandleFileError(int result)
		{
			ErrorResult = (DialogResult)result;
			ErrorResetEvent.Set();
		}

        public void OnFileDownloadComplete(object sender, FileDownloadCompleteEventArgs EventArgs)
        {
            // A close error is handled like a write failure, and the file counter still advances.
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
            Stream = null;

            // A download error is logged whatever IsWritable holds.
            if (EventArgs.IsError)
            {
				Logging.LogError("RMFolderProgress Session_FileDownloadComplete {0} {1}", EventArgs.Message, IsWritable);
                Reporter.AddLogEntry(EventArgs.File.ID, EventArgs.File.FullName, LocalisationManager.GetString("Common_FileNotRestored"), EventArgs.Message, 0);
				Logging.LogDetail("RMFolderProgress RestoreUI.Common.FILE_NOT_RESTORED");
            }
            // When a write failed, the file was already logged as not restored.
            else if (IsWritable)
            {
				Logging.LogVerbose("RMFolderProgress Session_FileDownloadComplete {0} {1}", EventArgs.Message, IsWritable);
                Reporter.AddLogEntry(EventArgs.File.ID, EventArgs.File.FullName, LocalisationManager.GetString("Common_FileRestored"), String.Empty, EventArgs.TotalFileSize);
				Logging.LogDetail("RMFolderProgress RestoreUI.Common.FILE_RESTORED");
			}

			// Resets the write flag for the next file. Neither a download error nor a local write
			// failure carries over.
			IsWritable = true;
            // Advances for every completed file, restored or not, so the count shown at the next
            // start is the following file's position.
            CurrentFile++;
        }

        public void OnClearBrokenDownload(object sender, RestoreUI.Common.File file)
        {
            // The partial file is deleted only when a stream was open, and only after closing it,
            // since the stream was opened with FileShare.None; delete errors are ignored.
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
