using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// A single flag on the wire.
    /// Layout: bool value.
    /// </summary>
    public class BoolWrapper : ITransmittable
    {
        public bool Value { get; set; }

        public BoolWrapper(bool value)
        {
            Value = value;
        }

        public BoolWrapper(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(Value);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                Value = reader.ReadBoolean();
            }
        }
    }
}
