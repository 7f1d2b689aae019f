/*
 * Appends timestamped text to three log files in a "$LOGS$" folder under the base path: a per-user
 * main log, a shared Log2.txt and a per-user filesystem log. Each file has its own stream, writer
 * and lock object. The constructor opens all three at their current end and writes a header to the
 * main log. LogEvent writes formatted lines to the main log and rolls it over once it reaches the
 * size limit, handing older rolled files to the thread pool to be packed into a per-user zip
 * archive. The LogEvent methods catch and discard every exception, so a failed write is lost
 * silently.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Gardalia.Interfaces;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;

namespace Gardalia.Factory
{
    public class Logger : IDisposable, ILogger
    {
        //Used to zip rolled over log files
        private static object _ziplock = new object();

        //Size limits for the main log and the other logs
        private const int LOG_SIZE_LIMIT = 40 * 1024 * 1024;
        private const int OTHERLOG_SIZE_LIMIT = 10 * 1024 * 1024;

        //Number of writes between checks of the file length
       private const int SIZE_CHECK_FREQUENCY = 10000;

       /// <summary>
       /// One lock per log file, so a write to one log does not hold up the others; FlushAll takes
       /// them in the order 1, 2, 3.
       /// </summary>
       private object _log1SyncRoot = new object();
       private object _log2SyncRoot = new object();
       private object _log3SyncRoot = new object();

       public string LogPath1
       {
         get { return _logpath1; }
       }

       public string LogPath2
       {
         get { return _logpath2; }
       }

     public string LogPath3
     {
       get { return _logpath3; }
     }
        private FileStream _fs;
        private FileStream _fs2;
        private FileStream _fs3;

        /// <summary>
        /// The main-log writer is replaced on rollover, so any use of _tw must hold _log1SyncRoot.
        /// </summary>
        private TextWriter _tw;
        private TextWriter _tw2;
        private TextWriter _tw3;
        private string _version;

        private string _logpath1;
        /// <summary>
        /// Rollover target for the main log; a file already here is first renamed again and zipped
        /// into _oldlogs.
        /// </summary>
        private string _logpath1_2;
        private string _logpath2;
        private string _logpath2_2;
        private string _oldlogs;

        private string _logpath3;
        private string _logpath3_2;
        private string BasePath;

        /// <summary>
        /// Starts at the threshold, so the first LogEvent skips the size check (10000 &gt; 10000 is
        /// false) and the second runs it. After that the counter restarts at 0, and a check runs
        /// once every 10,002 writes.
        /// </summary>
        private int _fscount = SIZE_CHECK_FREQUENCY;
        private int _fs2count = SIZE_CHECK_FREQUENCY;
       private int _Buffersize;

		/// <summary>
		/// BufferSize sets the FileStream buffer for all three files; ClientIdent appears only in
		/// this first header.
		/// </summary>
		public Logger(string basePath, string Username, string ClientIdent, int BufferSize) {
            _Buffersize = BufferSize;
            BasePath = basePath;

            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            Version rv = Environment.Version;

            _version = String.Format("{0}.{1}.{2}.{3}\r\nRuntime version: {4}.{5}.{6}", v.Major, v.Minor, v.Build, v.Revision, rv.Major, rv.Minor, rv.Build);


            this._logpath1 = Path.Combine(Path.Combine(BasePath, "$LOGS$"), Username + ".log");
            this._logpath1_2 = Path.Combine(Path.Combine(BasePath, "$LOGS$"), Username + " (2).log");
            this._oldlogs = Path.Combine(Path.Combine(BasePath, "$LOGS$"), Username + " old.zip");

            this._logpath2 = Path.Combine(Path.Combine(BasePath, "$LOGS$"), "Log2.txt");
            this._logpath2_2 = Path.Combine(Path.Combine(BasePath, "$LOGS$"), "Log2 (2).txt");

            this._logpath3 = Path.Combine(Path.Combine(BasePath, "$LOGS$"), Username + " filesystem.log");
            this._logpath3_2 = Path.Combine(Path.Combine(BasePath, "$LOGS$"), Username + " filesystem (2).log");


            if (!Directory.Exists(Path.Combine(BasePath, "$LOGS$")))
                Directory.CreateDirectory(Path.Combine(BasePath, "$LOGS$"));


            // OpenOrCreate plus a seek to the end appends to an existing log instead of
            // overwriting it from offset zero; FileShare.Read lets others read the file while it
            // is written.
            this._fs = new FileStream(this._logpath1, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, _Buffersize);
            this._fs.Seek(this._fs.Length, SeekOrigin.Begin);

            this._fs2 = new FileStream(this._logpath2, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, _Buffersize);
            this._fs2.Seek(this._fs2.Length, SeekOrigin.Begin);

            this._fs3 = new FileStream(this._logpath3, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, _Buffersize);
            this._fs3.Seek(this._fs3.Length, SeekOrigin.Begin);

            // The Synchronized wrappers make single writer calls thread-safe; the second log uses
            // Encoding.Default, the others UTF-8.
            this._tw = TextWriter.Synchronized(new StreamWriter(this._fs, System.Text.Encoding.UTF8));
            this._tw2 = TextWriter.Synchronized(new StreamWriter(this._fs2, System.Text.Encoding.Default));
            this._tw3 = TextWriter.Synchronized(new StreamWriter(this._fs3, System.Text.Encoding.UTF8));

            this._tw.Write("Log started at " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "\r\n");
            this._tw.Write("Client version: " + this._version + "\r\n");
            this._tw.Write("Client ident: " + ClientIdent + "\r\n");
        }

        /// <summary>
        /// Runs the same per-stream flush-and-close steps as Dispose, each in its own try so one
        /// failure does not skip the rest; a null _tw afterwards makes LogEvent return early.
        /// </summary>
        ~Logger()
        {
            if (this._fs != null)
            {
                try
                {
                    this._tw.Flush();
                    this._fs.Flush();
                    this._fs.Close();
                    (this._fs as IDisposable).Dispose();
                    this._fs = null;
                }
                catch { }
            }
            if (this._fs2 != null)
            {
                try
                {
                    this._tw2.Flush();
                    this._fs2.Flush();
                    this._fs2.Close();
                    (this._fs2 as IDisposable).Dispose();
                    this._fs2 = null;
                }
                catch { }
            }
            if (this._fs3 != null)
            {
                try
                {
                    this._tw3.Flush();
                    this._fs3.Flush();
                    this._fs3.Close();
                    (this._fs3 as IDisposable).Dispose();
                    this._fs3 = null;
                }
                catch { }
            }



            this._fs = null;
            this._fs3 = null;
            this._tw = null;
            this._tw2 = null;
            this._tw3 = null;
        }

        /// <summary>
        /// Flushes each writer into its stream and then the stream to the file under that log's
        /// lock; unlike the write methods it does not catch exceptions.
        /// </summary>
        public void FlushAll()
        {
            lock (this._log1SyncRoot)
            {
                this._tw.Flush();
                this._fs.Flush();
            }
            lock (this._log2SyncRoot)
            {
                this._tw2.Flush();
                this._fs2.Flush();
            }
            lock (this._log3SyncRoot)
            {
                this._tw3.Flush();
                this._fs3.Flush();
            }
        }

        public void LogEvent(object sender, string evt)
        {
            try
            {
                if (this._tw == null)
                    return;

               
                lock (this._log1SyncRoot)
                {
                    string hash = sender.GetHashCode() >= 0 ? " " + sender.GetHashCode().ToString() : sender.GetHashCode().ToString();
                    // Senders implementing ILogName supply their own label; any other sender is
                    // labelled by its runtime type name.
                    string name = sender is ILogName ? ((ILogName)sender).LogName : sender.GetType().Name;
                    DateTime now = DateTime.Now;
                    // Negative hashes get '-' before the ten-digit zero-padded absolute value and
                    // positive ones a space, so -1234 prints "-0000001234" and 1234 " 0000001234".
                    // Milliseconds pad to five digits (42 gives 00042), and the name is
                    // left-aligned in 30 characters. For int.MinValue, Math.Abs throws
                    // OverflowException and the catch drops the line.
                    if (sender.GetHashCode() < 0)
                        this._tw.Write(string.Format("{0:00}/{1:00}/{2:00} {3:00}:{4:00}:{5:00}.{6:00000}  -{7:0000000000} {8,-30} {9}\r\n", now.Day,now.Month,now.Year,now.Hour,now.Minute,now.Second,now.Millisecond,Math.Abs(sender.GetHashCode()),name,evt));
                    else 
                        this._tw.Write(string.Format("{0:00}/{1:00}/{2:00} {3:00}:{4:00}:{5:00}.{6:00000}   {7:0000000000} {8,-30} {9}\r\n", now.Day,now.Month,now.Year,now.Hour,now.Minute,now.Second,now.Millisecond,Math.Abs(sender.GetHashCode()),name,evt));

                    if (this._fscount > SIZE_CHECK_FREQUENCY)
                    {
                        this._fscount = 0;
                        // Rollover: the writer and stream are flushed and closed first so the file
                        // is complete and no longer held open when File.Move renames it.
                        if (this._fs.Length >= LOG_SIZE_LIMIT)
                        {
                            this._tw.Flush();
                            this._fs.Flush();
                            this._fs.Close();
                            (this._fs as IDisposable).Dispose();
                            bool moved = false;
                            try
                            {
                                // An existing "(2)" file is renamed to the current UTC file time
                                // (a tick count, no extension) and queued to AddToZip.
                                if (File.Exists(this._logpath1_2))
                                {
                                    string newname = Path.Combine(Path.Combine(BasePath, "$LOGS$"), DateTime.Now.ToFileTimeUtc().ToString());
                                    File.Move(this._logpath1_2, newname);
                                    System.Threading.ThreadPool.QueueUserWorkItem(this.AddToZip, newname);
                                }

                                // If either move throws, moved stays false and the file is
                                // reopened in Append mode, keeping its content and growing past
                                // the limit until a later check succeeds; after a successful move,
                                // Create starts an empty file.
                                File.Move(this._logpath1, this._logpath1_2);
                                moved = true;
                            }
                            catch { }
                            this._fs = new FileStream(this._logpath1, moved ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.Read, _Buffersize);
                            // The replacement writer is not Synchronized; writes stay serialised
                            // because LogEvent and FlushAll hold _log1SyncRoot around it.
                            this._tw = new StreamWriter(this._fs, System.Text.Encoding.UTF8);

                            // The new file gets the start and version lines but not the client
                            // ident line.
                            this._tw.Write("Log started at " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "\r\n");
                            this._tw.Write("Client version: " + this._version + "\r\n");
                        }
                    }
                    else
                        this._fscount++;
                }
            }
            catch { }
        }

        /// <summary>
        /// WriteLine ends the line with Environment.NewLine, and this log has no size check or
        /// rollover.
        /// </summary>
        public void LogEvent2(string evt)
        {
            try
            {
                lock (this._log2SyncRoot)
                {
                    this._tw2.WriteLine(string.Format("{0} {1} {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), evt));
                }
            }
            catch { }
        }

        public void LogEvent3(string evt)
        {
            try
            {
                lock (this._log3SyncRoot)
                {
                    this._tw3.WriteLine(string.Format("{0} {1} {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), evt));
                }
            }
            catch { }
        }

        /// <summary>
        /// Same text format and lock as LogEvent3, so these lines also land in the filesystem log.
        /// </summary>
        public void LogEvent4(string evt)
        {
            try
            {
                lock (this._log3SyncRoot)
                {
                    this._tw3.WriteLine(string.Format("{0} {1} {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), evt));
                }
            }
            catch { }
        }

        private void DeleteZip()
        {
            if (File.Exists(this._oldlogs))
                File.Delete(this._oldlogs);
        }

        /// <summary>
        /// Opens or creates the archive, adds the file under its bare name in one update and
        /// deletes the source only after the commit, so a failure leaves the renamed file in the
        /// folder.
        /// </summary>
        private void AddToZip(object state)
        {
            try
            {
                string file = (string)state;
                lock (_ziplock)
                {
                    ZipFile zip = File.Exists(this._oldlogs) ? new ZipFile(this._oldlogs) : ZipFile.Create(this._oldlogs);
                    zip.BeginUpdate();
                    zip.Add(file, Path.GetFileName(file));
                    zip.CommitUpdate();
                    zip.Close();
                    File.Delete(file);
                }
            }
            catch { }
        }

        /// <summary>
        /// Each stream is closed in its own try and its field nulled on success, so a second call
        /// skips it.
        /// </summary>
        public void Dispose()
        {
            if (this._fs != null)
            {
                try
                {
                    this._tw.Flush();
                    this._fs.Flush();
                    this._fs.Close();
                    (this._fs as IDisposable).Dispose();
                    this._fs = null;
                }
                catch { }
            }
            if (this._fs2 != null)
            {
                try
                {
                    this._tw2.Flush();
                    this._fs2.Flush();
                    this._fs2.Close();
                    (this._fs2 as IDisposable).Dispose();
                    this._fs2 = null;
                }
                catch { }
            }
            if (this._fs3 != null)
            {
                try
                {
                    this._tw3.Flush();
                    this._fs3.Flush();
                    this._fs3.Close();
                    (this._fs3 as IDisposable).Dispose();
                    this._fs3 = null;
                }
                catch { }
            }
        }
    }
}
