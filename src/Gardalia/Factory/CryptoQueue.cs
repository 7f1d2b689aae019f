/*
 * Converts the stored data of existing files between encrypted and plain form on a background
 * thread, in the direction set by the session's EncryptNewFiles setting when the thread starts.
 * Start launches ThreadProc, which asks the metadata handler for the ids to convert and queues
 * them. Each file is copied in 512 KiB chunks into a temporary .enc or .dec file under $LDTMP$,
 * resuming from any partial output, and then swapped in for the live data, with rollback on
 * failure. Files that cannot be handled yet are retried in later rounds. Other threads read
 * progress through Current and interrupt the file in progress with AbortCrypto or CancelCrypto,
 * which coordinate with the worker through queuelock, the Aborted flag and workEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardalia.Interfaces;
using Gardalia.Objects;
using System.Threading;
using System.IO;
using System.Collections;
using Gardalia.Crypto;
using Gardalia.Common;
using File = System.IO.File;

namespace Gardalia.Factory
{
    public class CryptoQueue : IRunnable, ILogName
    {
        /// <summary>
        /// Progress of the file being converted; the worker advances Position as bytes are written,
        /// and Size is the size recorded in the file data.
        /// </summary>
        public class CryptoProgress
        {
            public long Position { get; internal set; }
            public long Size { get { return FileData.Size; } }
            public GardaliaFileData FileData { get; private set; }

            internal CryptoProgress(GardaliaFileData fileData)
            {
                FileData = fileData;
            }
        }

        IUserSession _usersession = null;

        /// <summary>
        /// Guards _current, and is the monitor Stop pulses to cut short the worker's wait between
        /// retry rounds.
        /// </summary>
        object queuelock = new object();
        Thread _runner = null;
        Queue<string> _workqueue = null;
        CryptoProgress _current = null;
        /// <summary>
        /// Ids that failed in the current round; they move back into _workqueue once it drains.
        /// </summary>
        List<string> _requeue = new List<string>();

        /// <summary>
        /// Reset when ProcessFile starts a file and set when it ends, so abort and cancel callers
        /// can wait for the interrupted file to be released.
        /// </summary>
        ManualResetEvent workEvent = new ManualResetEvent(true);
        /// <summary>
        /// Set whenever no worker is running; Start waits on it so a new thread never overlaps one
        /// that is still finishing.
        /// </summary>
        ManualResetEvent _stopped = new ManualResetEvent(true);
        /// <summary>
        /// Set once ThreadProc has built its queue or found nothing to do, which releases
        /// Start(true).
        /// </summary>
        ManualResetEvent _initWaitEvent = new ManualResetEvent(true);

        /// <summary>
        /// Checked by the copy loop on each chunk; cleared when each file finishes.
        /// </summary>
        bool Aborted = false;
        bool shouldEncrypt = false;

        string tmpPath = null;
        byte[] buffer = null;

        public CryptoProgress Current { get { using (new LockSection(queuelock, this)) { return _current; } } }

        public CryptoQueue(IUserSession Usersession, string basePath)
        {
            _usersession = Usersession;
            // Temporary outputs are named by file id with .enc or .dec in this folder.
            tmpPath = Path.Combine(basePath, "$LDTMP$");
        }

        public event Action<bool> OnComplete;

        public bool Running { get; private set; }

        public int Size
        {
            get
            {
                return _workqueue == null ? 0 : _workqueue.Count;
            }
        }

        public String LogName { get { return "CryptoQueue"; } }

        public void Start(bool waitUntilStarted)
        {
            Start();
            if (waitUntilStarted)
                _initWaitEvent.WaitOne();
        }

        public void Start()
        {
            if (Running) return;
            // Waiting first lets a restart follow a Stop whose thread had not yet exited; the
            // events are reset so waiters block until the new thread signals.
            _stopped.WaitOne();
            Running = true;
            _stopped.Reset();
            _initWaitEvent.Reset();
            _runner = new Thread(new ThreadStart(ThreadProc));
            _runner.Start();
        }

        public void Stop()
        {
            Stop(null);
        }

        /// <summary>
        /// Takes an object so StopAsync can pass it to the thread pool. The pulse wakes a worker
        /// sleeping between rounds so it sees Running is false; the join gives up after 5 seconds,
        /// and the thread then stops after its current chunk.
        /// </summary>
        void Stop(object state)
        {
            if (!Running) return;
            Running = false;
            Monitor.Enter(queuelock);
            Monitor.PulseAll(queuelock);
            Monitor.Exit(queuelock);
            _runner.Join(5000);
        }

        public void StopAsync()
        {
            ThreadPool.QueueUserWorkItem(Stop);
        }

        public void WaitForStop()
        {
            _stopped.WaitOne();
        }

        /// <summary>
        /// Matches the file in progress by id, or by its path lying within path. The wait holds
        /// queuelock without blocking the worker, because ProcessFile sets workEvent before taking
        /// that lock. The partial output is kept, and the aborted file is retried in a later round.
        /// </summary>
        public void AbortCrypto(string id, string path)
        {
            using (new LockSection(queuelock, this))
            {
                if (_current != null && (
                    (id != null && _current.FileData.Id.Equals(id)) ||
                    (path != null && PathUtils.IsWithinPath(_current.FileData.Path, path))))
                {
                    Aborted = true;
                    workEvent.WaitOne(60000);
                }
            }
        }

        /// <summary>
        /// Unlike AbortCrypto, this also deletes both temporary outputs for the file, whether or
        /// not it was in progress, so a later conversion starts from byte zero.
        /// </summary>
        public void CancelCrypto(GardaliaFileData fileData)
        {
            using (new LockSection(queuelock, this))
            {
                if (_current != null && _current.FileData.Id.Equals(fileData.Id))
                {
                    Aborted = true;
                    workEvent.WaitOne(60000);
                }

                string target = Path.Combine(tmpPath, fileData.Id + ".enc");
                string original = Path.Combine(tmpPath, fileData.Id + ".dec");

                if (File.Exists(original))
                    File.Delete(original);
                if (File.Exists(target))
                    File.Delete(target);
            }
        }

        void ThreadProc()
        {
            try
            {
                try
                {
                    // The priority change is best effort; a failure is ignored.
                    try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; }
                    catch { }

                    // The direction is fixed for the whole run; a config change takes effect on
                    // the next Start.
                    shouldEncrypt = _usersession.Config.EncryptNewFiles;

                    if (shouldEncrypt)
                        _usersession.LogEvent(this, "Encrypting old files");
                    else
                        _usersession.LogEvent(this, "Decrypting old files");

                    List<string> files = _usersession.MetadataHandler.GetFilesToCrypt(shouldEncrypt);

                    // Returning here still runs both finally blocks, which release Start(true) and
                    // mark the worker stopped.
                    if (files.Count == 0)
                    {
                        _usersession.LogEvent(this, "No files to crypt");
                        return;
                    }

                    buffer = new byte[512 * 1024];
                    _workqueue = new Queue<string>(files);
                }
                finally { _initWaitEvent.Set(); }

                // Removes leftovers of the opposite direction in bulk; outputs of the current
                // direction stay so they can be resumed.
                if (shouldEncrypt)
                    _usersession.DownloadHandler.ClearTemporaryDecryptionFiles();
                else
                    _usersession.DownloadHandler.ClearTemporaryEncryptionFiles();

                while (Running && _workqueue.Count > 0)
                {
                    // The head is only dequeued in the finally below, so it leaves the queue even
                    // when processing throws; that exception still ends the thread through the
                    // outer catch.
                    GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(_workqueue.Peek());

                    try
                    {
                        // Deleted, online, downloading or upload-pending files are dropped from
                        // this run without a retry.
                        if (fileData != null && !fileData.Deleted && !fileData.Online && !fileData.Downloading && fileData.FindFirstChangeType(ChangeType.Upload) == null)
                        {
                            if (!ProcessFile(fileData))
                            {
                                _requeue.Add(fileData.Id);
                            }
                        }
                    }
                    finally { _workqueue.Dequeue(); }

                    // A finished round with failures starts the next round after a pause of up to
                    // 15 seconds.
                    if (_workqueue.Count == 0 && _requeue.Count > 0)
                    {
                        foreach (string id in _requeue)
                        {
                            _workqueue.Enqueue(id);
                        }

                        _requeue.Clear();

                        Monitor.Enter(queuelock);
                        Monitor.Wait(queuelock, 15000);
                        Monitor.Exit(queuelock);
                    }
                }

                if (Running && _workqueue.Count == 0)
                {
                    _usersession.LogEvent(this, "All files needing crypto processed");
                }

                buffer = null;
            }
            catch (Exception x)
            {
                _usersession.LogEvent(this, x.ToString());
            }
            finally
            {
                // Runs on every exit path, which releases WaitForStop and the next Start.
                Running = false;
                _stopped.Set();
            }
        }

        /// <summary>
        /// Returns true only when the converted copy has replaced the live data and the new
        /// Encryption value is saved; false sends the file to the next round.
        /// </summary>
        bool ProcessFile(GardaliaFileData fileData)
        {
            workEvent.Reset();
            using (new LockSection(queuelock, this))
            {
                _current = new CryptoProgress(fileData);
            }

            try
            {
                // Files held by another operation are skipped for now.
                if (_usersession.Coordinator.IsIdInUse(fileData.Id) || _usersession.Coordinator.IsPathLockedForWriting(fileData.Path))
                    return false;

                string target = Path.Combine(tmpPath, fileData.Id + ".enc");
                string original = Path.Combine(tmpPath, fileData.Id + ".dec");

                // Only the other direction's temp file is deleted; this direction's file is kept
                // for resuming.
                if (shouldEncrypt && File.Exists(original))
                {
                    File.Delete(original);
                }
                else if (!shouldEncrypt && File.Exists(target))
                {
                    File.Delete(target);
                }

                int integerCount = 512 * 1024;
                long count = 0;

                // fileIn names the output: target (.enc) when encrypting, original (.dec) when
                // decrypting.
                string fileIn = !shouldEncrypt ? original : target;

                using (Stream input = _usersession.MetadataHandler.OpenFile(fileData, false, false))
                {
                    // When encrypting, this stream must be a RandomAccessSectorStream, as the cast
                    // after the copy requires.
                    using (Stream output = _usersession.MetadataHandler.OpenFile(fileIn, true, true, shouldEncrypt))
                    {
                        // Existing output means an earlier partial run: input and output continue
                        // at the same offset, which relies on their offsets matching byte for
                        // byte.
                        if (output.Length > 0)
                        {
                            input.Seek(output.Length, SeekOrigin.Begin);
                            output.Seek(0, SeekOrigin.End);

                            count = output.Length;
                            _current.Position = count;
                        }

                        int toCopy, read;
                        while (Running && !Aborted && count < fileData.Size)
                        {
                            // Reads at most one buffer and no more than remains: size 1,200,000
                            // with count 1,048,576 gives 151,424.
                            toCopy = (int)(fileData.Size - count <= integerCount ? fileData.Size - count : integerCount);

                            read = input.Read(buffer, 0, toCopy);
                            if (read == 0)
                            {
                                break;
                            }

                            output.Write(buffer, 0, read);

                            count += read;
                            _current.Position = count;

                            // Throttles the copy with the idle delay when IdleState is nonzero and
                            // the busy delay otherwise.
                            Thread.Sleep((int)_usersession.IdleState != 0 ? _usersession.Config.IdleHashDelay : _usersession.Config.BusyHashDelay);
                        }

                        input.Close();
                        output.Flush();
                        output.Close();

                        // When decrypting this is 0, but shouldEncrypt short-circuits the check
                        // below before the modulo.
                        int sectorSize = shouldEncrypt ? ((RandomAccessSectorStream)output).SectorSize : 0;

                        // Accepts a full copy or, when encrypting, a count equal to the size
                        // rounded down to a sector boundary plus one sector: size 1000 with
                        // 512-byte sectors gives 512 + 512 = 1024.
                        if (!Aborted && count == fileData.Size || (shouldEncrypt && ((fileData.Size - fileData.Size % sectorSize) + sectorSize) == count))
                        {
                            // The live data is parked as .tmp so it can be put back if the new
                            // file cannot be moved in.
                            File.Move(fileData.FullDataPath, fileData.FullDataPath + ".tmp");

                            try
                            {
                                File.Move(fileIn, fileData.FullDataPath);
                            }
                            catch
                            {
                                File.Move(fileData.FullDataPath + ".tmp", fileData.FullDataPath);
                                throw;
                            }

                            var oldEncryption = fileData.Encryption;
                            // If saving fails, the new file goes back to its temp path, the old
                            // data is restored and the old Encryption value saved again, keeping
                            // data and metadata in step.
                            try
                            {
                                fileData.Encryption = shouldEncrypt ? 1 : 0;
                                _usersession.MetadataHandler.SaveFileDataReal(fileData);
                                File.Delete(fileData.FullDataPath + ".tmp");
                            }
                            catch
                            {
                                File.Move(fileData.FullDataPath, fileIn);
                                File.Move(fileData.FullDataPath + ".tmp", fileData.FullDataPath);
                                fileData.Encryption = oldEncryption;
                                _usersession.MetadataHandler.SaveFileDataReal(fileData);
                                throw;
                            }

                            return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception x)
            {
                _usersession.LogEvent(this, "Error processing file " + fileData.Id + "\r\n" + x.ToString());
                return false;
            }
            finally
            {
                // workEvent is set before queuelock is taken, because an abort caller waits on
                // workEvent while holding that lock.
                Aborted = false;
                workEvent.Set();
                using (new LockSection(queuelock, this))
                {
                    _current = null;
                }
            }
        }
    }
}
