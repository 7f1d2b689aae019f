/*
 * Carries a list of path strings as one UTF-16 little-endian text. Pack joins the paths with '*'
 * and ends the text with a null character, and Unpack splits it back into the array.
 */
using System;
using System.Text;

namespace Gardalia.Objects
{
    public class NativePath : Interfaces.ITransmittable
    {
        string[] _paths;
        public string[] Paths { get { return _paths; } }

        public NativePath(byte[] data)
        {
            string paths = Encoding.Unicode.GetString(data, 0, data.Length).TrimEnd('\0');
            _paths = paths.Split('*');
        }

        public NativePath(string[] paths)
        {
            _paths = paths;
        }

        public NativePath()
        {
        }

        public byte[] Pack()
        {
            // Example: {"a","b"} becomes "a*b\0", which is 8 bytes. An empty array packs to the
            // terminator alone and unpacks as one empty string.
            string combined = String.Join("*", _paths);
            return Encoding.Unicode.GetBytes(combined + '\0');
        }

        public void Unpack(byte[] data)
        {
            string paths = Encoding.Unicode.GetString(data, 0, data.Length).TrimEnd('\0');
            _paths = paths.Split('*');
        }
    }
}
