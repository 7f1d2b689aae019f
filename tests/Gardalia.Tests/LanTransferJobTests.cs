using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Gardalia.Communications;
using Gardalia.Mac;
using Gardalia.Objects;
using Gardalia.P2P;
using LanveVan;
using Xunit;

namespace Gardalia.Tests
{
    /// <summary>
    /// A LAN peer built from the program's own P2PHandler, in a network namespace of its own that
    /// a veth pair joins to the tests' namespace (tests/run.sh gives the tests one): it says it
    /// holds whatever data it is asked for, and serves the bytes it was given.
    /// </summary>
    public class LanTransferJobTests
    {
        const int CLONE_NEWNET = 0x40000000;

        [DllImport("libc", SetLastError = true)]
        static extern int unshare(int flags);

        [DllImport("libc")]
        static extern int gettid();

        static void Run(string command)
        {
            var info = new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false };
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, command);
            }
        }

        sealed class Peer : IDisposable
        {
            public readonly Dictionary<string, byte[]> Data = new Dictionary<string, byte[]>();
            public readonly ManualResetEvent Halfway = new ManualResetEvent(false);
            public readonly ManualResetEvent Proceed = new ManualResetEvent(false);
            public int Served;
            P2PHandler _handler;

            public Peer(string username)
            {
                int tid = 0;
                var joined = new ManualResetEvent(false);
                var started = new ManualResetEvent(false);
                var thread = new Thread(() =>
                {
                    tid = unshare(CLONE_NEWNET) == 0 ? gettid() : -1;
                    joined.Set();
                    started.WaitOne();
                    // Sockets made on this thread belong to its namespace.
                    _handler = new P2PHandler(new PeerInfo("peer-computer", "lan-peer", username));
                    _handler.AddUdpMessageHandler(MessageCode.RequestDataInfo, DataInfo);
                    _handler.AddTcpMessageHandler(MessageCode.DownloadData, Serve, true);
                    _handler.Start();
                    joined.Set();
                });
                thread.Start();
                joined.WaitOne();
                joined.Reset();
                Assert.True(tid > 0, "the peer's network namespace");
                Run("ip link add lanhost type veth peer name lanpeer netns " + tid);
                Run("ip addr add 10.213.0.1/24 dev lanhost && ip link set lanhost up && ip route add default dev lanhost");
                Run("nsenter --net=/proc/" + tid + "/ns/net sh -c 'ip link set lo up && ip addr add 10.213.0.2/24 dev lanpeer && ip link set lanpeer up && ip route add default dev lanpeer'");
                started.Set();
                joined.WaitOne();
            }

            /// <summary>
            /// Makes the peer hold data, under its SHA-256 as the client writes it.
            /// </summary>
            public void Hold(byte[] data)
            {
                lock (Data)
                    Data[BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(data)).Replace("-", "")] = data;
            }

            bool DataInfo(byte[][] data, ref Stream stream, PeerInfo peer)
            {
                DownloadDetails details = new DownloadDetails(data[0]);
                lock (Data)
                    if (Data.ContainsKey(details.Hash))
                        _handler.SendMessageToPeer(peer, MessageCode.DataAvailable, details);
                return true;
            }

            /// <summary>
            /// Writes half, waits to be let on, then writes the rest.
            /// </summary>
            bool Serve(byte[][] data, ref Stream stream, PeerInfo peer)
            {
                DownloadDetails details = new DownloadDetails(data[0]);
                byte[] bytes;
                lock (Data)
                    bytes = Data[details.Hash];
                Interlocked.Increment(ref Served);
                int half = (bytes.Length - (int)details.Offset) / 2;
                stream.Write(bytes, (int)details.Offset, half);
                stream.Flush();
                Halfway.Set();
                Proceed.WaitOne(30000);
                stream.Write(bytes, (int)details.Offset + half, bytes.Length - (int)details.Offset - half);
                stream.Flush();
                return true;
            }

            public void Dispose()
            {
                if (_handler != null)
                    _handler.Stop();
                Run("ip link del lanhost");
            }
        }

        [Fact]
        public void AFileOnTheServiceIsFetchedFromALanPeerThatHoldsItUnlessThePeerIsExcluded()
        {
            Assert.True(Environment.GetEnvironmentVariable("GARDALIA_TEST_NETNS") == "1", "run through tests/run.sh, which gives the tests a network namespace");
            StartupTests.ShowWelcome();
            using (var services = new Services("lena\tpw\tActive\tStandard\t2"))
            using (var peer = new Peer("lena"))
            {
                new Configuration("lena").EnableP2P = true;
                long mark = Host.Mark();
                SyncJobTests.StartSession("lena", "pw");
                try
                {
                    Assert.True(Host.WaitFor(() => Host.EventsSince(mark).Contains("eP2PPeerGroupChanged ciList=peer-computer"), 30));

                    byte[] data = new byte[200000];
                    new Random(1).NextBytes(data);
                    peer.Hold(data);
                    SyncJobTests.PutOnService(services, "lena", "lan.bin", data);

                    // While the peer is half way, the LAN queue shows the download.
                    Assert.True(peer.Halfway.WaitOne(60000));
                    IDictionary<string, object> item = Facade.LanTransferQueueItemAt(0);
                    peer.Proceed.Set();
                    Assert.Equal("lan.bin", item["Name"]);
                    Assert.Equal("Down", item["Direction"]);
                    Assert.Equal((long)data.Length, item["Size"]);
                    Assert.True(Host.WaitFor(() => { byte[] read = SyncJobTests.ReadFromDrive("/lan.bin", data.Length + 1); return read != null && read.SequenceEqual(data); }, 30));
                    Assert.Contains("eLanTransferDownloadTransferFinished filename=/lan.bin", Host.EventsSince(mark));
                    // Handing the download to the peer is no failed download.
                    Assert.DoesNotMatch("BriefcaseDownloadFinished path=/lan.bin .*didComplete=0", Host.EventsSince(mark));
                    Assert.Equal(1, peer.Served);

                    // A frame that does not unpack, sent to this computer's LAN port, is dropped.
                    using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", 8004))
                        client.GetStream().Write(new byte[] { 12, 0, 0, 0, 1, 0, 0, 0, 0xff, 0xff, 0xff, 0xff }, 0, 12);

                    // Excluded, the peer is not asked: the next file comes from the service.
                    DispatcherTests.Run(CommandType.eP2PChangePeerEnabledState, "clientIndent", "peer-computer", "excluded", 1);
                    byte[] second = System.Text.Encoding.UTF8.GetBytes("from the service");
                    peer.Hold(second);
                    SyncJobTests.PutOnService(services, "lena", "second.txt", second);
                    Assert.True(Host.WaitFor(() => { byte[] read = SyncJobTests.ReadFromDrive("/second.txt", 100); return read != null && read.SequenceEqual(second); }, 60));
                    Assert.Equal(1, peer.Served);
                }
                finally
                {
                    Startup.Stop();
                }
            }
        }
    }
}
