/*
 * Puts the same bytes-per-second budget as ThrottledSocket on any Stream. Read, Write and the
 * Begin/End pairs ask Throttle under lockobj for an allowance and clamp to it, and the bytes moved
 * go into TotalTransfered. Time is measured from this object's creation. Throttle also tracks the
 * gap since its previous call, so calls that come faster than the clock advances still get a small
 * grant. EndWrite counts the size that BeginWrite saved in _lastbeginsend.
 */
using System;
using System.Threading;
using System.IO;
using System.Net.Sockets;

using Gardalia.Objects.Threading;

namespace Gardalia.SocketClient
{
	#region ThrottledStreamWrapper class

	public class ThrottledStreamWrapper : IDisposable
	{
		protected long CurrentMilliseconds
		{
			// This counts milliseconds since created. The field initializer sets created before
			// the constructor body reads this property.
			get { return (long)TimeSpan.FromTicks(DateTime.Now.Ticks - created.Ticks).TotalMilliseconds; }
		}

		public long MaxBytesPerSecond
		{
			get { return maxBytesPerSecond; }
			set { maxBytesPerSecond = value; }
		}

		private Stream _innerstream;
		public Stream stream { get { return _innerstream; } }

		private EventWaitHandle _updateEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

		protected double Percentage;
		protected long maxBytesPerSecond;
		protected long RequiredBytesPerMilli;
		protected long LastCheck;
		protected long _byteCount;

		protected DateTime StartTime = new DateTime(1, 1, 1);
		protected DateTime EndTime = new DateTime(1, 1, 1);
		protected long TotalTransfered = 0;
		/// <summary>
		/// A value of -1 means not started. On its first throttled call, Throttle(int) sets this
		/// field and lastTransferTime if either is still -1, which covers a wrapper built
		/// unthrottled and given a rate later.
		/// </summary>
		protected long StartTransferTime = -1;
		private long lastTransferTime = -1;

		private object lockobj = new object();

		/// <summary>
		/// Stream.EndWrite returns nothing, so BeginWrite stores the size it passed here for
		/// EndWrite to count. A second BeginWrite before EndWrite replaces the stored size.
		/// </summary>
		protected int _lastbeginsend = 0;
		private DateTime created = DateTime.Now;

		public ThrottledStreamWrapper(Stream s, long MaxBPS)
		{
			_innerstream = s;

			if (MaxBPS > 0)
			{
				maxBytesPerSecond = MaxBPS;
				LastCheck = CurrentMilliseconds;
				Percentage = 0.5;

				RequiredBytesPerMilli = maxBytesPerSecond / 1000;
				if (RequiredBytesPerMilli < 1) RequiredBytesPerMilli = 1;
				StartTransferTime = CurrentMilliseconds;
			}
			else
			{
				Percentage = 1.0;
			}
		}

		~ThrottledStreamWrapper()
		{
			Dispose(false);
		}

		public void Close()
		{
			Dispose();
		}

		public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, Object state)
		{
			int throttleCount = 0;
			lock (lockobj)
            {
                throttleCount = Throttle(count);
            }
			if (count < throttleCount)
			{
				return _innerstream.BeginRead(buffer, offset, count, callback, state);
			}
			else
			{
				return _innerstream.BeginRead(buffer, offset, throttleCount, callback, state);
			}
		}

		public int EndRead(IAsyncResult asyncResult)
		{
			int i = _innerstream.EndRead(asyncResult);

			lock (lockobj)
            {
                TotalTransfered += i;
            }

			return i;
		}

		public IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, Object state)
		{
			int throttleCount = 0;
			lock (lockobj)
            {
                throttleCount = Throttle(count);
            }
			if (count < throttleCount)
			{
				_lastbeginsend = count;
				return _innerstream.BeginWrite(buffer, offset, count, callback, state);
			}
			else
			{
				_lastbeginsend = throttleCount;
				return _innerstream.BeginWrite(buffer, offset, throttleCount, callback, state);
			}
		}

		public int EndWrite(IAsyncResult asyncResult)
		{
			_innerstream.EndWrite(asyncResult);

			int i = _lastbeginsend;
			_lastbeginsend = 0;
			lock (lockobj)
            {
                TotalTransfered += i;
            }

			return i;
		}

		/// <summary>
		/// Counts the bytes actually read, which may be fewer than the allowance.
		/// </summary>
		public int Read(byte[] buffer, int offset, int size)
		{
			int throttleCount = 0;
			lock (lockobj)
            {
                throttleCount = Throttle(size);
            }

			if (size < throttleCount)
			{
				int ret = _innerstream.Read(buffer, offset, size);

				lock (lockobj)
                {
                    TotalTransfered += ret;
                }
				return ret;
			}
			else
			{
				int ret = _innerstream.Read(buffer, offset, throttleCount);

				lock (lockobj)
                {
                    TotalTransfered += ret;
                }
				return ret;
			}
		}

		/// <summary>
		/// Runs the same chunked loop as ThrottledSocket.Send: each chunk is counted and then
		/// written until size reaches 0.
		/// </summary>
		public void Write(byte[] buffer, int offset, int size)
		{
			do
			{
				int throttleCount = 0;
                lock (lockobj)
                {
                    throttleCount = Throttle(size);
                }

				if (size <= throttleCount)
				{
					lock (lockobj)
                    {
                        TotalTransfered += size;
                    }
					_innerstream.Write(buffer, offset, size);
					size = 0;
				}
				else
				{
					lock (lockobj)
                    {
                        TotalTransfered += throttleCount;
                    }
					_innerstream.Write(buffer, offset, throttleCount);
					offset += throttleCount;
					size -= throttleCount;
				}
			} while (size > 0);
		}

		protected int Throttle()
		{
			long transferTimeMSec = CurrentMilliseconds - LastCheck;

			if (transferTimeMSec <= 0)
			{
				System.Threading.Thread.Sleep(1);
				transferTimeMSec = CurrentMilliseconds - LastCheck;
			}

			LastCheck = CurrentMilliseconds;

			return Convert.ToInt32(RequiredBytesPerMilli * transferTimeMSec);
		}

		/// <summary>
		/// Applies the ThrottledSocket budget logic with two additions. The first handles two calls
		/// in the same millisecond. The second handles a request that would cross the budget while
		/// the total is still under it. In that case only the gap since the last call is granted:
		/// at 10 per ms and 100 ms in, a total of 900 plus a request of 500 exceeds the 1000
		/// budget, so a 20 ms gap allows 200. The grant can exceed the request, and callers clamp
		/// it.
		/// </summary>
		protected int Throttle(int currentSize)
		{
			if (Percentage >= 1.0 || RequiredBytesPerMilli <= 0)
				return currentSize;

			long currentTime = CurrentMilliseconds;

			if (StartTransferTime < 0)
				StartTransferTime = currentTime;

			if (lastTransferTime < 0)
				lastTransferTime = currentTime;


			long elapsedThisTime = currentTime - lastTransferTime;
			lastTransferTime = currentTime;

			//prevent transfering 0's
			if (elapsedThisTime == 0)
			{
				// Waits up to 1 ms on the auto-reset event, then grants one millisecond's worth,
				// for example 10 bytes at 10 per ms.
				_updateEvent.WaitOne(1, false);
				return (int)RequiredBytesPerMilli;
			}

			long allowedBytes = (currentTime - StartTransferTime) * RequiredBytesPerMilli;

			if (TotalTransfered > allowedBytes)
			{
				long TransferedOver = TotalTransfered - allowedBytes;

				if (RequiredBytesPerMilli - TransferedOver > 0)
				{
					return (int)(RequiredBytesPerMilli - TransferedOver);
				}
				else if (RequiredBytesPerMilli - TransferedOver == 0)
				{
					return 1;
				}
				else
				{
					// When the excess is more than a millisecond's worth, this waits about as long
					// as it takes to earn it back. A signal from SetPercentage or SetMaxBPS
					// returns 1 instead of recomputing.
					int timewait = (int)(TransferedOver / RequiredBytesPerMilli);

					if (_updateEvent.WaitOne(timewait + 1, false))
					{
						return 1;
					}

					return Throttle(currentSize);
				}
			}
			else if (TotalTransfered + currentSize > allowedBytes)
			{
				//we DID transfer this section a while ago, and did not update with a new total, here we cheat

				return (int)(elapsedThisTime * RequiredBytesPerMilli);
			}
			else
			{
				return currentSize;
			}
		}

		public void SetPercentage(int ThrottlePercent)
		{
			// The event is signalled before the lock, so a Throttle call waiting while it holds
			// lockobj wakes and releases it.
			_updateEvent.Set();

			lock (lockobj)
            {
                Percentage = ThrottlePercent / 100.0d;
                LastCheck = CurrentMilliseconds;
                maxBytesPerSecond = -1;
            }
		}

		public void ResetCounters()
		{
			// Restarts the budget from zero at the current time, so earlier overuse or idle time
			// no longer counts.
			TotalTransfered = 0;
			StartTransferTime = CurrentMilliseconds;
			LastCheck = CurrentMilliseconds;
		}

		public void SetMaxBPS(long MaxBPS)
		{
			if (_updateEvent == null)
				return;

			_updateEvent.Set();
			Thread.Sleep(0);

			lock (lockobj)
            {
                if (MaxBPS > 0)
                {
                    maxBytesPerSecond = MaxBPS;
                    // Starts a fresh budget at the new rate; lastTransferTime is left as it is.
                    TotalTransfered = 0;
                    Percentage = 0.5d;
                    RequiredBytesPerMilli = maxBytesPerSecond / 1000;
                    if (RequiredBytesPerMilli < 1) RequiredBytesPerMilli = 1;
                    StartTransferTime = CurrentMilliseconds;
                    LastCheck = CurrentMilliseconds;
                }
                else
                {
                    Percentage = 1.0;
                }
            }
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The event is closed on both paths, but the inner stream only from Dispose. Nulling both
		/// makes a repeat call skip them.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if (_updateEvent != null)
			{
				_updateEvent.Close();
				_updateEvent = null;
			}

			if (disposing)
			{
				if (_innerstream != null)
				{
					_innerstream.Close();
					_innerstream = null;
				}
			}
		}
	}

	#endregion ThrottledStreamWrapper class

}
