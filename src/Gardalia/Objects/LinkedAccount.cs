using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// Another account that this user may switch to.
    /// Layout: string firstName, string lastName, string subDomain.
    /// </summary>
    public class LinkedAccount : ITransmittable
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string SubDomain { get; set; }

        public LinkedAccount(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(FirstName ?? string.Empty);
                writer.Write(LastName ?? string.Empty);
                writer.Write(SubDomain ?? string.Empty);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                FirstName = reader.ReadString();
                LastName = reader.ReadString();
                SubDomain = reader.ReadString();
            }
        }
    }
}
