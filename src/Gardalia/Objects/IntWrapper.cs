using System.Linq;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// Packs to exactly 4 bytes, the int in BinaryWriter's little-endian layout, e.g. 1 becomes 01
    /// 00 00 00.
    /// </summary>
    public class IntWrapper : ITransmittable
    {
        /// <summary>
        /// Gets the wrapped int value
        /// </summary>
        private int _value;
        public int Value { get { return _value; } }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="val">The value to be wrapped</param>
        public IntWrapper(int val)
        {
            _value = val;
        }

        /// <summary>
        /// Constructor from packed data
        /// </summary>
        /// <param name="data">Packed data</param>
        public IntWrapper(byte[] data)
        {
            Unpack(data);
        }

        #region ITransmittable implementation

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(_value);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads only the first 4 bytes and ignores any extra; fewer than 4 bytes throws
        /// EndOfStreamException.
        /// </summary>
        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                _value = reader.ReadInt32();
            }
        }

        #endregion
    }
}
