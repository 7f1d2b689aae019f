/*
 * Holds the fields of one restore entry as independent settable properties with no validation, and
 * shows itself by name when turned into text.
 */
using System;
using System.Windows.Forms;


namespace RestoreUI
{
    public class RestoreEntryReadEventArgs
    {
        private string name;
        /// <summary>
        /// Uploaded starts false and Type starts at 0 until a sender assigns them.
        /// </summary>
        private bool uploaded;
        private string id;
        /// <summary>
        /// ParentID is stored as given, and nothing here checks that it matches another entry's ID.
        /// </summary>
        private string parentID;
        private string rowVersion;
        private short type;
        private string path;

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public bool Uploaded
        {
            get
            {
                return this.uploaded;
            }
            set
            {
                this.uploaded = value;
            }
        }

        public string ID
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        public string ParentID
        {
            get
            {
                return this.parentID;
            }
            set
            {
                this.parentID = value;
            }
        }

        public string RowVersion
        {
            get
            {
                return this.rowVersion;
            }
            set
            {
                this.rowVersion = value;
            }
        }

        public short Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }

        public string Path
        {
            get
            {
                return this.path;
            }
            set
            {
                this.path = value;
            }
        }

        /// <summary>
        /// Returns only Name, so any list or text that formats this object shows the entry's name;
        /// string.Format turns a null Name into an empty string rather than null, so Name = null
        /// gives "".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}", this.Name);
        }
    }
}
