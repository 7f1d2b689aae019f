using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Synchronisation;
using Gardalia.Synchronisation.DataTransfer;
using Gardalia.Synchronisation.Queues;
using Xunit;

namespace Gardalia.Tests
{
    public class TransferQueueTests
    {
        [Fact]
        public void AnUploadWhoseConversationFailsIsToldRequeuedAndMarksTheQueue()
        {
            // A service that answers every request with a frame that does not unpack.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket socket = listener.AcceptSocket();
                        new Thread(() =>
                        {
                            try
                            {
                                while (socket.Receive(new byte[65536]) > 0)
                                    socket.Send(new byte[] { 12, 0, 0, 0, 1, 0, 0, 0, 0xff, 0xff, 0xff, 0xff });
                            }
                            catch (SocketException) { }
                            socket.Close();
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
            string conf = Path.Combine(Host.Home, "host.conf");
            System.IO.File.WriteAllText(conf, "server.port=" + ((IPEndPoint)listener.LocalEndpoint).Port + "\n");
            try
            {
                var session = Session.Create();
                IMetaDataHandler meta = session.MetadataHandler;
                string id = Guid.NewGuid().ToString("N");
                meta.CreateNewFilesystemObject(new Gardalia.Objects.File(id) { ParentId = meta.RootId, Name = "a.txt", Type = FileType.File, RowVersion = new byte[8] }, false);
                GardaliaFileData data = meta.LoadFileData(id);
                System.IO.File.WriteAllText(data.FullDataPath, "hello");
                data.Size = 5;
                data.Hash = "2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824";
                meta.SaveFileData(data);

                var upload = new FileUploadObject(session, meta.LoadFileData(id));
                bool? completed = null;
                upload.TransferFinished += (sender, didcomplete, reason) => completed = didcomplete;
                bool? haserrors = null;
                var queue = new TransferQueue(session, false, SyncDirection.Up);
                queue.OnFinishedTransfers += (errors, last) => haserrors = errors;
                queue.Start();
                queue.AddItem(upload);

                Host.WaitFor(() => haserrors != null, 30);
                Assert.False(completed);
                Assert.True(queue.HasErrors, "haserrors");
                Assert.True(meta.LoadFileData(id).Uploading, "uploading");
                // Nothing else waits, so the failed upload is merged back for the next try.
                Assert.Same(upload, queue.GetItemAt(0));
                queue.Stop();
            }
            finally
            {
                System.IO.File.Delete(conf);
                listener.Stop();
            }
        }
    }
}
