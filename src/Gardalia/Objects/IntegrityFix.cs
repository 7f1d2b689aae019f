/*
 * Holds one integrity correction: the old path and id it applies to and the kind of fix, all set
 * at construction. Only NewPath can change afterwards.
 */
namespace Gardalia.Objects
{
    public class IntegrityFix
    {
        private string _oldpath;
        public string OldPath { get { return _oldpath; } }

        /// <summary>
        /// Starts as an empty string rather than null until a caller sets a destination.
        /// </summary>
        private string _newpath = "";
        public string NewPath
        {
            get { return _newpath; }
            set { _newpath = value; }
        }

        private string _id;
        public string Id { get { return _id; } }

        private IntegrityFixType _fix;
        public IntegrityFixType Fix { get { return _fix; } }

        public IntegrityFix(string oldpath, string id, IntegrityFixType fix)
        {
            _oldpath = oldpath;
            _id = id;
            _fix = fix;
        }
    }
}
