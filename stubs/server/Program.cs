// Stand-in for the remote service (README.md): its command line.
using System;
using System.Threading;

namespace Gardalia.Service
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 50234;
            string accounts = null, data = null, address = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--accounts") accounts = args[i + 1];
                else if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--address") address = args[i + 1];
            }
            if (accounts == null || data == null)
            {
                Console.Error.WriteLine("usage: gardalia-server [--port N] [--address IP] --accounts FILE --data DIR");
                return 2;
            }
            new Service(port, accounts, data, address == null ? null : System.Net.IPAddress.Parse(address)).Start();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
