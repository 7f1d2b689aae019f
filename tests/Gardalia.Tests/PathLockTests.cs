using Gardalia.Interfaces;
using LanveVan;
using Xunit;

namespace Gardalia.Tests
{
    public class PathLockTests
    {
        [Fact]
        public void AFolderReadAlsoCoversTheFilesBesideOneReadInsideIt()
        {
            var coordinator = new Coordinator();
            IPathLock folder = coordinator.LockPathForReading("/docs");
            IPathLock file = coordinator.LockPathForReading("/docs/a.txt");
            Assert.Equal(PathMatch.MatchType.Descendent, coordinator.WhereIsPathInUse("/docs/b.txt").matchType);
            file.End();
            Assert.Equal(PathMatch.MatchType.Descendent, coordinator.WhereIsPathInUse("/docs/b.txt").matchType);
            folder.End();
            Assert.Equal(PathMatch.MatchType.None, coordinator.WhereIsPathInUse("/docs/b.txt").matchType);
        }
    }
}
