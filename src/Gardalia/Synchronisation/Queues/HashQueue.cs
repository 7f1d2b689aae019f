using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using Gardalia.Objects;
using Gardalia.Interfaces;
using Gardalia.Objects.Threading;
using Gardalia.Common;
using Gardalia.Mac;

namespace Gardalia.Synchronisation.Queues
{
	/// <summary>
	///     HashQueue - Maintains a queue of objects to hash (generate CRC and SHA256)
	//		uses a number of worker threads to process them.
	/// </summary>
	public class HashQueue : IRunnable, ILogName
	{
		public event BeginHashEvent OnBeginHash;
		public event EndHashEvent OnEndHash;
		public event HashProgressChangedEvent OnProgressChanged;

		#region Private members
		private const int MIN_QUEUE_SIZE = 64;
		private const int HASH_BUFFER_SIZE = 8192;
		private const int MIN_SIZE = 10485760; // 10MB
		private const string LOGNAME = "HashQueue";

		private readonly IUserSession _usersession;

		// "Large" queue - items here are guaranteed to be large (>10MB), and are worked on
		// by a separate thread to the small queue. Seperated as small files hash faster,
		// so they shouldn't be queued up behind a large file.
		private readonly ArrayList _largequeue;

		// "Small" queue - any item with a size <= 10MB goes in here, and these are processed
		// by a second thread.
		private readonly ArrayList _smallqueue;

		// Small and large retry queue - any item that couldn't be processed is moved into either
		// these queues for the processor threads to handle later. A wait time will elapse between
		// file retries.
		private readonly ArrayList _smallretry;
		private readonly ArrayList _largeretry;

		// Threads & synch primitives
		private Thread _smallthread;
		private Thread _largethread;
		private WaitObject _smallevent;
		private WaitObject _largeevent;

		// Working state
		private bool _running;

		// Items currently being processed
		private HashQueueItem _inprocesssmall;
		private HashQueueItem _inprocesslarge;

		// Locking objects
		private readonly object _syncRoot = new object();
		private readonly object _startLock = new object();
		#endregion

		#region Public methods

		/// <summary>
		/// Ctor for Hash Queue
		/// </summary>
		/// <param name="session">User Session object for this session</param>
		public HashQueue(IUserSession session)
		{
			_usersession = session;
			// The synchronized wrappers make single calls thread-safe. Check-then-add sequences
			// are still done under _syncRoot.
			_smallqueue = ArrayList.Synchronized(new ArrayList(MIN_QUEUE_SIZE));
			_largequeue = ArrayList.Synchronized(new ArrayList(MIN_QUEUE_SIZE));
			_smallretry = ArrayList.Synchronized(new ArrayList(MIN_QUEUE_SIZE));
			_largeretry = ArrayList.Synchronized(new ArrayList(MIN_QUEUE_SIZE));
		}

		/// <summary>
		/// The number of items available in the queue to be processed
		/// </summary>
		public int ItemCount
		{
			get
			{
				// Taken under _syncRoot so the four counts are not read part way through the retry
				// move in ThreadProc.
				lock (_syncRoot)
				{
					return _smallqueue.Count + _smallretry.Count + _largequeue.Count + _largeretry.Count;
				}
			}
		}

		public bool Running
		{
			get { return _running; }
		}

		private ManualResetEvent _stopped = new ManualResetEvent(true);

		/// <summary>
		/// Runnable event
		/// </summary>
		public event Action<bool> OnComplete;

		/// <summary>
		/// Log name for LogEvent
		/// </summary>
		public string LogName
		{
			get { return LOGNAME; }
		}

		private class SnapshotUpdate
		{
			public bool Processed = false;
		}

		/// <summary>
		/// Dumps all data and queues a new snapshot to run in the hash queue.
		/// </summary>
		public void QueueNewSnapshot()
		{
			lock (_syncRoot)
			{
				var snap = new SnapshotUpdate();

				// Add the special SnapshotUpdate object into the large queue
				_largequeue.Add(snap);
				_largeevent.Set();

				// And then the same again for the small queue.
				_smallqueue.Add(snap);
				_smallevent.Set();
			}
		}

		/// <summary>
		/// Queue an item for hashing. The hash queue will decide which thread to use to
		/// use based on the file size.
		/// </summary>
		/// <param name="id">Id of the file</param>
		/// <param name="size">Size of the file</param>
		public void QueueItem(string id, long size)
		{
			lock (_syncRoot)
			{
				// A file of exactly 10,485,760 bytes still goes to the small queue. Only larger
				// files use the large thread.
				if (size > MIN_SIZE)
				{
					var item = new HashQueueItem(_usersession, SizeHandler.Large, id);

					// Only add it if it doesn't already appear in the queue
					if (!_largequeue.Contains(item) && !_largeretry.Contains(item))
						_largequeue.Add(item);
					// The event is set even when the id was already queued. In that case it only
					// wakes the thread.
					_largeevent.Set();
				}
				else
				{
					var item = new HashQueueItem(_usersession, SizeHandler.Small, id);

					if (!_smallqueue.Contains(item) && !_smallretry.Contains(item))
						_smallqueue.Add(item);
					_smallevent.Set();
				}
			}
		}

		/// <summary>
		/// Abort a current hash, or remove it from the queue if its pending.
		/// </summary>
		/// <param name="id">Id of the file to abort</param>
		/// <remarks>
		///     This method will wait until the current request has aborted within the hashing thread.
		/// </remarks>
		public void AbortHash(string id)
		{
			AbortHash(id, null);
		}

		/// <summary>
		/// Abort a current hash, or remove it from the queue if its pending.
		/// </summary>
		/// <param name="id">Id of the file to abort</param>
		/// <param name="path">Path of folder containing the id</param>
		/// <remarks>
		///     This method will wait until the current request has aborted within the hashing thread.
		/// </remarks>
		public void AbortHash(string id, string path)
		{
			try
			{
				// Abort blocks until the pool thread signals, so this call waits for a running
				// hash to stop while holding _syncRoot. At most one running item is aborted per
				// call, and the small one is checked first.
				lock (_syncRoot)
				{
					// Is this id currently being processed right now?
					if (_inprocesssmall != null && (_inprocesssmall.Id == id || (path != null && _inprocesssmall.Path.IsWithinPath(path))))
						_inprocesssmall.Abort();
					else if (_inprocesslarge != null && (_inprocesslarge.Id == id || (path != null && _inprocesslarge.Path.IsWithinPath(path))))
						_inprocesslarge.Abort();

					// Is it a small item? If so move it to the Retry queue
					if (_smallqueue.Contains(id))
					{
						// A pending item is moved to the retry queue rather than dropped, so it is
						// hashed again later. The lookups use the id string, matched through
						// HashQueueItem.Equals.
						if (!_smallretry.Contains(id))
							_smallretry.Add(_smallqueue[_smallqueue.IndexOf(id)]);
						_smallqueue.Remove(id);
					}
					else if (_largequeue.Contains(id)) // Is it a large item? If so move it to the Retry queue
					{
						if (!_largeretry.Contains(id))
							_largeretry.Add(_largequeue[_largequeue.IndexOf(id)]);
						_largequeue.Remove(id);
					}
				}
			}
			catch (Exception ex)
			{
				// Just to be sure
				LogEvent(string.Format("Exception {0} in AbortHash\r\nid = {1}, path = {2}", ex.Message, id, path));
			}
		}

		/// <summary>
		/// Starts the small and large hash processing threads.
		/// </summary>
		public void Start()
		{
			lock (_startLock)
			{
				if (_running)
					return;

				_largethread = new Thread(ThreadProcLarge)
				{
					Name = "Hash processor (large)",
					IsBackground = true,
					Priority = ThreadPriority.Lowest
				};
				_smallthread = new Thread(ThreadProcSmall)
				{
					Name = "Hash processor (small)",
					IsBackground = true,
					Priority = ThreadPriority.Lowest
				};

				// Both events must exist before the threads start, since each ThreadProc reads its
				// event once on entry. The threads close and null them on exit.
				_largeevent = new WaitObject(true, true);
				_smallevent = new WaitObject(true, true);

				// Set before the threads start so their loops do not exit immediately.
				_running = true;
				_largethread.Start();
				_smallthread.Start();
				_stopped.Reset();
			}
		}

		/// <summary>
		/// Stops the hash queue on a thread pool thread.
		/// </summary>
		public void StopAsync()
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(Stop));
		}

		/// <summary>
		/// Waits up to five seconds for the hash queue to stop.
		/// </summary>
		public void WaitForStop()
		{
			// Returns after 5 seconds even if the queue has not stopped. The wait result is not
			// reported.
			_stopped.WaitOne(5000, false);
		}

		/// <summary>
		/// Stops the processing threads, aborting any running hashes and handing the
		/// ids still queued back to the metadata handler.
		/// </summary>
		public void Stop()
		{
			try
			{
				lock (_startLock)
				{
					LogEvent("Hash queue stopping");
					if (!_running)
						return;

					lock (_syncRoot)
					{
						_running = false;

						if (_inprocesslarge != null)
							_inprocesslarge.Abort();
						if (_inprocesssmall != null)
							_inprocesssmall.Abort();
						_inprocesslarge = null;
						_inprocesssmall = null;

						// Collect the ids of everything still waiting to be hashed
						var pendingIds = new List<string>(_largequeue.Count + _smallqueue.Count + _largeretry.Count + _smallretry.Count + 1);
						// The main and retry queues are collected. Entries may be plain id strings
						// or items, and anything else, such as snapshot markers, is skipped.
						foreach (var queue in new[] { _largequeue, _smallqueue, _largeretry, _smallretry })
						{
							foreach (var entry in queue)
							{
								var entryId = entry as string;
								if (entryId != null)
								{
									pendingIds.Add(entryId);
									continue;
								}

								var queued = entry as HashQueueItem;
								if (queued != null)
									pendingIds.Add(queued.Id);
							}
						}

						_usersession.MetadataHandler.DumpDirtyIds(pendingIds);

						if (_largequeue != null)
							_largequeue.Clear();
						if (_smallqueue != null)
							_smallqueue.Clear();
						_largeretry.Clear();
						_smallretry.Clear();
					}

					// Wake the threads so they notice we've stopped
					if (_largeevent != null)
						_largeevent.Set();
					if (_smallevent != null)
						_smallevent.Set();

					// Each thread leaves its loop once it wakes and sees _running false. Each join
					// gives up after 3 seconds, so Stop can block about 6 seconds plus whatever
					// the aborts above waited.
					if (_smallthread != null)
						_smallthread.Join(3000);
					if (_largethread != null)
						_largethread.Join(3000);

					LogEvent("Hash queue stopped");
				}
			}
			finally
			{
				// Also set when Stop returns early because the queue was not running, so
				// WaitForStop returns at once in that case.
				_stopped.Set();
			}
		}
		#endregion

		#region Private methods

		/// <summary>
		/// Runs on a thread pool thread, where an unhandled exception would end the process, so
		/// every exception is swallowed.
		/// </summary>
		private void Stop(object state)
		{
			try
			{
				Stop();
			}
			catch
			{
			}
		}

		private void ThreadProcLarge()
		{
			Facade.ThreadSetName("Hash Processor (L)");
			ThreadProc(SizeHandler.Large);
			if (_largeevent != null)
				_largeevent.Close();
			_largeevent = null;
		}

		private void ThreadProcSmall()
		{
			Facade.ThreadSetName("Hash Processor (S)");
			ThreadProc(SizeHandler.Small);
			if (_smallevent != null)
				_smallevent.Close();
			_smallevent = null;
		}

		/// <summary>
		/// Main threaded processing routine
		/// </summary>
		/// <param name="handler">Handled by this thread</param>
		private void ThreadProc(SizeHandler handler)
		{
			try
			{
				WaitObject threadEvent;
				ArrayList q;
				ArrayList r;
				byte[] dynamicBuffer = new byte[HASH_BUFFER_SIZE * 128]; // 1MB

				// Choose which event and retry queue we're going to use
				if (handler == SizeHandler.Small)
				{
					q = _smallqueue;
					r = _smallretry;
					threadEvent = _smallevent;
				}
				else
				{
					q = _largequeue;
					r = _largeretry;
					threadEvent = _largeevent;
				}

				while (_running)
				{

					// Wakes at least every 15 seconds even if never signalled, so retry items get
					// looked at again without new work arriving.
					threadEvent.WaitOne(15000, false);
					//15 seconds = default check for new files, to cover the eventuality that the watchers missed a file

					if ((q.Count == 0) && (r.Count == 0))
					{
						// Nothing left to process - sleep this thread for a while
						threadEvent.Reset();
					}
					else if ((q.Count == 0) && (r.Count > 0))
					{
						// We've ran out of new stuff to process, but there is some in the
						// retry queue. So we move all of it into the processing queue and process it.
						lock (_syncRoot)
						{
							// Retries are moved back only once the main queue is empty, so new
							// items already waiting are taken first. The retry list is then
							// trimmed back to 64 slots.
							q.AddRange(r);
							r.Clear();
							if (r.Capacity > MIN_QUEUE_SIZE)
								r.Capacity = MIN_QUEUE_SIZE;
						}
						threadEvent.Reset();
					}
					else
					{
						try
						{
							// The same marker object sits in both queues, and each thread just
							// discards its copy. The continue still runs the finally below, which
							// re-signals the event while entries remain.
							if (q[0] is SnapshotUpdate)
							{
								q.RemoveAt(0);
								continue;
							}
							var item = (HashQueueItem)q[0];
							GardaliaFileData filedata = _usersession.MetadataHandler.LoadFileData(item.Id);
							// Some data checks:
							//   - If the file exists, but is marked as deleted, we can remove it from our queue 
							//    as the file doesn't exist anymore
							//   - If the hash size is the same as the file size, it means a successful hash has run
							//     previously that didn't get committed. We can just commit it now and skip.

							if (filedata == null || filedata.Deleted)
							{
								LogEvent("Could not hash item " + item.Id + " - file does not exist or has been deleted");
								q.Remove(item);
								continue;
							}

							if (!string.IsNullOrEmpty(filedata.Hash) && _usersession.MetadataHandler.GetFileSize(filedata, true) == _usersession.MetadataHandler.GetFileSize(filedata, false))
							{
								LogEvent("File already has a hash " + item.Id);
								_usersession.SynchronisationHandler.HashSet(filedata);
								q.Remove(item);
								continue;
							}

							// A file marked for download that also carries a contents change is only logged here
							if (filedata.Downloading && filedata.ChangeLogContains(ChangeType.Contents))
							{
								LogEvent("File marked for download and contains a contents change, removing download flag. " + filedata.Id);
							}

							item.Path = filedata.Path;

							// Nasty - The old version of the SDK holds file handles open for the lifetime of the application.
							// For uploads we want to free handles that won't suddenly get reopened again, so we close al the
							// ones that aren't used any more.
							_usersession.FileSystem.ReleaseUnusedFiles();

							// Id in use, or any ancestor of id in use...put it back to the queue later
							if (_usersession.Coordinator.IsIdInUse(item.Id))
							{
								LogEvent("File is in use \"" + item.Path + "\" (" + item.Id + ") - " + q.Count + " items left");
								// Moved to the retry queue. The Contains checks keep it from being
								// listed twice.
								q.Remove(item);
								if (!r.Contains(item) && !q.Contains(item))
									r.Add(item);
							}
							else if (_usersession.Coordinator.IsPathLockedForWriting(item.Path))
							{
								LogEvent("File is locked for writing \"" + item.Path + "\" (" + item.Id + ") - " + q.Count + " items left");
								q.Remove(item);
								if (!r.Contains(item) && !q.Contains(item))
									r.Add(item);
							}
							else
							{

								// Published under _syncRoot so AbortHash and Stop can find and
								// abort the item while it hashes.
								lock (_syncRoot)
								{
									if (handler == SizeHandler.Large)
									{
										_inprocesslarge = item;
									}
									else
									{
										_inprocesssmall = item;
									}
								}

								if (filedata.IsSynced)
								{
									OnBeginHash(handler, filedata.Path);
									item.OnProgressChanged += OnProgressChanged;

									// Hash the item. When this call returns, the item will have either finished
									// successfully or the hash calculation will have been interrupted.

									if (_running == false)
										return;

									// The same 1MB buffer (8192 * 128 = 1,048,576 bytes) is handed
									// to every item on this thread. That works only because this
									// thread blocks on HashEvent below until the pool thread has
									// finished with it.
									item.StartHash(ref dynamicBuffer);
									// Blocks until HashFile's finally signals, whether the hash
									// finished, failed or was aborted.
									item.HashEvent.WaitOne();

									item.OnProgressChanged -= OnProgressChanged;
									OnEndHash(handler, filedata.Path);

									// If the hash has succeeded, or they have asked not to be re-tried
									// we can remove it from the queue
									q.Remove(item);
									// Complete items, and ones that asked not to be retried, leave
									// the queues here. Others go to the retry queue.
									if ((!item.Complete) && (item.ShouldRetry))
									{
										// Item needs to be retried - put it back into the queue
										if (!r.Contains(item))
											r.Add(item);
									}

								}
								else
								{
									// SPECIAL CASE - even though initial file in use/locked for writiong tests are passed, they may have changed since. This needs to be checked
									// now after these potentially long ops have ran. 
									if (_usersession.Coordinator.IsIdInUse(item.Id))
									{
										LogEvent("Could not hash " + item.Id + " - file in use (" + q.Count + " items left)");
									}
									else if (_usersession.Coordinator.IsPathLockedForWriting(item.Path))
									{
										LogEvent("Could not hash " + item.Path + " - file in use (" + q.Count + " items left)");
									}

									// Item was not synced, so wasn't hashed - put it back into the queue
									q.Remove(item);
									if (!r.Contains(item))
										r.Add(item);

								}

							}
							lock (_syncRoot)
							{
								if (handler == SizeHandler.Large)
								{
									_inprocesslarge = null;
								}
								else
								{
									_inprocesssmall = null;
								}
							}

							// Only a complete hash is stored and its item disposed. An incomplete
							// item stays in the retry queue with its event still open.
							if (item.Complete)
							{
								// commit the hash to disk (if it succeeded)
								_usersession.MetadataHandler.StoreHash(
									item.Id,
									item.Hash,
									item.CRC,
									item.FileSize,
									item.ModifiedDate);
								item.Dispose();
							}
						}
						catch (Exception ex)
						{
							LogEvent("Exception in HashQueue.ThreadProc() - \r\n" + ex);
						}
						finally
						{
							// Set the waitevent after we've finished processing an item
							if (q.Count > 0)
								threadEvent.Set();
							else
							{
								// The queue is drained, so its capacity is trimmed back to 64 and
								// the thread sleeps until signalled or until the 15 second
								// timeout.
								if (q.Capacity > MIN_QUEUE_SIZE)
									q.Capacity = MIN_QUEUE_SIZE;
								threadEvent.Reset();
							}
						}
					}
				}

			}
			catch (Exception ex)
			{
				LogEvent("Exception in HashQueue.ThreadProc() - \r\n" + ex);
			}
		}

		private void LogEvent(string evt)
		{
			_usersession.LogEvent(this, evt);
		}

		#endregion

		#region HashQueueItem class

		// State object associated with each item
		private class HashQueueItem : IComparable, IDisposable
		{
			public bool ShouldRetry = true;
			public uint CRC;
			public string Hash;
			public readonly string Id;
			public string Path;
			public WaitObject HashEvent;
			public long FileSize;
			public DateTime ModifiedDate;

			private volatile bool _interrupt;
			private volatile bool _complete;

			private readonly DalnoNia.HashCalculator _algorithm;
			private long _fileposition;

			public long FilePosition
			{
				get { return _fileposition; }
			}

			public event HashProgressChangedEvent OnProgressChanged;
			private readonly IUserSession _usersession;
			private readonly SizeHandler _size;
			private readonly int _hashcode;

			// Not async buffer
			private byte[] _buffer;

			public HashQueueItem(IUserSession session, SizeHandler size, string id)
			{
				Id = id;
				HashEvent = new WaitObject(true);
				_usersession = session;
				_fileposition = 0;
				_size = size;
				_algorithm = new DalnoNia.HashCalculator();
				// Cached once from the readonly Id. Equals relies on it matching
				// string.GetHashCode of the same id.
				_hashcode = Id.GetHashCode();
			}

			public bool Complete
			{
				get { return _complete; }
			}

			~HashQueueItem()
			{
				Dispose(false);
			}

			/// <summary>
			/// Queue lookups call Equals on the stored element, so Contains, IndexOf and Remove on
			/// the queues match an item either by another item or by a plain id string. The hash
			/// code is the id's own hash code, so the quick reject at the top lets both kinds
			/// through.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (_hashcode != obj.GetHashCode())
					return false;

				// Allows queues to be searched by file id
				var otherId = obj as string;
				if (otherId != null)
					return otherId == Id;

				var otherItem = obj as HashQueueItem;
				return otherItem != null && otherItem.Id == Id;
			}

			public override int GetHashCode()
			{
				return _hashcode;
			}

			/// <summary>
			/// StartHash - Startup a thread pool thread to hash this file.
			/// </summary>
			/// <param name="buffer">Shared buffer to use for file data</param>
			public void StartHash(ref byte[] buffer)
			{
				_buffer = buffer;
				_interrupt = false;
				// Reset before queuing the work, so a waiter cannot pass HashEvent before this run
				// has signalled it.
				HashEvent.Reset();

				// Queue the hashing function to be performed on the CLR thread pool.
				ThreadPool.QueueUserWorkItem(HashFile);
			}

			/// <summary>
			/// Abort - Aborts the hashing action, and blocks until it has finished.
			/// </summary>
			public void Abort()
			{
				// _interrupt stops the read loops, and AbortSHA256 cancels the native hash.
				// HashEvent then holds this call until HashFile's finally has run.
				_interrupt = true;
				_complete = false;

				// Tell the hasher we want to cancel the hash
				_algorithm.AbortSHA256();

				// Wait until the implementation has signalled us that it has finished
				HashEvent.WaitOne();
			}

			/// <summary>
			/// Main hashing routine
			/// </summary>
			/// <param name="state">State object (not used)</param>
			private void HashFile(object state)
			{
				// Reset
				ShouldRetry = true;
				// Every attempt restarts from the beginning, so the Seek below is always to offset
				// 0 and a retried item rehashes the whole file.
				_fileposition = 0;

				// Attempt to set the hashing thread to a low level, but fall back if its not possible.
				try { Thread.CurrentThread.Priority = ThreadPriority.Lowest; }
				catch { }

				GardaliaFileData filedata = null;

				try
				{
					if (_interrupt)
						return;

					// Check the file is still eligible for hashing
					filedata = _usersession.MetadataHandler.LoadFileData(Id);
					if (filedata == null)
					{
						LogEvent("Cannot hash file because filedata was null " + Id);
						return;
					}
					if (filedata.Deleted)
					{
						LogEvent("Cannot hash file as its marked as deleted " + Id);
						return;
					}
					if (filedata.Hash != null && _usersession.MetadataHandler.GetFileSize(filedata, true) == _usersession.MetadataHandler.GetFileSize(filedata, false))
					{
						LogEvent("Cannot hash file as it already has a hash set " + Id);
					}

					// Check the file should still be transferred
					if (!_usersession.MetadataHandler.ShouldTransfer(filedata))
					{
						// The item is dropped instead of retried, because the processor thread
						// only re-queues an incomplete item while ShouldRetry is still true.
						ShouldRetry = false;
						return;
					}

					// We want to check file exists before we lock it down
					var sourcepath = filedata.FullDataPath;
					if (filedata.Backup)
					{
						if (!_usersession.MetadataHandler.CheckBackupFileExists(filedata))
							return;
						if (!_usersession.MetadataHandler.GetBackupFileDetails(filedata, out FileSize, out ModifiedDate))
							return;
						// A backup file modified within one second of now, on either side, is
						// treated as still being written. Leaving _complete false sends it to the
						// retry queue.
						if (Math.Abs((DateTime.Now - ModifiedDate).TotalSeconds) < 1)
						{
							_complete = false;
							return;
						}

					}
					else
					{
						// If its an upload, filedata remains with what's on disk, but we use the changelog to 
						// get the original object for hashing
						Change upload = filedata.FindFirstChangeType(ChangeType.Upload);

						if (upload != null)
						{
							// Uploads hash the file at the change's old name, with size and time
							// read from that file. If it is gone, the hash ends unfinished and is
							// retried.
							sourcepath = upload.OldName;

							var fileInfo = new FileInfo(sourcepath);

							if (!fileInfo.Exists)
								return;
							
							FileSize = fileInfo.Length;
							ModifiedDate = fileInfo.LastWriteTime;
						}
						else
						{
							FileSize = filedata.Size;
							ModifiedDate = filedata.ModifiedDate;
						}
					}

					// Can we still get to the file? Has someone slipped in ahead of us with a filesystem operation
					// before we've been called and marked this id as in use?
					if (_usersession.Coordinator.IsIdInUse(Id) || _usersession.Coordinator.IsPathLockedForWriting(Path))
					{
						_complete = false;
						return;
					}

					// Use a stream to read the file, and provide a nice interface for reading
					// without needing to ReadFile return codes.

					using (var fs = _usersession.MetadataHandler.OpenFile(filedata, false, false, sourcepath))
					{
						// The length comes from the metadata or backup details taken above, not
						// from the stream. If the file is shorter, Read returns 0 before the end,
						// and the exception below ends the hash unfinished, so the item is
						// retried.
						long fsLength = FileSize;

						// Is it a 0 length file? If so, the GetCrcValue function will fail because there
						// is no data to operate on, so we need to handle these case explicitly.
						if (fsLength == 0)
						{
							// Start crcs at 0
							CRC = DalnoNia.CrcCalculator.ChecksumStart();

							// Hash the null data...yes this is a little daft, but we need the hash for zero length file
							// otherwise the server would wait indefinitely for this file to be registered
							_algorithm.StartSHA256();
							var nodata = new byte[0];
							_algorithm.UpdateSHA256(nodata, 0, 0);
							Hash = _algorithm.FinishSHA256();

							// Done
							_complete = true;
						}
						// We have some data to process
						else
						{
							// Ensure we are at the correct location in the file
							fs.Seek(_fileposition, SeekOrigin.Begin);
							long _tickcount = Environment.TickCount;

							// Start hashing session. SHA256 doesn't need to be done on an aligned buffer.
							_algorithm.StartSHA256();

							// Start crcs at 0
							CRC = DalnoNia.CrcCalculator.ChecksumStart();

							// Main hash loop
							while ((_fileposition < fsLength) && (!_interrupt))
							{
								// Initial buffer state is always lower than the internal buffer size...
								var initialBufferSize = (int)(fsLength - _fileposition <= _buffer.Length
									? fsLength - _fileposition
									: _buffer.Length);

								// Read some data from the file
								long bytesRead = fs.Read(_buffer, 0, initialBufferSize);
								// Each read asks for the smaller of the remaining length and the
								// buffer length. With 3,000,000 bytes left it asks for 1,048,576,
								// and Read may return fewer. The result is split into chunks of at
								// most HASH_BUFFER_SIZE, so 20,000 bytes read gives 8192, 8192 and
								// 3616.
								int localPosition = 0;

								// This shouldn't ever happen - we always know that we don't want to read past the end of the input stream
								if (bytesRead == 0)
									throw new Exception("Got 0 back from fsread for id " + Id + ", current position: " +
															_fileposition + ", expected file length: " + fsLength);

								// Process region of memory.
								while ((!_interrupt) && (localPosition < bytesRead))
								{
									// Try to read the rest of the buffer in a CSP_ALIGN aligned block
									var outlen = (int)(bytesRead - localPosition <= HASH_BUFFER_SIZE ? bytesRead - localPosition : HASH_BUFFER_SIZE);

									if (_interrupt)
									{ break; }

									// Hash the data
									_algorithm.UpdateSHA256(_buffer, localPosition, outlen);
									CRC = DalnoNia.CrcCalculator.GetCrcValue(CRC, (uint)localPosition, _buffer, (uint)outlen);

									// Looks like we hashed some data. Update our file pointer.
									_fileposition += outlen;
									localPosition += outlen;

									// The percentage truncates. For example, 5,242,880 of
									// 20,971,520 bytes gives 25. Progress events are raised at
									// most once per 500 ms of TickCount.
									var percentComplete = (int)(((double)_fileposition / fsLength) * 100);

									if ((Environment.TickCount - _tickcount) < 500)
										continue; //No update, too soon
									
									// Update is good! Set the reset timer
									_tickcount = Environment.TickCount;

									// Fire the progress update event
									if (OnProgressChanged != null)
										OnProgressChanged(_size, Path, percentComplete, _fileposition, fsLength);

								}

								// Sanity check
								if ((!_interrupt) && localPosition != bytesRead)
								{
									LogEvent("LocalPosition != bytesread! " + localPosition + " , " + bytesRead);
								}
							}

							// If we have finished the hash successfully, get the final informatiom and return it in the wait event
							if ((!_interrupt) && (_fileposition == fsLength))
							{
								//If our backup details checks aren't the same something's changed, abort
								if (filedata.Backup)
								{
									long newsize;
									DateTime newmodified;
									// Size and modified time are read again after hashing. If
									// either differs from the values taken before reading, the
									// hash is discarded and the item is retried.
									if (!_usersession.MetadataHandler.GetBackupFileDetails(filedata, out newsize, out newmodified))
										return;
									if ((newsize != FileSize) || (newmodified != ModifiedDate))
										return;
								}
								Hash = _algorithm.FinishSHA256();
								_complete = true;
							}
							// Hash got interrupted. No need to do anything, as CRC and Hash will not be populated
						}
					}

				}

				// Handling file I/O exceptions
				catch (IOException)
				{
					// Abort
					// Hash didn't complete, but since CRC and Hash are never set, we don't
					// need to handle this case at all.
				}
				// Catch all other exceptions . If we get here, the operation
				// wasn't interrupted, but failed for another reason.
				catch (Exception ex)
				{

					LogEvent("Exception in hash function:\r\n\r\n" + ex);
				}
				finally
				{
					// Signalled on every exit, including early returns and exceptions, so the
					// waiting processor thread and any Abort caller are released. An exit that did
					// not set _complete leaves the item incomplete, so it is retried unless
					// ShouldRetry was cleared.
					HashEvent.Set();
					// Signal the waitevent
				}

			}

			private void LogEvent(string evt)
			{
				_usersession.LogEvent(this, evt);
			}

			public int CompareTo(object obj)
			{
				var other = obj as HashQueueItem;
				// Expresses identity by id only: equal ids give 0 and anything else gives 1, so no
				// ordering is defined.
				return other != null && other.Id == Id ? 0 : 1;
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			protected void Dispose(bool disposing)
			{
				// free managed resources
				if (HashEvent != null)
				{
					HashEvent.Close();
					// Nulled after closing so a second Dispose, or the finalizer, does nothing
					// more.
					HashEvent = null;
				}
			}
		}
		#endregion
	}
}
