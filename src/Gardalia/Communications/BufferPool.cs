/*
 * Hands out fixed-size MemBuffer objects from a shared queue and takes them back, creating more
 * when the queue runs dry. A buffer is locked when handed out and unlocked when returned, and a
 * lock on _syncLock guards the queue. When no free buffer is left, GetNextFreeBuffer calls
 * GrowPool, which adds a batch of new buffers and returns one of them already locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace Gardalia.Communications
{
	public class BufferPool
	{
		private readonly int _initial;
		private readonly int _growBy;
		private readonly int _bufferSize;
		/// <summary>
		/// Total buffers ever created, not the number free in the queue.
		/// </summary>
		private int _count;

		private Queue<MemBuffer> _buffers;

		private Object _syncLock = new Object();

		public BufferPool(int initialSize, int growBy, int bufferSize)
		{
			_initial = initialSize;
			_growBy = growBy;
			_bufferSize = bufferSize;
			_buffers = new Queue<MemBuffer>(initialSize);
			GC.Collect();
			GC.WaitForPendingFinalizers();
			for (int i = 0; i < _initial; i++)
			{
				_buffers.Enqueue(new MemBuffer(_bufferSize));
			}
			Interlocked.Exchange(ref _count, initialSize);
		}

		public int Count
		{
			get { return _count; }
		}

		public int BufferSize
		{
			get { return _bufferSize; }
		}

		public long Usage
		{
			// Memory held by every created buffer, e.g. 10 buffers of 4096 bytes gives 40960.
			get { return (long)Count * BufferSize; }
		}

		public MemBuffer GetNextFreeBuffer()
		{
			MemBuffer ret = null;
			lock (_syncLock)
			{
				while (ret == null)
				{
					if (_buffers.Count > 0)
					{
						ret = _buffers.Dequeue();
						// A buffer already marked locked is logged and not put back, so it leaves
						// the queue and the loop tries the next one.
						if (ret.Locked)
						{
							try
							{
								EventLog.WriteEntry("Gardalia Server", "Buffer already locked!!\r\n\r\n" + Environment.StackTrace + 
									"\r\n\r\nBuffer was locked from\r\n\r\n" + ret.Stacktrace, EventLogEntryType.Warning);
							}
							catch { }
							ret = null;
						}
						else
							ret.Lock();
					}
					else
						break;
				}
			}
			// GrowPool takes the lock itself, so it runs after this block has released it.
			if (ret == null)
				ret = GrowPool();
			return ret;
		}

		public void ReturnBuffer(MemBuffer buffer)
		{
			lock (_syncLock)
			{
				if (!buffer.Locked)
				{
					try
					{
						EventLog.WriteEntry("Gardalia Server", "Buffer already returned!!\r\n\r\n" + Environment.StackTrace + 
							"\r\n\r\nBuffer was returned from\r\n\r\n" + buffer.Stacktrace, EventLogEntryType.Warning);
					}
					catch { }
					// Contains scans the whole queue, so a second return of the same buffer does
					// not queue it twice.
					if (!_buffers.Contains(buffer))
						_buffers.Enqueue(buffer);
				}
				else
				{
					buffer.Unlock();
					_buffers.Enqueue(buffer);
				}
			}
		}

		private MemBuffer GrowPool()
		{
			GC.Collect();
			GC.WaitForPendingFinalizers();
			lock (_syncLock)
			{
				try
				{
					EventLog.WriteEntry("Gardalia Server", "Growing buffer pool to " + (_count + _growBy).ToString(), EventLogEntryType.Information);
				}
				catch { }
				for (int i = 0; i < _growBy; i++)
				{
					_buffers.Enqueue(new MemBuffer(_bufferSize));
				}
				Interlocked.Add(ref _count, _growBy);

				// With a growBy of zero and an empty queue, Dequeue throws
				// InvalidOperationException.
				MemBuffer ret = _buffers.Dequeue();
				ret.Lock();
				return ret;
			}
		}
	}
}
