using System.Text.RegularExpressions;

namespace Gardalia.Objects
{
    /// <summary>
    /// A rule of the service for uploading only the changed blocks of a file: which files
    /// (a pattern on the lower-case path, a size range, backup or drive), the block size and the
    /// largest share of changed data for which a partial upload is still worth it.
    /// </summary>
    public class PartialUploadRule
    {
        public enum ApplyTypes
        {
            All = 0,
            Backup = 1,
            Briefcase = 2
        }

        public enum BlockSizeTypes
        {
            BlockSizeAbsolute,
            BlockSizePercent
        }

        public PartialUploadRule(Regex pattern, ApplyTypes applyType, long minSize, long maxSize, long diffBlock, BlockSizeTypes blockSizeType, double maxChange)
        {
            Pattern = pattern;
            ApplyType = applyType;
            MinSize = minSize;
            MaxSize = maxSize;
            DiffBlock = diffBlock;
            BlockSizeType = blockSizeType;
            MaxChange = maxChange;
        }

        public Regex Pattern { get; private set; }
        public ApplyTypes ApplyType { get; private set; }
        public long MinSize { get; private set; }
        public long MaxSize { get; private set; }
        public long DiffBlock { get; private set; }
        public BlockSizeTypes BlockSizeType { get; private set; }
        public double MaxChange { get; private set; }

        /// <summary>
        /// True when the rule covers the item; lowerPath is its path in lower case.
        /// </summary>
        public bool IsMatch(GardaliaFileData fileData, string lowerPath)
        {
            if (ApplyType == ApplyTypes.Backup && !fileData.Backup) return false;
            if (ApplyType == ApplyTypes.Briefcase && fileData.Backup) return false;
            if (fileData.Size < MinSize || (MaxSize > 0 && fileData.Size > MaxSize)) return false;
            return Pattern.IsMatch(lowerPath);
        }
    }
}
