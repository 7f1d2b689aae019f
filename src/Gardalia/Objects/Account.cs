using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// An account of the service as it answers a verification or login.
    /// Layout: int32 id, string username, string password, string firstName, string lastName, int16 type, int16 status, string subDomain, string autoLogin, string masterSubdomain, int32 brandId.
    /// </summary>
    public class Account : ITransmittable
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public AccountType Type { get; set; }
        public AccountStatus Status { get; set; }
        public string SubDomain { get; set; }
        public string AutoLogin { get; set; }
        public string MasterSubdomain { get; set; }
        public int BrandId { get; set; }

        public Account()
        {
        }

        public Account(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(Id);
                writer.Write(Username ?? string.Empty);
                writer.Write(Password ?? string.Empty);
                writer.Write(FirstName ?? string.Empty);
                writer.Write(LastName ?? string.Empty);
                writer.Write((short)Type);
                writer.Write((short)Status);
                writer.Write(SubDomain ?? string.Empty);
                writer.Write(AutoLogin ?? string.Empty);
                writer.Write(MasterSubdomain ?? string.Empty);
                writer.Write(BrandId);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                Id = reader.ReadInt32();
                Username = reader.ReadString();
                Password = reader.ReadString();
                FirstName = reader.ReadString();
                LastName = reader.ReadString();
                Type = (AccountType)reader.ReadInt16();
                Status = (AccountStatus)reader.ReadInt16();
                SubDomain = reader.ReadString();
                AutoLogin = reader.ReadString();
                MasterSubdomain = reader.ReadString();
                BrandId = reader.ReadInt32();
            }
        }
    }
}
