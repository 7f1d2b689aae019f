namespace Gardalia.Interfaces
{
    /// <summary>
    /// Where a path meets the locks the coordinator holds: the lock found and how its path relates
    /// to the one asked about.
    /// </summary>
    public class PathMatch
    {
        public enum MatchType
        {
            None,
            Exact,
            Ancestor,
            Descendent
        }

        public MatchType matchType = MatchType.None;
        public IPathLock pathLock;
    }
}
