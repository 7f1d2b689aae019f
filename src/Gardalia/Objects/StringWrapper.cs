/*
 * Wraps one string so it can use the same Pack/Unpack contract as the other objects. Its byte form
 * is just the length-prefixed string that BinaryWriter writes.
 */
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    public class StringWrapper : ITransmittable
    {
        private string _value;

        public string Value { get { return _value; } set { _value = value; } }

        public StringWrapper(string val)
        {
            _value = val;
        }

        public StringWrapper(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // A null value cannot be written, so set one before calling Pack.
                    writer.Write(_value);
                }

                return stream.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    _value = reader.ReadString();
                }
            }
        }
    }
}
