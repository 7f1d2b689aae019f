using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// What accompanies a problem report: the size of the zipped logs, the user's message and
    /// facts of the machine.
    /// Layout: int64 logsSize, bool compressed, string message, string oSVersion, string cPUInformation, int64 workingSet, string runtimeVersion, int64 diskFreeSpace, string browserVersion.
    /// </summary>
    public class LogDetails : ITransmittable
    {
        public long LogsSize { get; set; }
        public bool Compressed { get; set; }
        public string Message { get; set; }
        public string OSVersion { get; set; }
        public string CPUInformation { get; set; }
        public long WorkingSet { get; set; }
        public string RuntimeVersion { get; set; }
        public long DiskFreeSpace { get; set; }
        public string BrowserVersion { get; set; }

        public LogDetails(long logsSize, bool compressed, string message, string osVersion, string cpuInformation, long workingSet, string runtimeVersion, long diskFreeSpace, string browserVersion)
        {
            LogsSize = logsSize;
            Compressed = compressed;
            Message = message;
            OSVersion = osVersion;
            CPUInformation = cpuInformation;
            WorkingSet = workingSet;
            RuntimeVersion = runtimeVersion;
            DiskFreeSpace = diskFreeSpace;
            BrowserVersion = browserVersion;
        }

        public LogDetails(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(LogsSize);
                writer.Write(Compressed);
                writer.Write(Message ?? string.Empty);
                writer.Write(OSVersion ?? string.Empty);
                writer.Write(CPUInformation ?? string.Empty);
                writer.Write(WorkingSet);
                writer.Write(RuntimeVersion ?? string.Empty);
                writer.Write(DiskFreeSpace);
                writer.Write(BrowserVersion ?? string.Empty);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                LogsSize = reader.ReadInt64();
                Compressed = reader.ReadBoolean();
                Message = reader.ReadString();
                OSVersion = reader.ReadString();
                CPUInformation = reader.ReadString();
                WorkingSet = reader.ReadInt64();
                RuntimeVersion = reader.ReadString();
                DiskFreeSpace = reader.ReadInt64();
                BrowserVersion = reader.ReadString();
            }
        }
    }
}
