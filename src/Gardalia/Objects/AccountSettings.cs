using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// What an account may use and where its web pages are; the parameterless form gives the
    /// defaults for an account whose settings did not arrive (backup and drive on, no limits).
    /// Layout: bool backupEnabled, bool gardaliaEnabled, bool sharingEnabled, bool teamFoldersEnabled, string domain, string supportEmail, int32 clientLimit, int32 nasLimit, bool isAdminUser.
    /// </summary>
    public class AccountSettings : ITransmittable
    {
        public bool BackupEnabled { get; set; }
        public bool GardaliaEnabled { get; set; }
        public bool SharingEnabled { get; set; }
        public bool TeamFoldersEnabled { get; set; }
        public string Domain { get; set; }
        public string SupportEmail { get; set; }
        public int ClientLimit { get; set; }
        public int NasLimit { get; set; }
        public bool IsAdminUser { get; set; }

        public AccountSettings()
        {
            BackupEnabled = true;
            GardaliaEnabled = true;
            SharingEnabled = true;
            Domain = string.Empty;
            SupportEmail = string.Empty;
        }

        public AccountSettings(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(BackupEnabled);
                writer.Write(GardaliaEnabled);
                writer.Write(SharingEnabled);
                writer.Write(TeamFoldersEnabled);
                writer.Write(Domain ?? string.Empty);
                writer.Write(SupportEmail ?? string.Empty);
                writer.Write(ClientLimit);
                writer.Write(NasLimit);
                writer.Write(IsAdminUser);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                BackupEnabled = reader.ReadBoolean();
                GardaliaEnabled = reader.ReadBoolean();
                SharingEnabled = reader.ReadBoolean();
                TeamFoldersEnabled = reader.ReadBoolean();
                Domain = reader.ReadString();
                SupportEmail = reader.ReadString();
                ClientLimit = reader.ReadInt32();
                NasLimit = reader.ReadInt32();
                IsAdminUser = reader.ReadBoolean();
            }
        }
    }
}
