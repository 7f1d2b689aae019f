#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Gardalia.Common;
using Gardalia.Interfaces;
using Gardalia.Objects;

#endregion

namespace Gardalia.Factory {
    /// <summary>
    /// A set of backup roots.
    /// </summary>
    public class BackupSet : IBackupSet {
        /// <summary>
        /// Separator that every root path is trimmed of on the way in, so "C:\Data\" and "C:\Data"
        /// name the same root.
        /// </summary>
        private static readonly char[] _slash = new char[] { Path.DirectorySeparatorChar };

        /// <summary>
        /// Sorted path index kept in step with _backupRoots. Every add and remove touches both, and
        /// all searches for a path's enclosing or enclosed roots go through this one.
        /// </summary>
        private PathCollection _backupRootPaths = new PathCollection();
        // HashTable has a faster contains operation, and the order is not important
        private readonly Hashtable _backupRoots =
            new Hashtable(CaseInsensitiveHashCodeProvider.Default, CaseInsensitiveComparer.Default);

        /// <summary>
        /// An collection of all backup roots.
        /// </summary>
        public ICollection BackupRoots {
            // Hashtable order, so callers must not rely on any ordering of the roots.
            get { return _backupRoots.Values; }
        }

        /// <summary>
        /// An collection of all backup root paths.
        /// </summary>
        public ICollection BackupRootPaths {
            get { return _backupRoots.Keys; }
        }

        /// <summary>
        /// Invoked whenever a backup root is added to the set.
        /// </summary>
        public event BackupRootAddedDelegate OnBackupRootAdded;

        /// <summary>
        /// Invoked whenever a backup root is removed from the set.
        /// </summary>
        public event BackupRootRemovedDelegate OnBackupRootRemoved;

        /// <summary>
        /// Invoked whenever a backup root is updated in the set.
        /// </summary>
        public event BackupRootUpdatedDelegate OnBackupRootUpdated;

        /// <summary>
        /// Creates a new set.
        /// </summary>
        public BackupSet() {}

        /// <summary>
        /// Creates a copy of this set.
        /// </summary>
        /// <returns>The copy.</returns>
        public BackupSet Clone() {
            BackupSet clone = new BackupSet();

            // Clone the backupRootPaths
            clone._backupRootPaths = _backupRootPaths.Clone();

            // Clone each BackupRoot
            foreach (BackupRoot root in _backupRoots.Values) {
                // Keyed by root.Path as the original was, so lookups on the clone behave the same.
                // Each root is cloned, so changes to the clone's roots leave this set unchanged.
                clone._backupRoots.Add(root.Path, root.Clone());
            }

            return clone;
        }

        /// <summary>
        /// Clear the set.
        /// </summary>
        public void Clear() {
            // Both collections are cleared together so the index and the table stay in step. No
            // OnBackupRootRemoved events fire here.
            _backupRootPaths.Clear();
            _backupRoots.Clear();
        }

        /// <summary>
        /// Does this set contain the supplied path?
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns>True if set contains path.</returns>
        public bool Contains(string path) {
            // Keys are stored without a trailing separator and compared case-insensitively, so
            // "c:\data" matches "C:\Data" but "C:\Data\" does not.
            return _backupRoots.ContainsKey(path);
        }

        /// <summary>
        /// Includes the supplied path for backup.
        /// </summary>
        /// <param name="path">The path to include for backup.</param>
        /// <returns>The path inclusion/exclusion to remove this path from the backup set.</returns>
        public string IncludePathForBackup(string path) {
            return IncludePathForBackup(path, false);
        }

        /// <summary>
        /// Includes the supplied path for backup.
        /// </summary>
        /// <param name="path">The path to include for backup.</param>
        /// <param name="hidden">The backup root will not be displayed when browsing backup roots (reflected in my computer)</param>
        /// <returns>The path inclusion/exclusion to remove this path from the backup set.</returns>
        public string IncludePathForBackup(string path, bool hidden) {
            // lookup the backup root segment this path belongs to...
            BackupRoot backupRoot = (BackupRoot)FindBackupRootForPath(path);
            // No root encloses the path, so it becomes a root itself and absorbs any existing
            // roots beneath it.
            if (backupRoot == null) {
                // backup root does not exist - create it
                // get the subpaths that will be within the new root
                ICollection subPaths = _backupRootPaths.Find(path).SubPaths;

                // add the new backup root - and get a reference to it
                AddBackupRoot(path.TrimEnd(_slash), hidden);
                // The root just added is found again by lookup because the private AddBackupRoot
                // result is only a bool here. The lookup can be null if the add was rejected.
                backupRoot = (BackupRoot)FindBackupRootForPath(path);

                // merge in the subpaths
                if (subPaths.Count > 0) {
                    // SubPaths is read before the add, so it holds only the roots that existed
                    // beneath the path before it became a root.
                    foreach (string subPath in subPaths) {
                        // Each sub-root is taken out of the set before its settings are merged, so
                        // no nested roots remain.
                        BackupRoot subRoot = RemoveBackupRoot(subPath);
                        backupRoot.Merge(subRoot, false);
                    }
                }
            } else {
                // include folder in backup root
                backupRoot.IncludePath(path);
            }

            // the path inclusion/exclusion is the path itself
            return path;
        }

        /// <summary>
        /// Excludes the supplied path from being backed up.
        /// </summary>
        /// <param name="path">The path to exclude from backup.</param>
        /// <returns>The path inclusion/exclusion to remove this path from the backup set (returns empty string if an exclusion is not possible).</returns>
        public string ExcludePathForBackup(string path) {
            // The order of these checks matters. An exact root is dropped whole, a path under a
            // root becomes an exclusion, and a path above roots drops all of them.
            PathSearchResult psr = _backupRootPaths.Find(path);
            if (psr.IsExactMatch) {
                // the path matches exactly one of the roots
                // remove the backup root
                RemoveBackupRoot(path);
                return path;
            }

            // Nearest enclosing root. The exclusion is recorded on that root, and the returned
            // path is what undoes it.
            if (psr.FirstSuperPath != null) {
                // this path is under a backup root - exclude it
                BackupRoot br = GetBackupRootAtPath(psr.FirstSuperPath);
                if (br.ExcludePath(path)) {
                    // exclusion successful
                    return path;
                }

                // exclusion failed
                return string.Empty;
            }

            // The path is not inside any root but holds roots, so removing them is enough and
            // nothing needs recording as an exclusion.
            if (psr.FirstSubPath != null) {
                // this path contains backup roots - remove them
                foreach (string subPath in psr.SubPaths) {
                    RemoveBackupRoot(subPath);
                }

                // exclusions not required
                return path;
            }

            // exclusion is not possible
            return string.Empty;
        }

        /// <summary>
        /// Is the supplied path included for backup or contain included sub paths?
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns>True if included or includes subpaths.</returns>
        public bool IsIncludeOrHasInclusions(string path) {
            PathSearchResult psr = _backupRootPaths.Find(path);
            if (psr.IsExactMatch) {
                return true;
            }

            // GetBackupRootAtPath returns null for a null or empty FirstSuperPath, so a path with
            // no enclosing root falls through to the check for roots beneath it.
            BackupRoot br = GetBackupRootAtPath(psr.FirstSuperPath);
            if (br != null && !br.IsPathExcluded(path, true)) {
                return true;
            }
            // The path is excluded within its root, but it still counts if something below it is
            // re-included.
            return (br != null && br.PathHasInclusions(path)) || psr.FirstSubPath != null;
        }

        /// <summary>
        /// Is the supplied path included for backup?
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <param name="isFile">Is the supplied path a file?</param>
        /// <returns>True if included.</returns>
        public bool IsIncludedForBackup(string path, bool isFile) {
            return IsIncludedForBackup(path, isFile, true);
        }

        /// <summary>
        /// Is the supplied path included for backup?
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <param name="isFile">Is the supplied path a file?</param>
        /// <param name="checkExclusions">If false, exclusions will not be checked (by default exclusions will be checked).</param>
        /// <returns>True if included.</returns>
        public bool IsIncludedForBackup(string path, bool isFile, bool checkExclusions) {
            PathSearchResult psr = _backupRootPaths.Find(path);
            if (psr.IsExactMatch) {
                return true;
            }

            BackupRoot br = GetBackupRootAtPath(psr.FirstSuperPath);
            // When checkExclusions is false, any path under a root counts as included. The
            // directory flag passed on is the inverse of isFile.
            return br != null && (!checkExclusions || !br.IsPathExcluded(path, !isFile));
        }

        /// <summary>
        /// Returns the containing backup root for the path.
        /// </summary>
        /// <param name="path">The path to search for.</param>
        /// <returns>Null if there is no containing backup root.</returns>
        public IBackupRoot FindBackupRootForPath(string path) {
            // Finds the root at the path itself if there is one, otherwise the nearest enclosing
            // root. Returns null when neither exists.
            return GetBackupRootAtPath(_backupRootPaths.Find(path).FindSelfOrFirstSuperPath());
        }

        /// <summary>
        /// Returns the backup root with the supplied path.
        /// </summary>
        /// <param name="path">The path to use.</param>
        /// <returns>Null if there is no backup root at the supplied path.</returns>
        public BackupRoot GetBackupRootAtPath(string path) {
            if (!String.IsNullOrEmpty(path)) {
                if (_backupRoots.ContainsKey(path)) {
                    // The key test uses the path as given, so a path with a trailing separator is
                    // not found even though the lookup trims it.
                    return (BackupRoot)_backupRoots[path.TrimEnd(_slash)];
                }
            }
            return null;
        }

        /// <summary>
        /// Is the supplied path in a network drive already in the set?
        /// </summary>
        /// <param name="path">The path to use.</param>
        /// <returns>Is the path in a network drive already in the set? false if no path specified.</returns>
        public bool IsNetworkDeviceAlreadySelected(string path) {
            if (!String.IsNullOrEmpty(path)) {
                // Only the drive or share root of the path is compared, so any selected root on
                // the same device gives true.
                DirectoryInfo info = new DirectoryInfo(path);
                info = info.Root;

                foreach (BackupRoot root in _backupRoots.Values) {
                    // This is a substring test on the full root name, not a prefix test.
                    if (root.Path.Contains(info.FullName)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the watch status for the supplied path.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <param name="isFile">Is the path a file (false if folder).</param>
        /// <returns>The watch status.</returns>
        public BackupWatchStatus GetWatchStatus(string path, bool isFile) {
            PathSearchResult psr = _backupRootPaths.Find(path);
            BackupRoot br = GetBackupRootAtPath(psr.FindSelfOrFirstSuperPath());

            if (br != null) {
                // excluded?
                if (br.IsPathExcluded(path, !isFile)) {
                    // A folder that is excluded but holds re-included paths gets its own status,
                    // so it can be shown apart from a fully excluded one. Files never get this
                    // status.
                    return !isFile && br.PathHasInclusions(path)
                               ? BackupWatchStatus.ExcludedWithInclusions
                               : BackupWatchStatus.Excluded;
                }

                // has exclusions?
                if (br.PathHasExclusions(path)) {
                    return BackupWatchStatus.WatchedWithExclusions;
                }

                // backed up
                return BackupWatchStatus.Watched;
            }

            // has backup roots inside it?
            if (psr.FirstSubPath != null) {
                // Reached only when no root covers the path but roots lie beneath it.
                return BackupWatchStatus.HasWatchedChildren;
            }

            // not backed up
            return BackupWatchStatus.None;
        }

        /// <summary>
        /// Diff this set with another.
        /// </summary>
        /// <param name="other">The other set to diff from.</param>
        /// <returns>The diff.</returns>
        public BackupSetChanges DiffFrom(IBackupSet other) {
            // "other" is the earlier state. Removed holds roots only in other, Added holds roots
            // only in this set, and Changed holds roots in both that differ.
            BackupSetChanges changes =
                new BackupSetChanges();

            // locate changes and deletions
            foreach (BackupRoot br in other.BackupRoots) {
                // Does the backupRootPaths exist?
                if (_backupRoots.ContainsKey(br.Path)) {
                    // changed?
                    BackupRoot current = ((BackupRoot)_backupRoots[br.Path]);
                    if (!current.Equals(br)) {
                        // The current version is recorded, not the one from other.
                        changes.Changed.Add(current);
                    }
                } else {
                    changes.Removed.Add(br);
                }
            }

            // locate additions
            foreach (BackupRoot br in BackupRoots) {
                if (!other.Contains(br.Path)) {
                    changes.Added.Add(br);
                }
            }

            // lookup all moved paths
            foreach (BackupRoot addBr in changes.Added) {
                foreach (BackupRoot removeBr in changes.Removed) {
                    // is an added backup watch within a removed one?
                    if (PathUtils.IsWithinPath(addBr.Path, removeBr.Path)) {
                        // Several added roots under the same removed root share one MovedRoots,
                        // keyed by the shallow path.
                        MovedRoots movedRoots = AddMovedRoot(
                                                             changes.Moved,
                                                             MovedRoots.MoveDirection.MovedDeeper,
                                                             removeBr);
                        movedRoots.AddDeepWatch(addBr);
                    } else if (PathUtils.IsWithinPath(removeBr.Path, addBr.Path)) {
                        // does a removed root fall within a added one?
                        MovedRoots mr = AddMovedRoot(
                                                     changes.Moved,
                                                     MovedRoots.MoveDirection.MovedShallower,
                                                     addBr);
                        mr.AddDeepWatch(removeBr);
                    }
                }
            }

            // remove moved root watches from additions and deletion
            foreach (MovedRoots movedRoots in changes.Moved.Values) {
                // Moved roots are taken out of Added and Removed only after all pairs are found,
                // because removing them inside the loops above would change collections being
                // enumerated.
                changes.Added.Remove(movedRoots.ShallowWatch);
                changes.Removed.Remove(movedRoots.ShallowWatch);
                foreach (BackupRoot removeBr in movedRoots.DeepWatches) {
                    changes.Added.Remove(removeBr);
                    changes.Removed.Remove(removeBr);
                }
            }

            return changes;
        }

        /// <summary>
        /// Adds a new merged backup root.
        /// </summary>
        /// <param name="fileData">The GardaliaFileData to create the backup root from.</param>
        /// <param name="mergeRoot">The backup root to merge.</param>
        public BackupRoot AddMergedBackupRoot(GardaliaFileData fileData, BackupRoot mergeRoot) {
            // create the new backup root
            BackupRoot br = AddBackupRoot(fileData);

            // merge the sub backup root into it
            br.Merge(mergeRoot, true);

            // Null from AddBackupRoot is not handled here, so the path in fileData must not
            // already be a root.
            return br;
        }

        /// <summary>
		/// Adds a new backup root.
        /// </summary>
		/// <param name="fileData">The GardaliaFileData to create the backup root from.</param>
		/// <returns>The newly added backup root, or null if it already existed.</returns>
		public BackupRoot AddBackupRoot(GardaliaFileData fileData) {
            // create the new backup root
            BackupRoot br = new BackupRoot(fileData);
            // Null is returned when the path already exists. The existing root is left unchanged
            // and no event fires.
            if (AddBackupRoot(br)) {
                return br;
            }

            // could not add backup root
            return null;
        }

        /// <summary>
		/// Adds a new backup root.
        /// </summary>
		/// <param name="path">The path to use.</param>
        /// <param name="hidden">The backup root will not be displayed when browsing backup roots (reflected in my computer)</param>
        /// <returns>True - new root added<br/>False - backup set already contains supplied path</returns>
        public bool AddBackupRoot(string path, bool hidden) {
            // create the new backup root
            BackupRoot br = AddBackupRoot(path);
            // Hidden is set only on a newly created root. An existing root keeps its flag and
            // false is returned.
            if (br != null) {
                // set as hidden
                br.Hidden = hidden;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes a backup root.
        /// </summary>
        /// <param name="path">The path to remove.</param>
        /// <returns>null - could not remove path</returns>
        public BackupRoot RemoveBackupRoot(string path) {
            // get rid of the directory separator
            path = path.TrimEnd(_slash);

            if (_backupRoots.ContainsKey(path)) {
                BackupRoot backupRoot = (BackupRoot)_backupRoots[path];
                // Goes through the root overload so both collections are updated and the removal
                // event fires.
                RemoveBackupRoot(backupRoot);
                return backupRoot;
            }

            return null;
        }

        /// <summary>
        /// Removes a backup root.
        /// </summary>
        /// <param name="backupRoot">The backup root to remove.</param>
        /// <returns>true - backup root removed<br/>false - could not remove path</returns>
        public bool RemoveBackupRoot(BackupRoot backupRoot) {
            if (_backupRoots.ContainsKey(backupRoot.Path)) {
                _backupRoots.Remove(backupRoot.Path);
                // Both collections are updated before the event, so handlers see the set without
                // this root.
                _backupRootPaths.Remove(backupRoot.Path);

                if (OnBackupRootRemoved != null) {
                    OnBackupRootRemoved(backupRoot);
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Fires the OnBackupRootUpdated event
        /// </summary>
        /// <param name="root">The root that was updated</param>
        public void FireOnBackupRootUpdated(IBackupRoot root) {
            if (OnBackupRootUpdated != null) OnBackupRootUpdated(root);
        }

        /// <summary>
        /// Trims the trailing separator so the stored key matches the form used by the lookups.
        /// </summary>
        private BackupRoot AddBackupRoot(string path) {
            // get rid of the directory separator
            path = path.TrimEnd(_slash);

            // create the new backup root
            BackupRoot br = new BackupRoot(path);
            if (AddBackupRoot(br)) {
                return br;
            }

            // could not add backup root
            return null;
        }

        private bool AddBackupRoot(BackupRoot backupRoot) {
            // Duplicates are rejected without replacing the root, so events and the index see each
            // path only once.
            if (!_backupRoots.ContainsKey(backupRoot.Path)) {
                _backupRoots.Add(backupRoot.Path, backupRoot);
                _backupRootPaths.Add(backupRoot.Path);

                if (OnBackupRootAdded != null) {
                    // Raised after both collections hold the root, so handlers can look it up.
                    OnBackupRootAdded(backupRoot);
                }

                return true;
            }

            // backup set already contains accountPath
            return false;
        }

        private static MovedRoots AddMovedRoot(Hashtable allMovedRoots,
                                               MovedRoots.MoveDirection direction,
                                               BackupRoot shallowWatch) {
            // create new or find existing set of moved roots
            MovedRoots movedRoots;
            // The direction from the first pair that creates the entry is kept, and later pairs
            // for the same shallow path reuse it.
            if (allMovedRoots.ContainsKey(shallowWatch.Path)) {
                movedRoots = (MovedRoots)allMovedRoots[shallowWatch.Path];
            } else {
                // create the new backup root
                movedRoots = new MovedRoots(direction, shallowWatch);
                allMovedRoots.Add(shallowWatch.Path, movedRoots);
            }
            return movedRoots;
        }
    }
}
