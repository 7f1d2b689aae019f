/*
 * Builds the list of files chosen for restore, each entry pairing a clone of a file with a target
 * path. IncludePathForRestore adds an entry only when an equal one is not already present, raising
 * OnRestoreLeafAdded on success. A bad file name or an over-long path is logged through Reporter
 * with localised text and reported as false rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using static RestoreUI.Common;
using RestoreUI.Localisation;
using RestoreUI.Utilities.Diagnostics;
using RestoreUI.Interfaces;
using RestoreUI.Utilities;
using System.IO;

namespace RestoreUI
{
    public class RestoreSet : IRestoreSet
    {
        /// <summary>
        /// Entries keep the order they were added in.
        /// </summary>
        private List<RestoreObject> Entries;

        public string Name { get; private set; }

        public RestoreSet()
        {
            Entries = new List<RestoreObject>();

            // Default name
            Name = "Default";
        }

        public ICollection Values
        {
            get
            {
                // Returns the live list, not a copy; once ClearRestoreSet swaps in a new list, a
                // collection fetched earlier still holds the old entries.
                return Entries;
            }
        }

        public event RestoreLeafAddedDelegate OnRestoreLeafAdded;
        public event RestoreLeafRemovedDelegate OnRestoreLeafRemoved;
        public event RestoreLeafAddExclusiveDelegate OnRestoreLeafAddExclusive;

        public void ClearRestoreSet()
        {
            lock (this)
                Entries = new List<RestoreObject>();
        }

        public int TotalPathCount()
        {
            return Entries.Count;
        }

        public void ClearRestoreSetExclusions()
        {
        }

        public bool IncludePathForRestore(Common.File File, string Path)
        {
            try
            {
                RestoreObject RestoreEntry = new RestoreObject((Common.File)File.Clone(), Path);

                // Duplicates are judged by RestoreObject equality; a duplicate is neither added
                // nor announced.
                if (!Entries.Contains(RestoreEntry))
                {
                    Entries.Add(RestoreEntry);
                    // With no subscribers the event field is null, so raising it is skipped.
                    if (OnRestoreLeafAdded != null)
                        OnRestoreLeafAdded(RestoreEntry);
                    return true;
                }
            }
            catch (ArgumentException)
            {
                // Could not add a file for restore (found invalid filename)
                Reporter.AddLogEntry(File.ID, Path, LocalisationManager.GetString("Common_FileNotRestored"), LocalisationManager.GetString("Common_FileNotRestored_InvalidFileName"), File.Size);
            }
            catch (PathTooLongException)
            {
                // Could not add a file for restore (path too long)
                Reporter.AddLogEntry(File.ID, Path, LocalisationManager.GetString("Common_FileNotRestored"), LocalisationManager.GetString("Common_FileNotRestored_PathTooLong"), File.Size);
            }
            // Reached both for a duplicate entry and after either caught exception.
            return (false);
        }

        public RestoreWatchStatus GetWatchStatus(string ID, string Path)
        {
            return (RestoreWatchStatus.None);
        }
    }
}
