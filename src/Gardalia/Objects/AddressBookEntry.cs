using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// A person in the sharing address book.
    /// Layout: string firstName, string lastName, string emailAddress.
    /// </summary>
    public class AddressBookEntry : ITransmittable
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }

        public AddressBookEntry(string firstName, string lastName, string emailAddress)
        {
            FirstName = firstName;
            LastName = lastName;
            EmailAddress = emailAddress;
        }

        public AddressBookEntry(byte[] data)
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
                writer.Write(EmailAddress ?? string.Empty);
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
                EmailAddress = reader.ReadString();
            }
        }
    }
}
