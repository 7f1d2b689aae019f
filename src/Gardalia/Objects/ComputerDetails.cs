using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// The facts of this computer that the client reports to the service.
    /// Layout: string hostName, string identifier, string oSVersion, string hDD, string processor, string memory, string iP.
    /// </summary>
    public class ComputerDetails : ITransmittable
    {
        public string HostName { get; set; }
        public string Identifier { get; set; }
        public string OSVersion { get; set; }
        public string HDD { get; set; }
        public string Processor { get; set; }
        public string Memory { get; set; }
        public string IP { get; set; }

        public ComputerDetails()
        {
        }

        public ComputerDetails(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(HostName ?? string.Empty);
                writer.Write(Identifier ?? string.Empty);
                writer.Write(OSVersion ?? string.Empty);
                writer.Write(HDD ?? string.Empty);
                writer.Write(Processor ?? string.Empty);
                writer.Write(Memory ?? string.Empty);
                writer.Write(IP ?? string.Empty);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                HostName = reader.ReadString();
                Identifier = reader.ReadString();
                OSVersion = reader.ReadString();
                HDD = reader.ReadString();
                Processor = reader.ReadString();
                Memory = reader.ReadString();
                IP = reader.ReadString();
            }
        }
    }
}
