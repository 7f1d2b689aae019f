using System;
using System.IO;
using System.Resources;
using System.Threading;

namespace Gardalia.SocketClient
{
		/// <summary>
		/// A network stream that limits the rate at which data is read and written.
		/// </summary>
	public class ThrottledStream: System.Net.Sockets.NetworkStream, IDisposable
	{
		/// <summary>
		///  Used to calcualte the percentage of bandwidth the app can use.
		/// </summary>
		protected double Percentage;

		/// <summary>
		///  Used to hold the number of bytes that may be transferred in a second.
		///  The actual speed allowed is a percentage of this speed.
		/// </summary>
		protected long maxBytesPerSecond;

		/// <summary>
		///  Used to hold the number of bytes that may be transferred in a millisecond.
		///  The actual speed allowed is a percentage of this speed.
		/// </summary>
		/// The value is updated when the maximum bytes per second are set.
		protected long RequiredBytesPerMilli;

		/// <summary>
		/// Holds the time the last transfer ended.
		/// </summary>
		protected long LastCheck;


		/// <summary>
		/// Used to hold count of bytes transfered.
		/// </summary>
		protected long _byteCount;

		/// <summary>
		/// A property used to expose the maxBytesPerSecond property.
		/// Holds the maximum number of bytes that may be transfered per second.
		/// This will be exposed to the outside.
		/// </summary>
		public long MaxBytesPerSecond { 
			get{ 
				return maxBytesPerSecond; 
			}
			set{ 
				maxBytesPerSecond = value;
				// This will be done when the value is updated, not later on.
				CalculateRequiredSpeed();
			}
		}

		/// <summary>
		/// A property to get the current millisecond time.  It is the value
		/// returned by Environment.TickCount.
		/// </summary>
		protected long CurrentMilliseconds {
			get{
				return Environment.TickCount;
			}
		}

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the ThrottledStream class and specifies these values:
		/// the Socket to be throttled, the FileAccess to be used by the throttled Socket.
		/// It also specifies that the underlying Socket doesn’t own its Socket.  The default
		/// is to allow for full bandwithdh.  To change this use the SetPercentage() method.
		/// </summary>
		/// <param name="Socket"> </param>
		public ThrottledStream(System.Net.Sockets.Socket Socket):
			this(Socket,FileAccess.ReadWrite,false,100)
		{
		}

		/// <summary>
		/// Initializes a new instance of the ThrottledStream class and specifies these values:
		/// the Socket to be throttled, the FileAccess to be used by the throttled Socket, 
		/// and whether or not the underlying Socket owns the Socket.  The default
		/// is to allow for full bandwithdh.  To change this use the SetPercentage() method.
		/// </summary>
		/// <param name="Socket"> </param>
		/// <param name="OwnsSocket"> </param>
		public ThrottledStream(System.Net.Sockets.Socket Socket, bool OwnsSocket):
			this(Socket,FileAccess.ReadWrite,OwnsSocket,100)
		{
		}

		/// <summary>
		/// Initializes a new instance of the ThrottledStream class and specifies these values:
		/// the Socket to be throttled, and the FileAccess to be used by the throttled Socket.
		/// It also specifies that the underlying Socket doesn’t own its Socket.  The default
		/// is to allow for full bandwithdh.  To change this use the SetPercentage() method.
		/// </summary>
		/// <param name="Socket"> </param>
		/// <param name="access"> </param>
		public ThrottledStream(System.Net.Sockets.Socket Socket, System.IO.FileAccess access):
			this(Socket,access,false,100)
		{
		}

		private Objects.Threading.WaitObject _updateEvent = new Objects.Threading.WaitObject(false, true);
		/// <summary>
		/// Initializes a new instance of the ThrottledStream class and specifies these values:
		/// the Socket to be throttled, the FileAccess to be used by the throttled Socket, 
		/// whether or not the underlying Socket owns the Socket, and the percentage
		/// of the measured bandwidth that may be used.
		/// </summary>
		/// <param name="Socket"> </param>
		/// <param name="access"> </param>
		/// <param name="OwnsSocket"> </param>
		/// <param name="ThrottlePercent"> </param>
		public ThrottledStream(System.Net.Sockets.Socket Socket, System.IO.FileAccess access, bool OwnsSocket, int ThrottlePercent):
				base(Socket, access, OwnsSocket)
		{
			Percentage = (Double)ThrottlePercent / 100;
			LastCheck = CurrentMilliseconds;
			maxBytesPerSecond = -1;
		}

		/// <summary>
		/// DateTime(1,1,1) is used as the sentinel for a sample that has not started.
		/// </summary>
		protected DateTime StartTime = new DateTime(1,1,1);
		protected DateTime EndTime = new DateTime(1,1,1);
		protected long TotalTransfered = 0;
		protected long StartTransferTime = 0;
		/// <summary>
		/// A sample of this many bytes must pass before a speed measurement is taken.
		/// </summary>
		private long MAXBYTESTOTRANSFER = 1024000;
		private TimeSpan MAXTIMETOTRANSFER = new TimeSpan(0,0,2);
		
		object lockobj = new object();
		/// <summary>
		/// Initializes a new instance of the ThrottledStream class and specifies these values:
		/// the Socket to be throttled, the FileAccess to be used by the throttled Socket, 
		/// whether or not the underlying Socket owns the Socket, and the maximum
		/// number of bytes per second. A value of 0 or less allows full bandwidth.
		/// </summary>
		/// <param name="Socket"> </param>
		/// <param name="access"> </param>
		/// <param name="OwnsSocket"> </param>
		/// <param name="MaxBPS"> </param>
		public ThrottledStream(
			System.Net.Sockets.Socket socket, 
			System.IO.FileAccess access, 
			bool OwnsSocket,
			long MaxBPS):
			base(socket,access,OwnsSocket)
		{
			if(MaxBPS > 0)
			{
				maxBytesPerSecond = MaxBPS;
			
				LastCheck = CurrentMilliseconds;
				Percentage = .5;
				// This rate comes straight from MaxBPS and is not scaled by Percentage. The 0.5
				// only keeps Throttle active, since a share of 1 or more turns it off.
				RequiredBytesPerMilli = maxBytesPerSecond/1000;
				// A rate of at least 1 byte/ms keeps the division in Throttle(int) from being by
				// zero.
				if (RequiredBytesPerMilli<1)RequiredBytesPerMilli = 1;
				StartTransferTime = CurrentMilliseconds;
			}
			else
			{
				Percentage = 1;
			}
		}
		#endregion 


		#region Begin, End Read/Writes
		public override IAsyncResult BeginRead(byte[] buffer, int offset, 
			int count, AsyncCallback callback, object state)
		{
			int NewCount  = 0;
			lock(lockobj)
			{
				NewCount = Throttle(count);
			}
			// This takes the smaller of the requested count and the allowance, so the caller's
			// count is never exceeded.
			if(count < NewCount)
			{
				return base.BeginRead (buffer, offset, 
					count, callback, state);
			}
			return base.BeginRead (buffer, offset, 
				NewCount, callback, state);
		}

		public override int EndRead(IAsyncResult asyncResult)
		{
			return base.EndRead (asyncResult);
		}
		

		public override IAsyncResult BeginWrite(byte[] buffer, int offset, 
			int count, AsyncCallback callback, object state)
		{
			int NewCount = 0;
			lock(lockobj)
			{
				NewCount = Throttle(count);
			}
			if(count < NewCount)
			{
				return base.BeginWrite (buffer, offset, count, callback, state);
			}
			return base.BeginWrite (buffer, offset, NewCount, callback, state);
		}

		public override void EndWrite(IAsyncResult asyncResult)
		{
			base.EndWrite (asyncResult);
		}
		#endregion

		/// <summary>
		/// Reads data from a System.Net.Sockets.NetworkStream.
		/// </summary>
		/// <param name="buffer">An array of type System.Byte that is the location in memory to store data read from the System.Net.Sockets.NetworkStream.</param> 
		/// <param name="offset">The location in buffer to begin storing the data to.</param> 
		/// <param name="size">The number of bytes to read from the of type System.Net.Sockets.NetworkStream.</param>
		/// <returns>The number of bytes read from the System.Net.Sockets.NetworkStream.</returns>
		public override int Read(byte[] buffer, int offset, int size)
		{
			bool measure = false;
			lock(lockobj)
			{
				// A negative MaxBytesPerSecond means the speed is not known yet. Reads then go
				// unthrottled through the measuring method until it sets the rate. Zero, the field
				// default, does not count as unknown.
				if(MaxBytesPerSecond < 0)
				{
					StartTransferTime = CurrentMilliseconds;
					measure = true;
				}
			}
			if(measure)
				return CalculateMaxDownload(buffer,offset,size);
			int RThrottle = 0;
			lock(lockobj)
			{
				RThrottle = Throttle(size);
			}
			// As in BeginRead, the smaller of size and the allowance is read. The bytes actually
			// read are added to the total, not the number requested.
			if(size < RThrottle)
			{
				int RSize = base.Read(buffer,offset,size);
				lock(lockobj)
				{
					TotalTransfered += RSize;
				}
				return RSize;
			}
			int NewSize = base.Read(buffer,offset,RThrottle);
			lock(lockobj)
			{
				TotalTransfered += NewSize;
			}
			return NewSize;
		}

		/// <summary>
		/// Writes a specified number of bytes to the underlying Socket.
		/// </summary>
		/// <param name="buffer">An array of type System.Byte that contains the data to write to System.Net.Sockets.NetworkStream.</param>
		/// <param name="offset">The location in buffer to begin writing from.</param> 
		/// <param name="size">The number of bytes to write to the of type System.Net.Sockets.NetworkStream.</param> 
		public override void Write(byte[] buffer, int offset, int size)
		{
			lock(lockobj)
			{
				if(MaxBytesPerSecond < 0)
				{
					StartTransferTime = CurrentMilliseconds;
					
					CalculateMaxUpload(buffer, offset, size);	
					return;
				}
			}

			do
			{
				int ThrottleSize = 0;
				lock(lockobj)
				{
					ThrottleSize = Throttle(size);
				}
				// When the whole remainder fits within the allowance it is sent in one call and
				// the loop ends. Otherwise only the allowed slice is sent, and the offset and size
				// move past it.
				if(size <= ThrottleSize)
				{
					lock(lockobj)
					{
						// The count is raised before the write, so Throttle on other threads sees
						// these bytes as already sent.
						TotalTransfered += size;
					}
					base.Write(buffer,offset,size);
					size = 0;
					continue;
				}
				lock(lockobj)
				{
					TotalTransfered += ThrottleSize;
				}
				base.Write(buffer,offset,ThrottleSize);
				offset += ThrottleSize;
				size -= ThrottleSize;
			}while(size > 0);
		}


		/// <summary>
		/// Figures out how much time has gone by since the last check, and returns
		/// how much data is permitted to pass in that time.
		/// </summary>
		/// <returns> Number of bytes permitted since the last check. </returns>
		protected int Throttle(){
			long CheckTime = CurrentMilliseconds - LastCheck;
			// When no tick has passed, sleep briefly so the interval and so the allowance are not
			// zero.
			if(CheckTime <= 0)
			{
				Thread.Sleep(1);
				CheckTime = CurrentMilliseconds - LastCheck;
			}
			LastCheck = CurrentMilliseconds;
			// Convert.ToInt32 throws OverflowException if the product is outside the int range.
			return Convert.ToInt32(RequiredBytesPerMilli*CheckTime);
		}

		/// <summary>
		/// This is the central throttling method.  It compares the bytes transferred with
		/// the bytes expected since the transfer started, and returns how many bytes may
		/// pass now, waiting first when the allowance is used up.
		/// </summary>
		/// <param name="CurrentSize"> The number of bytes that should be transferred. </param>
		/// <returns> The number of bytes that may be transferred. </returns>
		protected int Throttle(int CurrentSize)
		{
			// A share of 100% or more turns throttling off and the full size passes. This covers
			// the MaxBPS constructor with 0 or less and SetMaxBPS with 0 or less.
			if(Percentage >= 1d)
				return CurrentSize;

			long CurrentTime = CurrentMilliseconds - StartTransferTime;
			// Bytes that should have passed by now at the set rate since StartTransferTime. For
			// example, 2000 ms at 100 bytes/ms gives 200000.
			long Expected = CurrentTime*RequiredBytesPerMilli;
			if(TotalTransfered > Expected)
			{

				
				long over = TotalTransfered - Expected;

				// If the surplus is less than one millisecond's allowance, the rest of that
				// allowance may pass. For example, at 100 bytes/ms with 50 bytes over, 50 bytes
				// may pass.
				if(RequiredBytesPerMilli-over > 0)
				{
					return (int)(RequiredBytesPerMilli-over);
				}
				// When the surplus is exactly one millisecond's allowance, one byte is still
				// allowed so the caller keeps going.
				if(RequiredBytesPerMilli-over == 0)
				{
					return 1;
				}

				// Wait about as long as the surplus takes to drain at the set rate, plus one
				// millisecond so the wait is never zero. For example, with 250 bytes over at 100
				// bytes/ms this waits 2+1 = 3 ms. When WaitOne reports true, as after
				// SetPercentage or SetMaxBPS calls Set, one byte is allowed; otherwise the check
				// runs again.
				int Sleep = (int)(over/RequiredBytesPerMilli);
				if (_updateEvent.WaitOne(Sleep+1))
					return 1;
				else
					return Throttle(CurrentSize);
			}
			return CurrentSize;
		}

		/// <summary>
		///  This method uses the specified bytes/second and percentage to calculate the required
		///  bytes/millisecond
		/// </summary>
		protected virtual void CalculateRequiredSpeed()
		{	
			// Scales the measured maximum by the share. For example, 200000 bytes/s at 50% gives
			// 100000, which is 100 bytes/ms. Any rate below 1000 bytes/s still gets 1 byte/ms, so
			// Throttle never divides by zero.
			long TempMaxBPS = Convert.ToInt64(maxBytesPerSecond*Percentage);
			RequiredBytesPerMilli = TempMaxBPS/1000;
			if (RequiredBytesPerMilli<1)RequiredBytesPerMilli = 1;
		}

		/// <summary>
		/// Reads without throttling and measures the download speed. Once enough
		/// bytes have been read, the maximum bytes per second are set from the measurement.
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="size"></param>
		/// <returns>The number of bytes read.</returns>
		protected virtual int CalculateMaxDownload(byte[] buffer, int offset, int size)
		{	
			lock(lockobj)
			{
			if(StartTime == new DateTime(1,1,1))
				StartTime = DateTime.Now;
			}
			int ReadSize = base.Read(buffer,offset,size);
			if(ReadSize<=0)return 0;
			lock(lockobj)
			{
			_byteCount += ReadSize;
			TimeSpan ChangeTime = DateTime.Now - StartTime;
			if(_byteCount >= MAXBYTESTOTRANSFER)
			{
				// Bytes per millisecond over the whole sample. For example, 1024000 bytes in 2048
				// ms gives 500, so the maximum becomes 500000 bytes per second.
				double sec = _byteCount/ChangeTime.TotalMilliseconds;
				// This goes through the property so RequiredBytesPerMilli is worked out again with
				// the current percentage.
				MaxBytesPerSecond = (long)(sec*1000);
				
				// Resetting StartTime to the sentinel and the count to zero makes the next sample
				// start fresh.
				StartTime = new DateTime(1,1,1);
				_byteCount = 0;
			}
			}
			return ReadSize;
		}

		/// <summary>
		/// Writes without throttling and measures the upload speed. Once enough
		/// bytes have been written, the maximum bytes per second are set from the measurement.
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="size"></param>
		protected virtual void CalculateMaxUpload(byte[] buffer, int offset, int size)
		{	
			if(StartTime == new DateTime(1,1,1))
				StartTime = DateTime.Now;
			// The count is raised before the write, so a failed write still counts toward the
			// sample.
			_byteCount += size;
			base.Write(buffer,offset,size);
			TimeSpan ChangeTime = DateTime.Now - StartTime;
			if(_byteCount >= MAXBYTESTOTRANSFER)
			{
				double sec = _byteCount/ChangeTime.TotalMilliseconds;
				MaxBytesPerSecond = (long)(sec*1000);
				
				StartTime = new DateTime(1,1,1);
				_byteCount = 0;
			}
		}

		/// <summary>
		/// Sets the percentage of the bandwidth that may be used, wakes any waiting
		/// transfer and resets the maximum bytes per second so that the speed is
		/// measured again.
		/// </summary>
		/// <param name="ThrottlePercent"> The percentage of the bandwidth to use (0-100). </param>
		public void SetPercentage(int ThrottlePercent)
		{
			// Set runs before the lock so a thread waiting in Throttle(int), which holds the lock,
			// can wake and let it go.
			_updateEvent.Set();
			lock(lockobj)
			{
				Percentage = (Double)ThrottlePercent / 100;
				TotalTransfered = 0;
				LastCheck = CurrentMilliseconds;
				// Going back to -1 makes the next Read or Write measure the speed again.
				maxBytesPerSecond = -1;
			}
		}

		public void SetMaxBPS(long MaxBPS)
		{
			// After Dispose the event is null, so the call does nothing.
			if(_updateEvent == null)return;
			_updateEvent.Set();
				Thread.Sleep(0);
			lock(lockobj)
			{
				if(MaxBPS > 0)
				{
					maxBytesPerSecond = MaxBPS;
					// Clearing the total and restarting the clock makes Expected count from now at
					// the new rate.
					TotalTransfered = 0;
					Percentage = .5;

					RequiredBytesPerMilli = maxBytesPerSecond/1000;
					if (RequiredBytesPerMilli<1)RequiredBytesPerMilli = 1;
					StartTransferTime = CurrentMilliseconds;
					LastCheck = CurrentMilliseconds;
				}
				else
				{
					Percentage = 1;
				}
			}
		}

		public void Dispose()
		{
			// The event is closed and set to null before the base Dispose. SetMaxBPS checks for
			// null so it does nothing afterwards.
			if(_updateEvent != null)
				_updateEvent.Close();
			_updateEvent = null;
			Dispose(true);
		}
	}
}
