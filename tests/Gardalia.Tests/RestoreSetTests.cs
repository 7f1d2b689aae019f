using RestoreUI;
using RestoreUI.Utilities.Diagnostics;
using Xunit;

namespace Gardalia.Tests
{
    public class RestoreSetTests
    {
        static RestoreUI.Common.File Leaf(string id, string name)
        {
            return new RestoreUI.Common.File { ID = id, Name = name, Type = (short)RestoreUI.Common.ObjectType.File, Size = 10 };
        }

        [Fact]
        public void ATreeIsIncludedOnceEachAndUnrestorableNamesAreReported()
        {
            var set = new RestoreSet();
            int added = 0;
            set.OnRestoreLeafAdded += leaf => added++;
            Reporter.Init();

            Assert.True(set.IncludePathForRestore(Leaf("1", "a.txt"), "/r/a.txt"));
            Assert.True(set.IncludePathForRestore(Leaf("2", "b.txt"), "/r/docs/b.txt"));
            // The same item by another path is not taken twice.
            Assert.False(set.IncludePathForRestore(Leaf("1", "a.txt"), "/r/copy/a.txt"));
            Assert.Equal(2, set.TotalPathCount());
            Assert.Equal(2, added);
            foreach (RestoreObject entry in set.Values)
                Assert.Equal(entry.ID == "1" ? "/r" : "/r/docs", entry.Path);

            // A name the file system cannot hold is left out and reported as not restored.
            Assert.False(set.IncludePathForRestore(Leaf("3", "bad"), "/r/ba\0d"));
            Assert.Equal(2, set.TotalPathCount());
            Assert.Equal(1, Reporter.FilesNotRestored);
            Assert.True(Reporter.HasErrors);

            set.ClearRestoreSet();
            Assert.Equal(0, set.TotalPathCount());
        }
    }
}
