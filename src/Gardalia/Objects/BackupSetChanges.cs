using System.Collections;

namespace Gardalia.Objects
{
    /// <summary>
    /// Represents changes made by diffing backup sets, these are then committed a meaningful way
    /// </summary>
    public class BackupSetChanges
    {
        private ArrayList _added;
        private ArrayList _removed;
        private ArrayList _changed;
        /// <summary>
        /// Moved is always created here, whichever constructor runs. The three lists are whatever
        /// the second constructor is given, including null.
        /// </summary>
        Hashtable _moved = new Hashtable();

        // Hashtable from fields to moved fields
        public Hashtable Moved
        {
            get { return _moved; }
        }

        public ArrayList Added
        {
            get { return _added; }
        }

        public ArrayList Removed
        {
            get { return _removed; }
        }

        public ArrayList Changed
        {
            get { return _changed; }
        }

        public BackupSetChanges()
        {
            this._added = new ArrayList();
            this._removed = new ArrayList();
            this._changed = new ArrayList();
        }
        // Created by comparison
        public BackupSetChanges(ArrayList added, ArrayList removed, ArrayList changed)
        {
            this._added = added;
            this._removed = removed;
            this._changed = changed;
        }
    }
}
