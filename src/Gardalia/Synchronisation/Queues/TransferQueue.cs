using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Gardalia.Common;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Mac;
using Gardalia.Objects.Security;
using Gardalia.Objects.Threading;
using Gardalia.SocketClient;

namespace Gardalia.Synchronisation.Queues
{
	/// <summary>
	/// Provides a queue to store waiting sync-ed objects and send them using a seperate thread.  Guarantees that all objects in the queue are sent
	/// before the server shutsdown, however if the process is stopped before all objects are sent, they are not added to the queue
	/// </summary>
	public class TransferQueue : IRunnable, IComparer, ILogName, IComparer<SyncObject>
	{
		// The minimum buffer size
		private const int MIN_SIZE = 5242880;
		private const string LOGNAME = "TransferQueue";
		// The amount of time we can wait before the server shutsdown
		private const int MAX_WAIT = 40;

		private const int DEFAULT_QUEUE_SIZE = 128;


		private readonly IUserSession _usersession;
		private readonly object _syncroot = new object();
		private readonly object _startLock = new object ();

		// This is the list of objects that we wish to star with
		private readonly List<SyncObject> _queue;
		/// <summary>
		/// Items added with AddItemNext; always taken before the main queue.
		/// </summary>
		private readonly List<SyncObject> _priorityqueue;
		/// <summary>
		/// Failed, deferred and aborted items; merged back only when every other list is empty.
		/// </summary>
		private readonly List<SyncObject> _requeue;

		// This is the item currently being worked on
		private SyncObject _current;

		// Thread method members
		private Thread _commsThread;
		private WaitObject _event;


		private volatile bool _running;
		private bool _haserrors;
		// Indicates whether the current item is a priority
		private volatile bool _ispriority;

		// The socket client which is used to send the data
		private readonly SocketClient.SocketClient _client;
		private DateTime _lastsend = DateTime.Now;

		// Set once the queue has finished stopping
		private ManualResetEvent _stopped = new ManualResetEvent (true);

		// The queue direction
		private readonly SyncDirection _queuedirection;

		// The list of information based objects
		private readonly List<SyncObject> _informationobjects;

		/// <summary> Occurs when an authentication approval is requested </summary>
		public event SocketClient.AuthenticationRequiredEvent OnAuthenticationRequired
		{
			add   {_client.OnAuthenticationRequired += value;}
			remove{_client.OnAuthenticationRequired -= value;}
		}

		/// <summary> Occurs when authentication with the server fails </summary>
		public event SocketClient.AuthenticationFailEvent OnAuthenticationFail
		{
			add   {_client.OnAuthenticationFail += value;}
			remove{_client.OnAuthenticationFail -= value;}
		}

		/// <summary> Occurs when an item is begining to be synced </summary>
		public event SyncingTransferItemEvent OnBeginSyncingItem;

		/// <summary> Occurs when an item is ending to be synced </summary>
		public event SyncingTransferItemEvent OnEndSyncingItem;

		/// <summary> Occurs when the queue count changes </summary>
		public event TransferQueueCountChangedEvent OnQueueCountChanged;

		/// <summary> Occurs when entering an offline mode </summary>
		public event SocketClient.EnteringOfflineModeEvent OnEnteringOfflineMode;

		/// <summary> Occurs when entering online mode </summary>
		public event SocketClient.EnteringOnlineModeEvent OnEnteringOnlineMode;

		/// <summary> Occurs when all the transfers have completed </summary>
		public event FinishedTransfersEvent OnFinishedTransfers;

		/// <summary> Occurs when an object is added to the queue </summary>
		public event DataTransferItemAddedToQueueEvent OnItemAddedToQueue;

		/// <summary> Occurs when an item is removed *without* being sent from the queue </summary>
		public event DataTransferItemRemovedFromQueueEvent OnItemRemovedFromQueue;

		/// <summary> Occurs when the queue completes its prioritizing events </summary>
		public event PrioritizeCompleteEvent OnPrioritizeComplete;

		public event Action<bool> OnComplete;

		/// <summary> Constructor </summary>
		public TransferQueue(IUserSession session, bool encrypt, SyncDirection direction)
		{
			ReorderQueue = true;

			_usersession = session;

			_client                  = new SocketClient.SocketClient (session.Config.ServerAddress, session.Config.ServerPort);
			_client.EncryptTransfers = session.Config.EncryptTransfers;
			_client.ConnectAttempts  = 1;
			_queuedirection          = direction;

			if (encrypt)
				_client.Encryption = new Encryption ();

			// Proxy details are copied only when a proxy type is set.
			_client.ProxyType = session.Config.ProxyType;
			if (session.Config.ProxyType != ProxyType.None)
			{
				_client.ProxyPassword = session.Config.ProxyPassword;
				_client.ProxyPort     = session.Config.ProxyPort;
				_client.ProxyServer   = session.Config.ProxyAddress;
				_client.ProxyUsername = session.Config.ProxyUsername;
			}

			_client.OnEnteringOfflineMode += ClientOnEnteringOfflineMode;
			_client.OnEnteringOnlineMode  += ClientOnEnteringOnlineMode;

			_client.DisableOfflineMonitor = true;

			_queue             = new List<SyncObject> (DEFAULT_QUEUE_SIZE);
			_requeue           = new List<SyncObject> (DEFAULT_QUEUE_SIZE);
			_priorityqueue     = new List<SyncObject> (DEFAULT_QUEUE_SIZE);
			_informationobjects = new List<SyncObject> (DEFAULT_QUEUE_SIZE);

			// The queue listens to its own add and remove events to keep TotalSize in step.
			OnItemAddedToQueue += ItemAddedToQueue;
			OnItemRemovedFromQueue += ItemRemovedFromQueue;

			// TransferFinished is attached only while an item is being synced.
			OnBeginSyncingItem += BeginSyncingItem;
			OnEndSyncingItem += EndSyncingItem;
		}

		public bool EnableTimeFilter {
			get;
			set;
		}

		public bool Paused  { get; set; }

		public bool CanIdle { get; set; }

		public bool ReorderQueue { get; set; }

		public string LogName
		{
			get { return LOGNAME; }
		}

		private SynchronisationHandler SynchronisationHandler
		{
			get { return (SynchronisationHandler)_usersession.SynchronisationHandler; }
		}

		private long ThrottleBytes
		{
			get
			{
				return _queuedirection == SyncDirection.Up ? _usersession.Config.ThrottleBytesUp : _usersession.Config.ThrottleBytesDown;
			}
		}

		/// <summary> Does the queue currently have errors which require a relogin </summary>
		public bool HasErrors
		{
			get { return _haserrors; }
		}

		/// <summary> Gets the current item count </summary>
		public int ItemCount
		{
			get
			{
				lock (_syncroot)
				{
					// While offline the count is reported as zero whatever is queued.
					if (_client.OfflineMode)
						return 0;
					// The item in progress counts only when it is an upload or download;
					// information, Sync and NOOP objects do not.
					return (_queue==null?0:_queue.Count) +
						   (_requeue==null?0:_requeue.Count) +
					       (_priorityqueue == null ? 0 : _priorityqueue.Count) +
					       (_current != null && (_current.Direction == SyncDirection.Down || _current.Direction == SyncDirection.Up) ? 1 : 0);
				}
			}
		}

		/// <summary> Gets the number of information items </summary>
		public int InformationCount
		{
			get { return _informationobjects.Count; }
		}

		/// <summary> The current transfer </summary>
		public IDataTransferObject CurrentTransfer
		{
			get { return _current as IDataTransferObject; }
		}

		/// <summary> The current sync object- can be an information or error object, aswell as a transfer object </summary>
		public SyncObject CurrentSync
		{
			get { return _current; }
		}

		/// <summary> Is the socket client currently offline </summary>
		public bool IsOffline
		{
			get { return _client.OfflineMode; }
		}

		/// <summary> Gets the array of items waiting to be sent </summary>
		public SyncObject[] Items
		{
			get { return _queue.ToArray (); }
		}

		/// <summary> Gets the number of bytes pending transfer </summary>
		public long TotalSize
		{
			get;
			private set;
		}

		/// <summary> Gets the number of bytes which have been transfered </summary>
		public long TotalTransfered
		{
			get;
			private set;
		}

		/// <summary> Gets if the current item is running or not </summary>
		public bool Running
		{
			get { return _running; }
		}

		/// <summary> Locates an item at the specified index </summary>
		/// <param name = "index">The index of the item</param>
		/// <returns>The SyncObject at the specified index</returns>
		public SyncObject GetItemAt(int index)
		{
			lock (_syncroot)
			{
				// Index 0 is the item in progress, if any; then come the priority list, the main
				// queue and the requeue. Example: with a current item and two priority items,
				// index 3 is _queue[0].
				if (_current != null)
				{
					if (index == 0)
						return _current;
					index --;
				}
				if (_priorityqueue.Count > index)
					return _priorityqueue[index];
				if (_queue.Count+_priorityqueue.Count > index)
					return _queue[index-_priorityqueue.Count];
				if (_queue.Count+_priorityqueue.Count+_requeue.Count > index)
					return _requeue[index-_priorityqueue.Count-_queue.Count];
				return null;
			}
		}

		/// <summary> Obtains the next count items </summary>
		/// <param name="count">The number of items to obtain</param>
		/// <returns>An array of objects; the size of which will be less than or equal to count</returns>
		public SyncObject[] GetItems(int count)
		{
			// Same order as GetItemAt but without the item in progress; a count of zero returns an
			// empty array.
			var required = count;
			var items = new List<SyncObject>();
			if (required == 0)
				return items.ToArray();

			lock (_syncroot)
			{	//Process the queues to fill the array
				if (required < _priorityqueue.Count)
				{
					items.AddRange(_priorityqueue.GetRange(0, required));
					required = 0;
				}
				else if (_priorityqueue.Count > 0)
				{
					items.AddRange(_priorityqueue);
					required -= _priorityqueue.Count;
				}

				if (required > 0 && required < _queue.Count)
				{
					items.AddRange(_queue.GetRange(0, required));
					required = 0;
				}
				else if (required > 0)
				{
					items.AddRange(_queue);
					required -= _queue.Count;
				}

				if (required > 0 && required < _requeue.Count)
				{
					items.AddRange(_requeue.GetRange(0, required));
					required = 0;
				}
				else if (required > 0)
				{
					items.AddRange(_requeue);
					required -= _requeue.Count;
				}
			}
			return items.ToArray();
		}

		/// <summary> Searches for a specific item in the queue and returns its object </summary>
		/// <param name="obj">The object to search for</param>
		/// <returns>An IDataTransferObject</returns>
		public IDataTransferObject FindItem (IDataTransferObject obj)
		{
			lock (_syncroot)
			{
				var so = obj as SyncObject;
				if (so == null)
					return null;
				if (_current != null && _current.Equals (obj))
					return CurrentTransfer;

				var index = _priorityqueue.IndexOf(so);
				if (index > -1)
					return _priorityqueue[index] as IDataTransferObject;
				return null;
			}
		}

		/// <summary> Updates the bandwidth throttle </summary>
		public void UpdateBandwidth()
		{
			if (_usersession.Config.EncryptTransfers != _client.EncryptTransfers)
				_client.EncryptTransfers = _usersession.Config.EncryptTransfers;
			// Applies the current direction's throttle to a transfer already in progress.
			if (_current is IDataTransferObject)
			{
				((IDataTransferObject)_current).UpdateStream(ThrottleBytes);
			}
		}

		public void ResetErrors()
		{
			_haserrors = false;
		}

		public void SetServer(string server, int port)
		{
			_client.SetServer (server, port);
		}

		/// <summary> Removes an item from the queue </summary>
		/// <param name="uniqueidentifier"></param>
		public bool RemoveItem (string uniqueidentifier)
		{
			lock (_syncroot)
			{
				// Returns false only for an upload or download already being sent; otherwise true,
				// whether or not a match was found.
				if (_current != null && _current.UniqueIdentifier == uniqueidentifier && _current is IDataTransferObject)
					return false;
			}

			SyncObject c = null;
			for (var i = 0; i<_queue.Count; i++)
			{
				SyncObject o;
				lock (_syncroot)
				{
					if (i >= _queue.Count)
					{
						break;
					}
					o = _queue[i];
				}
				if (o != null && o.UniqueIdentifier == uniqueidentifier)
				{
					c = o;
					break;
				}
			}

			if (c != null)
			{
				// The removal event takes the item's size off TotalSize.
				if (c is ICompletable)
					((ICompletable)c).Complete();
				
				lock (_syncroot)
					_queue.Remove(c);

				var dto = c as IDataTransferObject;
				if (dto != null && OnItemRemovedFromQueue != null)
					OnItemRemovedFromQueue(dto);
			}

			c = null;
			for (var i = 0; i<_requeue.Count; i++)
			{
				SyncObject o;
				lock (_syncroot)
				{
					if (i >= _requeue.Count)
					{
						break;
					}
					o = _requeue[i];
				}
				if (o != null && o.UniqueIdentifier == uniqueidentifier)
				{
					c = o;
					break;
				}
			}

			if (c != null)
			{
				if (c is ICompletable)
					((ICompletable)c).Complete();

				lock (_syncroot)
					_requeue.Remove(c);

				var dto = c as IDataTransferObject;
				if (dto != null && OnItemRemovedFromQueue != null)
					OnItemRemovedFromQueue(dto);
			}

			c = null;
			lock (_syncroot)
			{
				foreach (var obj in _priorityqueue)
				{
					if (obj.UniqueIdentifier == uniqueidentifier)
					{
						c = obj;
						break;
					}
				}
			}

			if (c != null)
			{
				if (c is ICompletable)
					((ICompletable)c).Complete();

				lock (_syncroot)
				{
					_priorityqueue.Remove(c);
				}

				var dto = c as IDataTransferObject;
				if (dto != null && OnItemRemovedFromQueue != null)
					OnItemRemovedFromQueue(dto);
			}

			if (_event != null)
				_event.Set();
			if (OnQueueCountChanged != null)
				OnQueueCountChanged(this);
			return true;
		}

		/// <summary>
		/// Adds an item to the queue to be sent
		/// </summary>
		/// <param name = "obj">The object which is to be stored</param>
		public void AddItem(SyncObject obj)
		{
			// After Stop, completable objects are completed and dropped at once; other objects
			// still reach the lists.
			if (!Running)
			{
				var co = obj as ICompletable;
				if (co != null)
				{
					co.Complete();
					return;
				}
			}

			lock (_syncroot)
			{
				// Sync objects go to the head and hard-abort any transfer in progress; they skip
				// the duplicate check.
				if (obj.Direction == SyncDirection.Sync)
				{
					if (CurrentTransfer != null)
						CurrentTransfer.HardAbort(false);
					_queue.Insert(0, obj);
					var dto = obj as IDataTransferObject;
					if (dto != null && OnItemAddedToQueue != null)
						OnItemAddedToQueue (dto, 0);
				}
				else if (obj.Direction == SyncDirection.Information)
				{
					if (!_informationobjects.Contains(obj))
						_informationobjects.Add(obj);
				}
				else if (!_queue.Contains(obj) && !_requeue.Contains(obj) && !obj.Equals(_current))
				{
					if (ReorderQueue)
					{
						var insertIndex = GetInsertIndex(obj as IDataTransferObject);
						InsertItem(obj, insertIndex);
					}
					else
					{
						// With reordering off, int.MaxValue appends.
						InsertItem(obj, Int32.MaxValue);
					}
				}
			}
			if (_event != null)
				_event.Set();
			// Only upload and download additions change ItemCount, so only they raise the count
			// event.
			if (OnQueueCountChanged != null)
				if (obj.Direction == SyncDirection.Down || obj.Direction == SyncDirection.Up)
					OnQueueCountChanged (this);
		}

		/// <summary>
		/// Adds an item which shall be processed next
		/// </summary>
		/// <param name="obj"></param>
		public bool AddItemNext(IDataTransferObject obj)
		{
			if (!Running)
			{
				if (obj is ICompletable)
					((ICompletable)obj).Complete();
				return false;
			}

			lock (_syncroot)
			{
				var so = obj as SyncObject;
				// Rejected when already in the priority list, or when it is the object being sent
				// as a priority. Adding it soft-aborts an ordinary transfer in progress so it can
				// go next.
				if (so != null && !_priorityqueue.Contains(so) && (_current == null || !_current.Equals(obj) || !_ispriority))
				{
					_priorityqueue.Add(so);
					if (!_ispriority && _current != null && _current is IDataTransferObject)
						((IDataTransferObject) _current).SoftAbort(true);
				}
				else
					return false;
			}
			if (_event != null)
				_event.Set();
			if (OnQueueCountChanged != null)
				OnQueueCountChanged(this);
			return true;
		}

		public void AddItemBatch(SyncObject[] objs)
		{
			if (objs.Length == 0)
				return;


			if (!Running)
			{
				foreach (var obj in objs)
				{
					var co = obj as ICompletable;
					if (co != null)
						co.Complete();
				}
				return;
			}

			lock (_syncroot)
			{
				foreach (var obj in objs)
				{
					if (obj.Direction == SyncDirection.Information)
					{
						if (!_informationobjects.Contains(obj))
							_informationobjects.Add(obj);
					}
					else if (!_queue.Contains(obj) && !_requeue.Contains(obj) && !obj.Equals(_current))
					{
						int i;
						// Batch insertion always places by priority, ignoring ReorderQueue, and
						// completes duplicates.
						var index = GetInsertIndex(obj as IDataTransferObject);
						if (index <= 0)
						{
							i = 0;
							_queue.Insert(0, obj);
						}
						else if (index >= _queue.Count)
						{
							_queue.Add(obj);
							i = _queue.IndexOf(obj);
						}
						else
						{
							i = index;
							_queue.Insert(index, obj);
						}
						var dto = obj as IDataTransferObject;
						if (dto != null && i != -1 && OnItemAddedToQueue != null)
							OnItemAddedToQueue(dto, i);
					}
					else if (obj is ICompletable)
						((ICompletable) obj).Complete();
				}
				// Checked once for the whole batch: if the new head outranks an ordinary transfer
				// in progress, that transfer is soft-aborted.
				if (!_ispriority && _queue.Count > 0 && Compare(_queue[0], _current) < 0 && _current is IDataTransferObject)
					((IDataTransferObject) _current).SoftAbort(true);
			}
			if (_event != null)
				_event.Set();
			if (OnQueueCountChanged != null)
				OnQueueCountChanged(this);
		}

		public void ReQueueItem(SyncObject obj)
		{
			lock (_syncroot)
			{
				_requeue.Add(obj);
			}
		}

		/// <summary> Aborts said object </summary>
		/// <param name="uniqueidentifier">The object to attempt to abort</param>
		/// <param name="fromFilesystem"> </param>
		public void Abort(string uniqueidentifier, bool fromFilesystem)
		{
			Abort (uniqueidentifier, false, fromFilesystem);
		}

		/// <summary> Aborts said object </summary>
		/// <param name="uniqueidentifier">The object to attempt to abort</param>
		/// <param name="remove">Also remove the object from the queues</param>
		/// <param name="fromFilesystem"> </param>
		public void Abort (string uniqueidentifier, bool remove, bool fromFilesystem)
		{
			lock (_syncroot)
			{
				// Only the item in progress is hard-aborted; with remove false, queued copies stay
				// where they are.
				if (_current != null  && _current.UniqueIdentifier == uniqueidentifier && _current is IDataTransferObject)
					((IDataTransferObject)_current).HardAbort(fromFilesystem);
			}

			if (remove)
			{
				SyncObject c = null;

				int i;
				for (i = 0; i<_queue.Count; i++)
				{
					SyncObject o;
					lock (_syncroot)
					{
						if (i >= _queue.Count)
						{
							break;
						}
						o = _queue[i];
					}
					if (o != null && o.UniqueIdentifier == uniqueidentifier)
					{
						c = o;
						break;
					}

				}

				if (c != null)
				{
					if (c is ICompletable)
						((ICompletable)c).Complete();
					
					lock (_syncroot)
						_queue.Remove(c);

					var dto = c as IDataTransferObject;
					if (dto != null && OnItemRemovedFromQueue != null)
						OnItemRemovedFromQueue(dto);
				}

				c = null;
				for (i = 0; i<_requeue.Count; i++)
				{
					SyncObject o;
					lock (_syncroot)
					{
						if (i >= _requeue.Count)
						{
							break;
						}
						o = _requeue[i];
					}
					if (o != null && o.UniqueIdentifier == uniqueidentifier)
					{
						c = o;
						break;
					}
				}

				if (c != null)
				{
					if (c is ICompletable)
						((ICompletable)c).Complete();

					lock (_syncroot)
						_requeue.Remove(c);

					var dto = c as IDataTransferObject;
					if (dto != null && OnItemRemovedFromQueue != null)
						OnItemRemovedFromQueue(dto);
				}

				c = null;
				lock (_syncroot)
				{
					foreach (var obj in _priorityqueue)
					{
						if (obj.UniqueIdentifier == uniqueidentifier)
						{
							c = obj;
							break;
						}
					}
				}

				if (c != null)
				{
					if (c is ICompletable)
						((ICompletable)c).Complete();

					lock (_syncroot)
					{
						_priorityqueue.Remove(c);
					}

					var dto = c as IDataTransferObject;
					if (dto != null && OnItemRemovedFromQueue != null)
						OnItemRemovedFromQueue(dto);
				}
			}

			if (_event != null)
				_event.Set();
			if (OnQueueCountChanged != null)
				OnQueueCountChanged(this);
		}

		public void AbortByPath(string path, bool fromFilesystem)
		{
			lock(_syncroot)
			{
				if (_current == null || !(_current is IDataTransferObject) || ((IDataTransferObject)_current).Path == null)
					return;
			
				// Compares only the first path.Length characters, ignoring case, so a folder path
				// also aborts a transfer of a file beneath it.
				if (String.Compare(((IDataTransferObject)_current).Path, 0, path, 0, path.Length, true) == 0)
				{
					((IDataTransferObject)_current).HardAbort(fromFilesystem);
				}
			}
		}

		/// <summary> Starts the queue running </summary>
		public void Start()
		{
			lock (_startLock)
			{
				// A second Start while running does nothing.
				if (Running)
					return;

				_running = true;
				_event = new WaitObject (false);
				_commsThread = new Thread (ThreadProc);
				_commsThread.IsBackground = true;
				_commsThread.Name = "Transfer queue thread";
				_commsThread.Start ();
				// _stopped stays unset from here until Stop finishes; WaitForStop waits on it.
				_stopped.Reset();
			}
		}

		public void StopAsync()
		{
			ThreadPool.QueueUserWorkItem(Stop);
		}

		private void Stop(object state)
		{
			try
			{
				Stop();
			}
			catch
			{
				// Do nothing
			}
		}

		public void WaitForStop()
		{
			// Waits at most 5 seconds; returns at once if the queue was never started.
			_stopped.WaitOne(5000, false);
		}

		/// <summary> Stops the queue from being ran, disallowing any new additions </summary>
		public void Stop()
		{
			try
			{
				var wasRunning = Running;
				lock (_startLock)
				{
					lock (_syncroot)
					{
						_running = false;

						LogEvent("Stopping transfer queue");
						// Stopping a running queue with items still waiting sets HasErrors.
						if (wasRunning && _queue.Count+_requeue.Count > 0)
							_haserrors = true;
						// Ids of everything dropped are handed to DumpDirtyIds; the +1 leaves room
						// for the item in progress.
						var items = new List<string>(_queue.Count + _priorityqueue.Count + _informationobjects.Count + _requeue.Count + 1);

						// The item in progress is aborted rather than completed; queued objects
						// are completed.
						if (CurrentTransfer != null)
							CurrentTransfer.HardAbort(false);
						if (CurrentSync != null)
						{
							if (CurrentSync is ICompletable)
								((ICompletable)CurrentSync).Abort();
							items.Add(CurrentSync.UniqueIdentifier);
						}

						while (_priorityqueue.Count > 0)
						{
							var obj = _priorityqueue[0];
							if (obj is ICompletable)
								((ICompletable) obj).Complete();
							if (obj is ICommunicationObject)
								items.Add (((ICommunicationObject) obj).UniqueIdentifier);
							_priorityqueue.RemoveAt(0);
						}

						while (_queue.Count > 0)
						{
							var obj = _queue[0];
							if (obj is ICompletable)
								((ICompletable) obj).Complete();
							items.Add (obj.UniqueIdentifier);
							_queue.RemoveAt(0);
						}

						while (_requeue.Count > 0)
						{
							var obj = _requeue[0];
							if (obj is ICompletable)
								((ICompletable) obj).Complete();
							if (obj is ICommunicationObject)
								items.Add (((ICommunicationObject) obj).UniqueIdentifier);
							_requeue.RemoveAt(0);
						}

						while (_informationobjects.Count > 0)
						{
							var obj = _informationobjects[0];
							if (obj is ICompletable)
								((ICompletable) obj).Complete();
							if (obj is ICommunicationObject)
								items.Add (((ICommunicationObject) obj).UniqueIdentifier);
							_informationobjects.RemoveAt(0);
						}

						_usersession.MetadataHandler.DumpDirtyIds (items);
					}
				}

				if (_client != null)
				{
					_client.CloseDataPorts ();
					_client.Close ();
				}

				if (_event != null)
					_event.Set();

				// The thread is signalled after the client closes and given up to 3 seconds to
				// exit.
				if (_commsThread != null && _commsThread.IsAlive)
				{
					_commsThread.Join(3000);
					_commsThread = null;
				}
				LogEvent("Transfer queue stopped");
				Console.WriteLine("Transfer thread stopped");
			}
			finally
			{
				// Set even when stopping throws, so WaitForStop returns.
				_stopped.Set();
			}
		}
		
		private void BeginSyncingItem (TransferQueue queue, ICommunicationObject obj)
		{
			var dto = obj as IDataTransferObject;
			if (dto == null)
				return;
			dto.TransferFinished += TransferFinished;
		}
		
		private void EndSyncingItem(TransferQueue queue, ICommunicationObject obj)
		{
			var dto = obj as IDataTransferObject;
			if (dto == null)
				return;
			dto.TransferFinished -= TransferFinished;
		}

		private void TransferFinished(IDataTransferObject sender, bool didcomplete, TransferFailedReason reason)
		{
			if (didcomplete)
			{
				// Only completed transfers add to TotalTransfered, and only while the handler is
				// attached by BeginSyncingItem.
				TotalTransfered += sender.TotalSize;
			}
		}

		private void ClientOnEnteringOnlineMode()
		{
			if (OnEnteringOnlineMode != null)
				OnEnteringOnlineMode();
		}

		private void ClientOnEnteringOfflineMode()
		{
			// Handlers run on a thread-pool thread; EndInvoke in the callback ends the call and
			// rethrows any exception they raised.
			if (OnEnteringOfflineMode != null)
				OnEnteringOfflineMode.BeginInvoke(EnterOfflineModeCallback, new object[0]);
		}

		private void EnterOfflineModeCallback (IAsyncResult asyn)
		{
			OnEnteringOfflineMode.EndInvoke (asyn);
		}
		
		private void ItemAddedToQueue(IDataTransferObject obj, int index)
		{
			if (obj == null)
				return;
			TotalSize += obj.Size;
		}
		
		private void ItemRemovedFromQueue(IDataTransferObject obj)
		{
			if (obj == null)
				return;
			TotalSize -= obj.Size;
		}

		/// <summary>
		/// An index at or below zero inserts at the front; at or above Count appends.
		/// </summary>
		private void InsertItem(SyncObject obj, int index)
		{
			int i;
			if (index <= 0)
			{
				i = 0;
				_queue.Insert(0, obj);
			}
			else if (index >= _queue.Count)
			{
				_queue.Add(obj);
				i = _queue.IndexOf(obj);
			}
			else
			{
				i = index;
				_queue.Insert(index, obj);
			}
			// A new item that outranks an ordinary transfer in progress soft-aborts it, so it is
			// placed again once the send ends.
			if (ReorderQueue && !_ispriority && Compare(obj, _current) < 0 && _current != null && _current is IDataTransferObject)
				((IDataTransferObject) _current).SoftAbort(true);

			var dto = obj as IDataTransferObject;
			if (dto != null && i != -1 && OnItemAddedToQueue != null)
				OnItemAddedToQueue(dto, i);
		}

		// Thread stuff
		/// <summary> The thread processing method for sending data </summary>
		private void ThreadProc ()
		{
			Facade.ThreadSetName("Transfer Queue");
			var wait = false;
			while (Running)
			{
				// Wakes on a signal or after 15 seconds, whichever comes first.
				_event.WaitOne (15000, false);

				if (_client.OfflineMode || Paused)
				{ //Skip sending as we cannot currently
					_event.Reset();
					continue;
				}

				lock (_syncroot)
				{
					if (_priorityqueue.Count == 0 && _queue.Count == 0 && _requeue.Count == 0 && _informationobjects.Count == 0)
					{
						// With nothing waiting, the connection stays open for MAX_WAIT (40)
						// seconds after the last send. After that a queue that may idle sends a
						// NOOP object; otherwise the client is closed.
						if (DateTimeExtensions.SecondsUntilNow(_lastsend) < MAX_WAIT)
						{
							_event.Reset();
							continue;
						}
						else if (!_client.OfflineMode)
						{
							if (CanIdle)
								wait = true;
							else
							{
								_client.Close ();
								_event.Reset();
								continue;
							}
						}
					}
				}

				_ispriority = false;
				SyncObject curr = null;

				// The pause before each item depends on whether the session is busy or idle.
				if (_usersession.IdleState == Gardalia.Objects.MachineIdleState.Unknown)
					Thread.Sleep (_usersession.Config.BusyTransferDelay);
				else
					Thread.Sleep (_usersession.Config.IdleTransferDelay);
				lock (_syncroot)
				{
					// Pick order is the priority list, then information objects, then the main
					// queue. The requeue is never picked directly; it returns only through the
					// merge in the finally block.
					if (_priorityqueue.Count > 0)
					{
						curr = _priorityqueue[0];
						_priorityqueue.RemoveAt(0);
						_ispriority = true;
					}
					else if (!CanTransferNow ())
					{
						curr = null;
					}
					else if (_informationobjects.Count > 0)
					{
						curr = _informationobjects[0];
						_informationobjects.RemoveAt(0);
					}
					else if (_queue.Count > 0)
					{
						curr = _queue[0];
						_queue.RemoveAt(0);
					}
					_current = curr;
				}
				if (curr == null)
				{
					if (wait) {
						// wait stays true until a real send succeeds, so NOOP objects keep being
						// sent while idle.
						curr = new NOOPObject (_usersession);
						_current = curr;
					}
				}
				// Sent the data
				if (curr == null)
					_event.Set();
				else
				{
					_event.Reset();
					try
					{
						// An ordinary item already tried 15 times is parked in the requeue with
						// its count reset, so it waits until everything else has drained. Priority
						// items skip this check.
						if ((curr.SendCount >= 15) && !_ispriority) // Prevent indefinite looping
						{ // If an item persistantly fails then it should be removed from the loop
							curr.ResetSendCount();
							lock (_syncroot)
								if (!_requeue.Contains (curr))
									_requeue.Add (curr);
							// continue still runs the finally blocks below, so the item is
							// completed, _current is cleared and the count-changed event fires.
							continue;
						}
						curr.IncrementSend();
						var synced = false;
						try
						{
							if (curr is IDataTransferObject)
							{ // Avoid conflicting with active syncs/transfers
								_usersession.FileSystem.ReleaseUnusedFiles();
								// An item whose id is in use elsewhere, or whose path is locked
								// for writing, is not sent now; an ordinary one goes to the
								// requeue with a fresh send count.
								if (_usersession.Coordinator.IsIdInUse(curr.UniqueIdentifier) ||
									_usersession.Coordinator.IsPathLockedForWriting(((IDataTransferObject) curr).Path))
								{
									if (!_ispriority)
									{
										curr.ResetSendCount();
										lock (_syncroot)
											if (!_requeue.Contains(curr))
												_requeue.Add(curr);
									}
									continue;
								}
								// The abort flag is cleared so a retried transfer starts without
								// it.
								if (((IDataTransferObject) curr).Aborted)
									((IDataTransferObject) curr).ResetAbortFlag();
							}
							if (curr.Message != null)
							{
								if (OnBeginSyncingItem != null)
								{
									// synced records that the begin event was raised, so the end
									// event is raised only in pairs with it and the
									// TransferFinished handler is always removed again.
									OnBeginSyncingItem(this, curr);
									synced = true;
								}
								_client.ThrottleBytes = ThrottleBytes;
								_client.Send (curr); //Send.
								// _lastsend drives the MAX_WAIT idle window above.
								_lastsend = DateTime.Now;
								wait = false;
							}
							else
							{ // But still trigger the events. If we didn't, then the app's sync state may keep looping forever.
								_event.Set();

								if (OnItemRemovedFromQueue != null)
								{
									OnItemRemovedFromQueue(curr as IDataTransferObject);
								}
							}
						}
						catch
						{
							// Only Sync-direction failures set HasErrors here; the exception is
							// rethrown to the handlers below.
							if (curr.Direction == SyncDirection.Sync)
								_haserrors = true;
							throw;
						}
						finally
						{
							var co = curr as ICompletable;
							if (co != null)
								co.Complete();
							lock (_syncroot)
								_current = null;
							if (OnQueueCountChanged != null)
								OnQueueCountChanged(this);
							if (OnEndSyncingItem != null)
							{
								if (synced)
									OnEndSyncingItem(this, curr);
							}
							// Requeue the item if it was aborted by the user
							var dto = curr as IDataTransferObject;
							if (dto != null)
							{
								if (dto.HardAborted)
								{
									LogEvent("Requeuing aborted object " + curr.GetHashCode ());
									lock (_syncroot)
										if (!_requeue.Contains(curr))
										{
											// Taking the size off first balances the
											// OnItemAddedToQueue raised when the item is queued
											// again, so TotalSize counts it once.
											DecrementTotalSize(curr);
											_requeue.Add(curr);
										}
								}
								else if (dto.SoftAborted)
								{
									LogEvent("Adding Soft Aborted item back to queue " + curr.GetHashCode ());
									var inserted = false;
									// First check to see if the item can be placed without interrupting the current queue
									lock (_syncroot)
									{
										if (!_queue.Contains(curr) && !_requeue.Contains(curr))
										{
											// The search starts at index 1 so the head item, which
											// may be what displaced this one, still goes first.
											// Only the first 50 positions are tried; past that,
											// AddItem places it by priority. Example: with
											// priorities 1, 3, 5, 7 queued and this item at 5, it
											// lands at index 2.
											for (var i = 1; i<50; i++)
											{
												if (_queue.Count <= i)
												{
													break;
												}
												if (Compare(curr, _queue[i]) <= 0)
												{
													// Insert the item before an object of equal or higher priority
													DecrementTotalSize(curr);
													InsertItem(curr, i);
													inserted = true;
													break;
												}
											}
										}
									}
									// Add the item, this will in turn re-order the queue - but we only want to do this as a last resort
									if (!inserted)
									{
										DecrementTotalSize(curr);
										AddItem(curr);
									}
								}
								else if (dto.PercentComplete == 100 && _ispriority)
								{
									if (_queue.Contains(curr))
									{
										lock (_syncroot) _queue.Remove(curr);
										if (OnItemRemovedFromQueue != null)
											OnItemRemovedFromQueue (dto);
									}
									if (_requeue.Contains(curr))
									{
										lock (_syncroot) _requeue.Remove(curr);
										if (OnItemRemovedFromQueue != null)
											OnItemRemovedFromQueue(dto);
									}
								}
							}
						}
					}
					catch (AuthenticationException)
					{
						_event.Reset();
					}
					catch (OfflineException)
					{
						LogEvent("Transfer queue going offline");
						_event.Reset ();
						_haserrors = true;
						if (curr is IDataTransferObject)
							((IDataTransferObject)curr).Fail (TransferFailedReason.Connection);
					}
					catch (SocketException e)
					{
						// We catch a socketexception when we enter sleep/hybernate mode while transfering data. When the user exits 
						// sleep and the connection is reset, we should go back to the app and readd the previous object into the queue so it is retried.
						LogEvent("Transfer queue socket exception:\r\n" + e.Message);
						// Priority items are not put back.
						if (!_ispriority)
						{
							lock (_syncroot)
								_queue.Insert(0, curr);
						}
					}
					catch (TransmissionAbortedException)
					{
						LogEvent("HasErrors due to TransmissionAbortedException");
						if (curr is IDataTransferObject)
							((IDataTransferObject)curr).Fail (TransferFailedReason.Connection);
						// Transmission failures go to the requeue and set HasErrors, so they are
						// retried after the rest of the queue has drained.
						lock (_syncroot)
							if (!_requeue.Contains (curr))
								_requeue.Add (curr);
						_haserrors = true;
					}
					catch (TransmissionFailedException)
					{
						LogEvent("HasErrors due to TransmissionFailedException");
						if (curr is IDataTransferObject)
							((IDataTransferObject)curr).Fail (TransferFailedReason.Unknown);
						lock (_syncroot)
							if (!_requeue.Contains (curr))
								_requeue.Add (curr);
						_haserrors = true;
					}
					catch (Exception e)
					{
						LogEvent(e.ToString());
						curr.LogEvent ("Error in ThreadProc: " + e.Message);
						curr.TransmissionFail(0, e.ToString(), false);
						if (curr is IDataTransferObject)
							((IDataTransferObject)curr).Fail (TransferFailedReason.Unknown);
						lock (_syncroot)
							if (!_requeue.Contains (curr))
								_requeue.Add (curr);
						_event.Set();
						_haserrors = true;
					}
					finally
					{
						try
						{
							var isreset = false;
							// When every other list is empty, failed and deferred items are merged
							// back into the main queue and re-sorted. On an empty queue,
							// _queue.Count - 1 is -1, which InsertItem treats as the front.
							// isreset keeps the event unset, so retries wait for the next signal
							// or the 15 second timeout rather than starting at once.
							if (_priorityqueue.Count == 0 && _queue.Count == 0 && _informationobjects.Count == 0 && _requeue.Count > 0)
							{	// Requeue the items
								isreset = true;
								lock (_syncroot)
								{
									foreach (var c in _requeue)
									{
										InsertItem (c, _queue.Count - 1);
									}
									_requeue.Clear ();
								}
								Prioritize ();
							}
							// Raised each time the main queue is empty after an item is handled.
							if (_queue.Count == 0)
								if (OnFinishedTransfers != null)
									OnFinishedTransfers (_haserrors, curr);
							if ((_queue.Count > 0 || _priorityqueue.Count > 0) && !isreset)
								_event.Set();
							else
								_event.Reset ();
						}
						catch
						{
						}
					}
				}
			}
			// The event is closed only when the loop ends; Start creates a new one.
			if (_event != null)
				_event.Close ();
			_event = null;
		}

		/// <summary>
		/// Raises the removal event only to take the size off TotalSize; the item stays where it
		/// is.
		/// </summary>
		private void DecrementTotalSize(SyncObject obj)
		{
			var dto = obj as IDataTransferObject;
			if (dto != null && OnItemRemovedFromQueue != null)
			{
				OnItemRemovedFromQueue(dto);
			}
		}

		/// <summary>
		/// Determines where an item should be inserted based on its transmission priority
		/// </summary>
		/// <param name="obj">The item to insert into the queue</param>
		/// <returns>The index at which the item should be inserted</returns>
		private int GetInsertIndex (IDataTransferObject obj)
		{
			try
			{
				// A null or non-transfer object gets int.MinValue, which InsertItem treats as the
				// front; an unknown extension gets int.MaxValue, which appends it.
				if (obj == null)
					return int.MinValue;
				if (!ExtensionIsSupported(obj))
					return Int32.MaxValue;
				if (_queue.Count == 0) // Simple case: empty queue
					return 0;
				// With one item, Compare's sign serves as the index: zero or less inserts in
				// front, and any positive difference is at least 1, which appends.
				if (_queue.Count == 1)
					return Compare(obj, _queue[0]);

				// Binary search over a queue kept in ascending priority order; j is the lowest
				// index found so far whose item sorts after the new one. An equal priority returns
				// that index, placing the new item ahead of its equal.
				var i = _queue.Count / 2;
				var j = _queue.Count;

				while (i >= 0 && i < _queue.Count)
				{
					var comp = Compare(obj, _queue[i]);
					if (comp == 0)
						return i;
					if (comp < 0) // Insert at the front of the queue
					{
						j = i;
						if (i == 0)
							return 0;
						if (i == 1)
							i = 0;
						else
							i /= 2;
					}
					else // Use where this object is >= to the item at this index
					{
						if (i == _queue.Count - 1)
							return Int32.MaxValue;
						if (j - i == 0) // i=1,j=1
							return i + 1;
						if (j - i == 1) // i=0,j=1
						{
							comp = Compare(obj, _queue[j]);
							if (comp <= 0)
								return j;
							return j + 1;
						}
						i += (j - i) / 2;
					}
				}
				return i;
			}
			catch (Exception e)
			{
				LogEvent (e.ToString ());
				// Any failure while searching appends the item.
				return Int32.MaxValue;
			}
		}
		
		private bool ExtensionIsSupported(IDataTransferObject obj)
		{
			var ext = Path.GetExtension(obj.Path);
			if (ext == null)
				return false;
			return SynchronisationHandler.PriorityExts.ContainsKey(ext);
		}

		/// <summary>
		/// Rebuilds the queue to account for file priority (called after loading of sysfile)
		/// </summary>
		public void Prioritize ()
		{
			try
			{
				// Nothing is done while offline or stopped, or when both queue and requeue are
				// empty.
				if ((_queue.Count == 0 && _requeue.Count == 0) || IsOffline || !Running)
					return;
				lock (_syncroot)
				{
					if (_requeue.Count > 0)
					{
						_queue.AddRange(_requeue);
						_requeue.Clear();
						// Capacity is trimmed so a large burst of retries does not keep its
						// memory.
						if (_requeue.Capacity > DEFAULT_QUEUE_SIZE)
							_requeue.Capacity = DEFAULT_QUEUE_SIZE;
					}
				}
				var lst = new List<string>(_queue.Count);
				lock (_syncroot)
				{
					// List.Sort is not stable, so items of equal priority may change relative
					// order.
					_queue.Sort(this);
					if (_queue.Capacity > _queue.Count+DEFAULT_QUEUE_SIZE)
						_queue.Capacity = _queue.Count+DEFAULT_QUEUE_SIZE;
					foreach (var sObj in _queue)
					{
						var obj = sObj as IDataTransferObject;
						if (obj == null)
							continue;
						lst.Add(Path.GetFileName(obj.Path));
					}
				}
				var files = lst.ToArray();

				// While a priority item is pending or being sent, the current transfer is not
				// interrupted.
				if (_priorityqueue.Count > 0 || _ispriority)
					return;

				lock (_syncroot)
				{
					if (CurrentTransfer != null && _queue.Count > 0 && _queue[0] != null)
					{
						// If the new head outranks the transfer in progress, that transfer is
						// soft-aborted and later placed back by priority.
						if (Compare(_queue[0], CurrentTransfer) < 0)
							CurrentTransfer.SoftAbort(true);
					}
				}
				return;
			}
			catch (Exception x)
			{
				LogEvent (x.ToString ());
				return;
			}
			finally
			{
				// Raised on every exit, including the early returns and after a logged exception.
				try
				{
					if (OnPrioritizeComplete != null)
						OnPrioritizeComplete();
				}
				catch (Exception y)
				{
					LogEvent (y.ToString ());
				}
			}
		}

		private void LogEvent (string evt)
		{
			if (_usersession != null && evt != null)
				_usersession.LogEvent (this, evt);
		}

		private bool CanTransferNow()
		{
			return true;
		}

		#region Sorting algorithm
		/// <summary>
		/// Compares two data transfer objects based on their priority.  This method has the potential to return
		/// unusual results; two types of files can return 0 when they are passed, however the full queue is extra sorted
		/// after every add to account for unusual valued
		/// </summary>
		/// <param name="x">The first file to be compared; this value must end in a file extension, or will be disregarded</param>
		/// <param name="y">The second path to be compared; same conditions as x apply</param>
		/// <returns></returns>
		public int Compare(string x, string y)
		{
			// Same ordering as the SyncObject overload, on bare paths.
			var xext = Path.GetExtension(x);
			var yext = Path.GetExtension(y);
			if (SyncObject.StringsMatch(xext, yext))
				return 0;
			var xvalue = -1;
			var yvalue = -1;

			if (xext != null && SynchronisationHandler.PriorityExts.ContainsKey(xext))
				xvalue = SynchronisationHandler.PriorityExts[xext];
			if (yext != null && SynchronisationHandler.PriorityExts.ContainsKey(yext))
				yvalue = SynchronisationHandler.PriorityExts[yext];

			if (xvalue == -1)
				xvalue = int.MaxValue;
			if (yvalue == -1)
				yvalue = int.MaxValue;

			return (xvalue - yvalue);
		}

		/// <summary>
		/// Compares two IDataTransferObjects based on the file extension of their paths; unsupported file extensions are simply
		/// just added to the back of the queue (but they are still sent)
		/// </summary>
		/// <param name="x">An IDataTransferObject (an object)</param>
		/// <param name="y">An IDataTransferObject (an object)</param>
		/// <returns></returns>
		public int Compare (object x, object y)
		{
			var sxi = x as SyncObject;
			var syi = y as SyncObject;
			return Compare (sxi, syi);
		}

		/// <summary>
		/// Compares two IDataTransferObjects based on the file extension of their paths; unsupported file extensions are simply
		/// just added to the back of the queue (but they are still sent)
		/// </summary>
		/// <param name="x">The first file to be compared; ending in a valid file extension (xxx.extension)</param>
		/// <param name="y">The second file to be compared; ending in a non-empty value</param>
		/// <returns>An integer value; between -2billion and +2billion; giving the order of priority for a particular file</returns>
		public int Compare (SyncObject x, SyncObject y)
		{
			var ido = x as IDataTransferObject;
			var ydo = y as IDataTransferObject;

			// When either side is not a transfer object, order is by direction: Sync first, then
			// Information, then the rest; matching directions tie. A null side counts as neither.
			if (ido == null || ydo == null)
			{
				if (x != null && y != null && x.Direction == y.Direction)
					return 0;
				if (x != null && x.Direction == SyncDirection.Sync)
					return -1;
				if (y != null && y.Direction == SyncDirection.Sync)
					return 1;
				if (x != null && x.Direction == SyncDirection.Information)
					return -1;
				if (y != null && y.Direction == SyncDirection.Information)
					return 1;
				return 0;
			}

			var xext = Path.GetExtension(ido.Path);
			var yext = Path.GetExtension(ydo.Path);
			// Identical extensions are equal whatever their mapping.
			if (SyncObject.StringsMatch(xext, yext))
				return 0;
			
			// Lower mapped values are sent first. Extensions not in PriorityExts count as
			// int.MaxValue, so they go last and tie with each other. Example: values 2 and 5 give
			// -3; an unknown extension against 5 gives int.MaxValue - 5. With non-negative values
			// the subtraction cannot overflow.
			var xvalue = -1;
			var yvalue = -1;
            
			if (xext != null && SynchronisationHandler.PriorityExts.ContainsKey(xext))
				xvalue = SynchronisationHandler.PriorityExts[xext];
			if (yext != null && SynchronisationHandler.PriorityExts.ContainsKey(yext))
				yvalue = SynchronisationHandler.PriorityExts[yext];

			if (xvalue == -1)
				xvalue = int.MaxValue;
			if (yvalue == -1)
				yvalue = int.MaxValue;
            
			return (xvalue - yvalue);
		}
		#endregion
	}
}
