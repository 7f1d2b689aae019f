using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Gardalia.Tests
{
    public class HostStartTests
    {
        [Fact]
        public void TheHostStartsTheProgramToTheWelcomeScreenAndRunsTypedCommands()
        {
            string here = Path.GetDirectoryName(typeof(HostStartTests).Assembly.Location);
            string root = Path.GetFullPath(Path.Combine(here, "..", "..", "..", "..", ".."));
            string home = Path.Combine(Host.Home, "host-start");
            Directory.CreateDirectory(home);
            var start = new ProcessStartInfo(Path.Combine(root, "stubs", "host", "gardalia-host"), "--home \"" + home + "\" --start \"" + Path.Combine(here, "Gardalia.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables.Remove("GARDALIA_HOST_EVENTS");
            using (Process host = Process.Start(start))
            {
                host.StandardInput.WriteLine("help");
                host.StandardInput.WriteLine("idents");
                host.StandardInput.WriteLine("call LanveVan.Startup:VerifyAccountUpgradeURL");
                host.StandardInput.WriteLine("quit");
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                Assert.True(host.WaitForExit(60000));

                Assert.Contains("host: eRunWelcomeGUI", output);
                Assert.Contains("verify ", output);
                Assert.Contains("result: 0 items", output);
            }
        }
    }
}
