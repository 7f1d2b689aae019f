using System;
using System.IO;

namespace Gardalia.Tests
{
    /// <summary>
    /// The service stand-in on the port the client's plain mode uses, with its own data folder and
    /// the accounts given as lines of its accounts file.
    /// </summary>
    sealed class Services : IDisposable
    {
        public const int Port = 50234;

        public readonly Gardalia.Service.Service Service;
        public readonly string Data;

        public Services(params string[] accounts)
        {
            Data = Path.Combine(Host.Home, "service-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Data);
            string file = Path.Combine(Data, "accounts");
            File.WriteAllLines(file, accounts);
            File.WriteAllText(Path.Combine(Host.Home, "host.conf"), "server.port=" + Port + "\n");
            Service = new Gardalia.Service.Service(Port, file, Data);
            Service.Start();
        }

        public void Dispose()
        {
            Service.Stop();
            File.Delete(Path.Combine(Host.Home, "host.conf"));
        }
    }
}
