using System;
using System.Collections.Generic;
using System.Collections;
using Gardalia.Interfaces;
using Gardalia.Common;
using Gardalia.Objects;

namespace LanveVan
{
    /// <summary>
    /// Tracks read and write locks by path and in-use ids in two synchronized tables; keys compare
    /// case-insensitively under the current culture, so "A.txt" and "a.txt" share one lock.
    /// </summary>
    public class Coordinator : ICoordinator
    {
        public event Action<string> OnLogEvent;

        private Hashtable _inUseIds;
        private Hashtable _inUsePaths;
        private bool _allInterrupted = false;
        public Coordinator()
        {
            // Hashtable.Synchronized makes single calls thread safe, but check-then-add sequences
            // elsewhere in this class still run as separate calls.
            _inUseIds = Hashtable.Synchronized(new Hashtable(CaseInsensitiveHashCodeProvider.Default, StringComparer.CurrentCultureIgnoreCase));
            _inUsePaths = Hashtable.Synchronized(new Hashtable(CaseInsensitiveHashCodeProvider.Default, StringComparer.CurrentCultureIgnoreCase));
            
        }
        /// <summary>
        /// "All" only includes exclusive locks which prevents any existing lock and while this is set it will prevent the 
        /// creation of any new locks until all existing locks are aborted/disposed and this flagg is cleared
        /// </summary>
        public bool AllInterrupted
        {
            get { return _allInterrupted; }
        }

        #region ICoordinator Members

        public void MarkInUseId(string id)
        {
            // Storing the caller's stack trace lets IsIdInUse log where the id was marked; marking
            // again overwrites the earlier trace.
            _inUseIds[id] = Environment.StackTrace;
        }

        public bool IsIdInUse(string id)
        {
            if (id == null)
                return false;
            // The first lookup only drives logging; the result comes from the second lookup, so a
            // concurrent unmark between them is possible.
            if (_inUseIds.ContainsKey(id))
            {
                if (OnLogEvent != null)
                {
                    OnLogEvent(string.Format("Id {0} was marked in use at {1}", id, (string)_inUseIds[id]));
                }
            }

            return _inUseIds.ContainsKey(id);
        }

        public void UnmarkInUseId(string id)
        {
            // Null or empty ids are ignored here, while MarkInUseId passes them straight to the
            // table.
            if (id.IsNullOrEmpty()) return;
            _inUseIds.Remove(id);

        }
        public IPathLock CreateEmptyReaderLock()
        {
            // The empty path means this lock is never added to the path table.
            return new ReaderPathLock(this, "");
        }


        public IPathLock LockPathForReading(string path)
        {
            ReaderPathLock lck = null;

            lock (_inUsePaths.SyncRoot)
            {
                PathMatch pm = WhereIsPathInUse(path);
                // Any existing lock on the path, an ancestor or a descendant decides what happens
                // next.
                if (pm.matchType != PathMatch.MatchType.None)
                {
                    lck = pm.pathLock as ReaderPathLock;
                    // A non-reader match is a writer, so the read is handed back already interrupted
                    // instead of blocking.
                    if (lck == null)
                    {
                        // Currently locked for writing so abort this lock request.
                        lck = new ReaderPathLock(this, path);
                        lck.Interrupt();
                        return lck;
                    }
                }
                else
                {
                    lck = new ReaderPathLock(this, path);
                    // Add throws if the path is already a key, which WhereIsPathInUse just ruled out
                    // apart from races.
                    _inUsePaths.Add(path, lck);
                }
            }
            // Begin runs on shared and new readers alike, so the same lock object may be begun
            // more than once. It runs outside the table lock, because End takes the lock object's
            // own lock before removing it from the table.
            lck.Begin();
            return lck;
        }

        public IPathLock LockPathForWriting(string path)
        {
            return LockPathForWriting(path, 0);
        }
        /// <summary>
        /// A timeout of 0 or less leaves the reader's current ActivityTimeout unchanged.
        /// </summary>
        public IPathLock LockPathForWriting(string path, int timeoutInMilliseconds)
        {
            IPathLock tmpLock = null;
            PathMatch pm = WhereIsPathInUse(path);
            if (pm.matchType != PathMatch.MatchType.None)
            {
                // Path or ancestor is currently in use.  For writing we will attempt to abort the current lock operation
                // We will abort if there is a lock for read which is not performing any op (idle)
                // or currently performing an op which has been active for longer than timeoutInMilliseconds

                tmpLock = pm.pathLock;
                ReaderPathLock rlock = tmpLock as ReaderPathLock;
                if (rlock != null)
                {
                    if (timeoutInMilliseconds > 0)
                    {
                        rlock.ActivityTimeout = timeoutInMilliseconds;
                    }
                    // When the reader cannot be interrupted it is dropped from the table so the
                    // writer can be added for its own path.
                    if (!rlock.InterruptBlocking())
                    {
                        //since we didn't interrupt we cannot create another for a different path so we want this created first for the original path so we should remove it now.
                        RemovePathLock(rlock);
                    }
                }
                else
                {

                    // An existing writer on this path or a related path is returned as is; callers
                    // share it rather than getting a new lock.
                    WriterPathLock shared = tmpLock as WriterPathLock;
                    shared.Begin();
                    return shared;
                }

            }
            // place a lock.
            WriterPathLock wlck = new WriterPathLock(this, path);
            wlck.Stack = Environment.StackTrace;
            // If an interrupted reader still holds this exact key, Add throws on the duplicate.
            _inUsePaths.Add(path, wlck);
            wlck.Begin();
            return wlck;
        }

        public bool IsPathLockedForWriting(string path)
        {
            PathMatch pm = WhereIsPathInUse(path);
            if (pm.pathLock is WriterPathLock)
            {
                if (OnLogEvent != null)
                {
                    OnLogEvent(string.Format("Path {0} is locked for writing at {1} from {2}", path, pm.pathLock.Path, ((WriterPathLock)pm.pathLock).Stack));
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Exact matches win; otherwise the first related entry in hashtable order is returned, so
        /// with several related locks which one is picked is not fixed. Null returns a match of
        /// type None.
        /// </summary>
        public PathMatch WhereIsPathInUse(string path)
        {

            PathMatch pm = new PathMatch();
            if (path != null)
            {
                if (_inUsePaths.ContainsKey(path))
                {
                    pm.matchType = PathMatch.MatchType.Exact;
                    pm.pathLock = (IPathLock)_inUsePaths[path];
                }
                else
                {
                    lock (_inUsePaths.SyncRoot)
                    {
                        foreach (DictionaryEntry de in _inUsePaths)
                        {

                            string testPath = de.Key.ToString();
                            // Descendent means the requested path lies inside a locked path; Ancestor
                            // means a locked path lies inside the requested one.
                            if (PathUtils.IsWithinPath(path, testPath))
                            {
                                pm.matchType = PathMatch.MatchType.Descendent;
                                pm.pathLock = (IPathLock)de.Value;
                                break;
                            }
                            else if (PathUtils.IsWithinPath(testPath, path))
                            {
                                pm.matchType = PathMatch.MatchType.Ancestor;
                                pm.pathLock = (IPathLock)de.Value;
                                break;
                            }
                        }
                    }
                }
            }
            return pm;
        }

        public void UnlockExactPath(string path)
        {
            if (_inUsePaths.ContainsKey(path))
            {
                IPathLock thelock = (IPathLock)_inUsePaths[path];
                // End returning true means the lock has no more users and can leave the table.
                if (thelock.End())
                {
                    _inUsePaths.Remove(thelock);
                }
            }
        }

        public void UnlockPath(string path)
        {
            PathMatch pm = WhereIsPathInUse(path);
            if (pm.matchType != PathMatch.MatchType.None)
            {
                IPathLock thelock = pm.pathLock;
                if (thelock.End())
                {
                    _inUsePaths.Remove(thelock);
                }
            }
        }
        public bool AbortActivityForPath(string path)
        {
            PathMatch pm = WhereIsPathInUse(path);
            if (pm.matchType != PathMatch.MatchType.None)
            {
                // We only interrupt reads not writes
                ReaderPathLock rlock = pm.pathLock as ReaderPathLock;
                if (rlock != null)
                {
                    // The entry is removed by the requested path, which may differ from the key of
                    // an ancestor or descendant lock.
                    if (rlock.InterruptBlocking())
                    {
                        _inUsePaths.Remove(path);
                        return true;
                    }
                    else
                    {
                        // Still busy - this lock is in progress.
                        return false;
                    }
                }
                else
                {
                    // Not interuptable
                    return false;
                }
            }
            else
            {
                // Not in use so is interrupted.
                return true;
            }

        }


        /// <summary>
        /// Attempt to abort all reader activity and entirely disable all new readers from performing
        ///  activity.  This is to be used if you are intending to change the path of the root.
        /// </summary>
        /// <returns></returns>
        public bool AbortAllActivity()
        {
            // Flag that no more activity is to be performed for readers.
            _allInterrupted = true;
            // Iterates over a snapshot so locks removed while waiting do not break the
            // enumeration.
            Hashtable paths = (Hashtable)_inUsePaths.Clone();
            // First send single interrupt to all methods currently performing work.
            foreach (IPathLock lck in paths.Values)
            {
                ReaderPathLock reader = lck as ReaderPathLock;
                if (reader != null)
                {
                    // All readers are signalled first and only then waited on, so they wind down
                    // in parallel rather than one after another.
                    reader.Interrupt();
                }
            }
            //Now wait for them all to respond
            bool isBusy = false;
            foreach (IPathLock lck in paths.Values)
            {
                ReaderPathLock reader = lck as ReaderPathLock;
                if (reader != null)
                {
                    if (!reader.WaitUntilInactive())
                    {
                        isBusy = true;
                    }
                }
            }
            // True only when every reader reported inactive; _allInterrupted stays set in either
            // case.
            return !isBusy;
        }

        internal void RemovePathLock(IPathLock pathLock)
        {
            _inUsePaths.Remove(pathLock.Path);
        }
        #endregion
    }
}
