/*
 * Keeps a Socket's sends and receives under a bytes-per-second budget. Each Receive, Send or Begin
 * call asks Throttle under lockobj how many bytes it may move now and clamps its size to that. The
 * bytes moved are added to TotalTransfered, which Throttle checks against the budget earned since
 * StartTransferTime. SetMaxBPS, SetPercentage and ResetCounters change this shared state, and
 * signalling _updateEvent ends a wait early.
 */
using System;
using System.Threading;
using System.Net.Sockets;

using Gardalia.Objects.Threading;

namespace Gardalia.SocketClient
{
	#region ThrottledSocket class

	public class ThrottledSocket : IDisposable
	{
		protected long CurrentMilliseconds
		{
			get { return System.Environment.TickCount; }
		}

		public long MaxBytesPerSecond
		{
			get { return maxBytesPerSecond; }
			set { maxBytesPerSecond = value; }
		}

		private Socket _socket;
		public Socket socket { get { return _socket; } }

		public long Available { get { return _socket.Available; } }

		private WaitObject _updateEvent = new WaitObject(false, true);

		/// <summary>
		/// Throttle(int) uses this only as a switch: at 1.0 or more there is no limit, and below
		/// that the rate comes from RequiredBytesPerMilli alone.
		/// </summary>
		protected double Percentage;
		protected long maxBytesPerSecond;
		protected long RequiredBytesPerMilli;
		protected long LastCheck;
		protected long _byteCount;

		protected DateTime StartTime = new DateTime(1, 1, 1);
		protected DateTime EndTime = new DateTime(1, 1, 1);
		protected long TotalTransfered = 0;
		protected long StartTransferTime = 0;

		private object lockobj = new object();

		public ThrottledSocket(Socket sock, long MaxBPS)
		{
			_socket = sock;

			if (MaxBPS > 0)
			{
				maxBytesPerSecond = MaxBPS;
				LastCheck = CurrentMilliseconds;
				Percentage = 0.5;

				// This is integer division, so 2500 B/s gives 2 bytes per ms, and any rate under
				// 1000 B/s is raised to 1 byte per ms.
				RequiredBytesPerMilli = maxBytesPerSecond / 1000;
				if (RequiredBytesPerMilli < 1) RequiredBytesPerMilli = 1;
				StartTransferTime = CurrentMilliseconds;
			}
			else
			{
				Percentage = 1.0;
			}
		}

		~ThrottledSocket()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// The wait object is closed on both the Dispose and finalizer paths, but the socket only
		/// on Dispose; nulling both makes a repeat call do nothing.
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
				if (_socket != null)
				{
					_socket.Close();
					_socket = null;
				}
			}
		}

		public void Close()
		{
			Dispose();
		}

		public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, SocketFlags flags, AsyncCallback callback, Object state)
		{
			int throttleCount = 0;
			lock (lockobj)
            {
                throttleCount = Throttle(count);
            }
			if (count < throttleCount)
			{
				return _socket.BeginReceive(buffer, offset, count, flags, callback, state);
			}
			else
			{
				return _socket.BeginReceive(buffer, offset, throttleCount, flags, callback, state);
			}
		}

		/// <summary>
		/// Bytes count only when the operation completes, so the allowance BeginReceive gave out
		/// reaches the budget only here.
		/// </summary>
		public int EndReceive(IAsyncResult asyncResult)
		{
			int i = _socket.EndReceive(asyncResult);

			lock (lockobj)
            {
                TotalTransfered += i;
            }

			return i;
		}

		public IAsyncResult BeginSend(byte[] buffer, int offset, int count, SocketFlags flags, AsyncCallback callback, Object state)
		{
			int throttleCount = 0;
			lock (lockobj)
            {
                throttleCount = Throttle(count);
            }
			if (count < throttleCount)
			{
				return _socket.BeginSend(buffer, offset, count, flags, callback, state);
			}
			else
			{
				return _socket.BeginSend(buffer, offset, throttleCount, flags, callback, state);
			}
		}

		public int EndSend(IAsyncResult asyncResult)
		{
			int i = _socket.EndSend(asyncResult);

			lock (lockobj)
            {
                TotalTransfered += i;
            }

			return i;
		}

		public int Receive(byte[] buffer, int offset, int size, SocketFlags flags)
		{
			int throttleCount = 0;
            lock (lockobj)
            {
                throttleCount = Throttle(size);
            }

			if (size < throttleCount)
			{
				int ret = _socket.Receive(buffer, offset, size, flags);

				lock (lockobj)
                {
                    TotalTransfered += ret;
                }
				return ret;
			}
			else
			{
				int ret = _socket.Receive(buffer, offset, throttleCount, flags);

				lock (lockobj)
                {
                    TotalTransfered += ret;
                }
				return ret;
			}
		}

		/// <summary>
		/// Loops until every byte is sent, sending at most the current allowance per pass and
		/// counting each chunk before sending it. With an allowance of 10, a size of 25 goes out as
		/// 10, 10 and 5. While throttled, Throttle(int) returns at least 1, so every pass makes
		/// progress.
		/// </summary>
		public void Send(byte[] buffer, int offset, int size, SocketFlags flags)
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
					_socket.Send(buffer, offset, size, flags);
					size = 0;
				}
				else
				{
					lock (lockobj)
                    {
                        TotalTransfered += throttleCount;
                    }
					_socket.Send(buffer, offset, throttleCount, flags);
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
		/// The budget is the milliseconds since StartTransferTime times RequiredBytesPerMilli.
		/// Under budget the full size is allowed. Over budget, the allowance is one millisecond's
		/// worth minus the excess, or 1 if that is exactly zero.
		/// </summary>
		protected int Throttle(int CurrentSize)
		{
			if (Percentage >= 1.0 || RequiredBytesPerMilli <= 0)
				return CurrentSize;

			long transferTimeMSec = (CurrentMilliseconds - StartTransferTime);
			long allowedBytes = transferTimeMSec * RequiredBytesPerMilli;

			if (TotalTransfered > allowedBytes)
			{
				long TransferedOver = TotalTransfered - allowedBytes;

				if (RequiredBytesPerMilli - TransferedOver > 0)
				{
					// At 10 bytes per ms, the budget after 100 ms is 1000, so a total of 1004 is 4
					// over and 6 bytes are allowed.
					return (int)(RequiredBytesPerMilli - TransferedOver);
				}
				else if (RequiredBytesPerMilli - TransferedOver == 0)
				{
					return 1;
				}
				else
				{
                    // When the excess is more than one millisecond's worth, this sleeps until it
                    // is earned back and then recomputes. For example, 50 over at 10 per ms waits
                    // 6 ms. The caller's lock on lockobj is held throughout.
                    int timewait = (int)(TransferedOver / RequiredBytesPerMilli);

					// A signal from SetPercentage or SetMaxBPS ends the wait and lets 1 byte
					// through, so the caller returns under the new settings.
					if (_updateEvent.WaitOne(timewait + 1))
					{
						return 1;
					}

					return Throttle(CurrentSize);
				}
			}
			else
			{
				return CurrentSize;
			}
		}

		public void SetPercentage(int ThrottlePercent)
		{
			// The event is signalled before taking lockobj, so a Throttle call waiting while it
			// holds that lock can return and release it.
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
                    // A new rate starts a fresh budget; otherwise the old total would be judged
                    // against the new rate.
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
	}

	#endregion ThrottledSocket class

}
