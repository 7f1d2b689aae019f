/*
 * Wraps a File, reading Path, ID and DataID straight from it. The constructor overwrites the
 * File's Path with the directory part of the given path. Equality and hashing use only ID, so two
 * wrappers with the same ID count as one in sets and dictionaries.
 */
using System;
using RestoreUI.Interfaces;
using static RestoreUI.Common;

namespace RestoreUI
{
    public class RestoreObject : IRestoreObject
    {
        public File File { get; set; }

        public string Path
        {
            get
            {
                return File.Path;
            }
        }

        public string ID
        {
            get
            {
                return File.ID;
            }
        }

        public long DataID
        {
            get
            {
                return File.DataID;
            }
        }

        public RestoreObject(File File, string Path)
        {
            this.File = File;
            // Modifies the shared File itself. For example, c:\data\a.txt stores c:\data on the
            // File.
            this.File.Path = System.IO.Path.GetDirectoryName(Path);
        }

        /// <summary>
        /// Any non-RestoreObject, including null, is unequal. A null ID on this side throws.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is RestoreObject)
            {
                return ((RestoreObject)obj).ID.Equals(this.ID);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }
    }
}
