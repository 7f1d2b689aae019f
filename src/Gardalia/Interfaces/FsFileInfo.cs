namespace Gardalia.Interfaces
{
    public class FsFileInfo
    {
        public uint Attributes { get; set; }
        public string FileName { get; set; }

        /// <summary>
        /// Attributes stays 0 when this constructor is used.
        /// </summary>
        public FsFileInfo(string FileName)
        {
            this.FileName = FileName;
        }

        public FsFileInfo(string FileName,uint Attributes)
        {
            this.FileName = FileName;
            this.Attributes = Attributes;
        }
    }
}
