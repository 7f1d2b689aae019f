using System.Collections;

namespace Gardalia.Objects
{
    // represents 'converting' one set to another. takes two sets of data and stores something of a diff.
    public class SymmetricDifference
    {
        public ArrayList Added;
        public ArrayList Removed;
        public SymmetricDifference()
        {
            this.Added = new ArrayList();
            this.Removed = new ArrayList();
        }
        /// <summary>
        /// Lists are kept by reference and may be null here, unlike the default constructor, which
        /// always creates empty lists.
        /// </summary>
        public SymmetricDifference(ArrayList added, ArrayList removed)
        {
            this.Added = added;
            this.Removed = removed;
        }
    }
}
