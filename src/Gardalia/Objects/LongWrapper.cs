/*
 * Holds one 64-bit integer and converts it to and from an 8-byte buffer, so a bare long can use
 * the same Pack/Unpack path as the other objects. The byte[] constructor simply calls Unpack.
 */
using System;
using System.IO;

namespace Gardalia.Objects
{
    [Serializable]
    public class LongWrapper : Interfaces.ITransmittable
    {
        long _value = 0;
        public long Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public LongWrapper() { }
        public LongWrapper(long val) { _value = val; }

        public LongWrapper(byte[] data) {
            this.Unpack(data);
        }

        /// <summary>
        /// BinaryWriter writes little-endian, so a Value of 1 packs to 01 00 00 00 00 00 00 00.
        /// </summary>
        public byte[] Pack() {
            using (MemoryStream memoryStream = new MemoryStream()) {
                using (BinaryWriter writer = new BinaryWriter((Stream)memoryStream)) {
                    writer.Write(_value);
                }
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Only the first 8 bytes are read. A shorter buffer throws EndOfStreamException, and any
        /// extra bytes are ignored.
        /// </summary>
        public void Unpack(byte[] data) {
            using (MemoryStream memory = new MemoryStream(data)) {
                using (BinaryReader reader = new BinaryReader((Stream)memory)) {
                    _value = reader.ReadInt64();
                }
            }
        }
    }
}
