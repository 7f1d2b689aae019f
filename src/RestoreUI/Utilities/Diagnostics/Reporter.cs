/*
 * Keeps static totals for one restore run. Init must be called first: it creates LogEntries,
 * clears the counters and flags, and records the start time that GetTimeSpan measures from.
 * AddLogEntry sorts each entry by comparing its Status with three localised status strings and
 * updates the matching counter or flag. All state is shared across the process, so a new Init
 * discards the previous run's entries.
 */
using System;
using System.Text;
using System.Collections;
using RestoreUI.Localisation;

namespace RestoreUI.Utilities.Diagnostics
{
    /// <summary>
    /// Summary description for Reporter.
    /// </summary>
    public static class Reporter
    {
	    private static DateTime StartTime;

        public static ArrayList LogEntries { get; set; }

        public static long TotalBytes { get; set; }

        public static long FilesRestored { get; set; }

        public static long FilesNotRestored { get; set; }

        public static bool HasErrors { get; set; }

        public static bool IsCancelled { get; set; }

        /// <summary>
        /// The comparison uses String.Compare's default culture-sensitive, case-sensitive rules. A
        /// Status matching none of the three strings is still logged, as unsuccessful, without
        /// changing any counter. Only restored files add their Size to TotalBytes.
        /// </summary>
        public static void AddLogEntry(string ID, string Path, string Status, string Message, long Size)
        {
            bool Successful = false;

            if (String.Compare(Status,LocalisationManager.GetString("Common_FileRestored")) == 0)
            {
                Successful = true;
                FilesRestored++;
                TotalBytes += Size;
            }
            else if (String.Compare(Status, LocalisationManager.GetString("Common_FileNotRestored")) == 0)
            {
                HasErrors = true;
                FilesNotRestored++;
            }
            else if (String.Compare(Status, LocalisationManager.GetString("Common_RestoreCancelled")) == 0)
            {
                IsCancelled = true;
            }

            // Throws if Init has not created LogEntries yet. A cancelled entry is logged with
            // Successful false.
            LogEntries.Add(new LogEntry(ID, Path, Status, Message, Size, DateTime.Now, Successful));
        }

        /// <summary>
        /// Before any Init, StartTime holds DateTime's default value, so the span covers the whole
        /// time since then.
        /// </summary>
        public static TimeSpan GetTimeSpan()
        {
            TimeSpan Duration = DateTime.Now.Subtract(StartTime);

            return Duration;
        }

        /// <summary>
        /// Resetting here is the only way the totals and flags clear between runs.
        /// </summary>
        public static void Init()
        {
            LogEntries = new ArrayList();
            FilesRestored = 0;
            FilesNotRestored = 0;
            TotalBytes = 0;
            HasErrors = false;
            IsCancelled = false;
            StartTime = DateTime.Now;
        }
    }

    /// <summary>
    /// One recorded outcome. Successful is true only for entries whose Status matched the restored
    /// text.
    /// </summary>
    public class LogEntry
    {
        public string Path;
        public string Status;
        public string Message;
        public long Size;
        public DateTime Timestamp;
        public string ID;
        public bool Successful;

        public LogEntry(string ID, string Path, string Status, string Message, long Size, DateTime Timestamp, bool Successful)
        {
            this.ID = ID;
            this.Path = Path;
            this.Status = Status;
            this.Message = Message;
            this.Size = Size;
            this.Timestamp = Timestamp;
            this.Successful = Successful;
        }
    }

}
