/*
 * Gives a folder watch the shape of FileSystemWatcher. The constructor checks the folder and picks
 * a back-end, and EnableRaisingEvents starts or stops that back-end's dispatching. The back-end
 * passes each change to DispatchEvents, which filters it by folder and name pattern and raises the
 * matching event. A rename arrives as two calls that share one RenamedEventArgs passed by ref, so
 * the old name must come before the new one. Exceptions thrown while raising an event are reported
 * through Error instead of escaping.
 */
using System.Security.Permissions;
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace System.IO
{
    /// <summary>
    /// The two rename values come as a pair, and DispatchEvents raises Renamed only on
    /// RenamedNewName.
    /// </summary>
    internal enum LDFileAction { 
        Added = 1,
	    Removed = 2,
	    Modified = 3,
	    RenamedOldName = 4,
	    RenamedNewName = 5
    } 

    /// <summary>
    /// Sequential layout keeps the fields in their declared order, and IntPtr gives each one the
    /// platform's pointer width for native interop.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ldtimespec
    {
	    public System.IntPtr tv_sec;
	    public System.IntPtr tv_usec;
    }

    /// <summary>
    /// EnableRaisingEvents calls these only when its value actually changes.
    /// </summary>
    internal interface ILDFileWatcher {
        void StartDispatching(LDFileSystemWatcher fsw);
        void StopDispatching(LDFileSystemWatcher fsw);
    }

    /// <summary>
    /// Watches a folder tree and raises Changed, Created, Deleted and Renamed for the names that
    /// match Filter, in the shape of FileSystemWatcher. The events come from a back-end: FSEvents on
    /// the Mac, and where that is not there, the null back-end, which raises nothing.
    /// </summary>
    public class LDFileSystemWatcher : Component
    {
        // The back-end kind in use; the backup watcher reads it to log which one serves it.
        private static ILDFileWatcher watcher;

        /// <summary>
        /// Chosen once in the constructor and fixed for the instance's lifetime.
        /// </summary>
        private readonly ILDFileWatcher _backend;
        private string _path;
        private string _filter = "*";
        private bool _enabled;

        /// <summary>
        /// The folder is validated before a back-end is created, so a null or missing path throws
        /// and leaves the static watcher field unchanged.
        /// </summary>
        public LDFileSystemWatcher(string path)
        {
            if (path == null) throw new ArgumentNullException("path");
            if (!Directory.Exists(path)) throw new ArgumentException("Directory not found: " + path, "path");
            _path = path;
            InternalBufferSize = 8192;
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
            _backend = CreateBackend();
        }

        /// <summary>
        /// Each call overwrites the static field, so it reflects the most recently constructed
        /// watcher.
        /// </summary>
        private static ILDFileWatcher CreateBackend()
        {
            ILDFileWatcher backend;
            if (Directory.Exists("/System/Library/Frameworks/CoreServices.framework"))
                backend = new FSEventWatcher();
            else
                LDNullFileWatcher.GetInstance(out backend);
            watcher = backend;
            return backend;
        }

        /// <summary>
        /// The setter skips the constructor's existence check; DispatchEvents reads _path on every
        /// call, so a change applies from the next event.
        /// </summary>
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        /// <summary>
        /// A name pattern with * and ?; empty matches every name.
        /// </summary>
        public string Filter
        {
            get { return _filter; }
            // Null or empty becomes "*", so _filter is never null.
            set { _filter = string.IsNullOrEmpty(value) ? "*" : value; }
        }

        public bool IncludeSubdirectories { get; set; }
        public NotifyFilters NotifyFilter { get; set; }
        public int InternalBufferSize { get; set; }

        public bool EnableRaisingEvents
        {
            get { return _enabled; }
            set
            {
                // _enabled is set before StartDispatching runs, so events delivered during
                // start-up already pass the check in DispatchEvents.
                if (value == _enabled) return;
                _enabled = value;
                if (value) _backend.StartDispatching(this);
                else _backend.StopDispatching(this);
            }
        }

        public event FileSystemEventHandler Changed;
        public event FileSystemEventHandler Created;
        public event FileSystemEventHandler Deleted;
        public event RenamedEventHandler Renamed;
        public event ErrorEventHandler Error;

        /// <summary>
        /// Called by the back-end for each change under Path. A rename comes as its old name, kept
        /// in renamed, then its new name.
        /// </summary>
        internal void DispatchEvents(LDFileAction action, string filename, ref RenamedEventArgs renamed)
        {
            if (!_enabled || filename == null) return;
            string directory = System.IO.Path.GetDirectoryName(filename);
            string name = System.IO.Path.GetFileName(filename);
            // Without subdirectories, only entries directly in Path pass; the trailing separator
            // is trimmed, so a Path of "/data/" matches "/data/a.txt", whose directory is "/data".
            // The comparison is ordinal and case-sensitive.
            if (!IncludeSubdirectories && !string.Equals(directory, _path.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.Ordinal))
                return;
            try
            {
                switch (action)
                {
                    case LDFileAction.Added:
                        if (Matches(name) && Created != null) Created(this, new FileSystemEventArgs(WatcherChangeTypes.Created, directory, name));
                        break;
                    case LDFileAction.Removed:
                        if (Matches(name) && Deleted != null) Deleted(this, new FileSystemEventArgs(WatcherChangeTypes.Deleted, directory, name));
                        break;
                    case LDFileAction.Modified:
                        if (Matches(name) && Changed != null) Changed(this, new FileSystemEventArgs(WatcherChangeTypes.Changed, directory, name));
                        break;
                    case LDFileAction.RenamedOldName:
                        // Only remembers the old name; no event is raised yet.
                        renamed = new RenamedEventArgs(WatcherChangeTypes.Renamed, directory, null, name);
                        break;
                    case LDFileAction.RenamedNewName:
                        // If no old-name call came first, renamed is null and the event carries a
                        // null old name.
                        string oldname = renamed == null ? null : renamed.OldName;
                        renamed = new RenamedEventArgs(WatcherChangeTypes.Renamed, directory, name, oldname);
                        // A rename is reported if either name matches, so files renamed into or
                        // out of the pattern are both seen.
                        if ((Matches(name) || (oldname != null && Matches(oldname))) && Renamed != null) Renamed(this, renamed);
                        break;
                }
            }
            catch (Exception e)
            {
                // With no Error subscriber, the exception is swallowed.
                if (Error != null) Error(this, new ErrorEventArgs(e));
            }
        }

        private bool Matches(string name)
        {
            if (_filter == "*" || _filter == "*.*") return true;
            // The pattern is escaped, then \* becomes .* and \? becomes ., anchored at both ends;
            // e.g. "*.log" turns into "^.*\.log$", which matches "App.LOG" because the match
            // ignores case.
            return Text.RegularExpressions.Regex.IsMatch(name,
                "^" + Text.RegularExpressions.Regex.Escape(_filter).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        protected override void Dispose(bool disposing)
        {
            // Going through the setter means StopDispatching is called only if dispatching was
            // running.
            if (disposing) EnableRaisingEvents = false;
            base.Dispose(disposing);
        }
    }
}
