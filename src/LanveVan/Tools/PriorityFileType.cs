using System.Collections;

namespace LanveVan.Tools
{
    /// <summary>
    /// A group of file extensions that share a transfer priority: a line "index|ext,ext|type" of
    /// the file-types file.
    /// </summary>
    public class PriorityFileType
    {
        public PriorityFileType(int index, string type, ArrayList fileTypes)
        {
            Index = index;
            Type = type;
            FileTypes = (string[])fileTypes.ToArray(typeof(string));
        }

        public int Index { get; private set; }
        public string Type { get; private set; }
        public string[] FileTypes { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}|{1}|{2}", Index, string.Join(",", FileTypes), Type);
        }
    }
}
