/*
 * Describes a stretch of a file by byte offset and length together with its hash, and turns it
 * into bytes and back. Pack writes Offset and Size as 8-byte integers and then the hash bytes.
 * Unpack reads them back in the same order and takes 32 hash bytes, so a full packed item is 48
 * bytes. Tag stays in memory only and is never packed.
 */
using System;
using System.Linq;
using Gardalia.Interfaces;
using System.IO;

namespace Gardalia.Objects
{
    [Serializable]
    public class FileHashItem : ITransmittable
    {
        private long _Offset;
        public long Offset
        {
            get { return _Offset; }
            set { _Offset = value; }
        }

        private long _Size;
        public long Size
        {
            get { return _Size; }
            set { _Size = value; }
        }

        private byte[] _Hash;
        public byte[] Hash
        {
            get { return _Hash; }
            set { _Hash = value; }
        }

        /// <summary>
        /// Unpack reads this many hash bytes, and ReadBytes returns fewer if the data ends early: a
        /// 40-byte buffer leaves 40 - 16 = 24 hash bytes.
        /// </summary>
        private const int _HashSize = 32;

        /// <summary>
        /// Tag is not written by Pack, so it is lost when an item is sent and rebuilt.
        /// </summary>
        private object _Tag = null;
        public object Tag { get { return _Tag; } set { _Tag = value; } }

        /// <summary>
        /// Empty constructor. Always Use Unpack() after this, or use the other ctor
        /// </summary>
        public FileHashItem()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="data">Packed item as byte data</param>
        public FileHashItem(byte[] data)
        {
            Unpack(data);
        }

        #region ITransmittable implementation
        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(_Offset);
                writer.Write(_Size);
                // The hash goes out with no length prefix, so Unpack can read it back only if it
                // is 32 bytes long.
                writer.Write(_Hash);

                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                _Offset = reader.ReadInt64();
                _Size = reader.ReadInt64();
                _Hash = reader.ReadBytes(_HashSize);
            }
        }
        #endregion
    }
}
