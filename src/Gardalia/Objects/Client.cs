using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// A registered computer of an account: the ident the service gave it, the label the user
    /// sees and the identifier of the machine. Layout: string uniqueId, string label, string compIdent.
    /// </summary>
    public class Client : ITransmittable
    {
        public string UniqueId { get; set; }
        public string Label { get; set; }
        public string CompIdent { get; set; }

        public Client(string label)
        {
            Label = label;
            UniqueId = string.Empty;
            CompIdent = string.Empty;
        }

        public Client(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(UniqueId ?? string.Empty);
                writer.Write(Label ?? string.Empty);
                writer.Write(CompIdent ?? string.Empty);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                UniqueId = reader.ReadString();
                Label = reader.ReadString();
                CompIdent = reader.ReadString();
            }
        }
    }
}
