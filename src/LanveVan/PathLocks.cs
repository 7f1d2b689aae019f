/*
 * Per-path lock objects that count how many holders are active and unregister from their
 * Coordinator when that count drops to zero. Each holder calls Begin, then calls End or Dispose,
 * so a using block pairs the two calls. The reader lock guards its count with _lockObj and wakes a
 * waiter in WaitUntilInactive when the count reaches zero. It also keeps a separate interruption
 * flag with its own lock object, which Interrupt sets and signals. The writer lock keeps the same
 * count without a lock object and never reports an interruption.
 */
using System;
using System.Threading;
using LanveVan.Tools;
using Gardalia.Interfaces;

namespace LanveVan
{
	public class ReaderPathLock : IPathLock, IDisposable
	{
		#region Members

		Coordinator _coordinator;
		String _path;

		bool _isInterrupted = false;
		int _activeCount = 0;
		object _lockObj = new Object();
		object _interruptionLockObj = new Object();

		/// <summary>
		/// Milliseconds that WaitUntilInactive waits; the default of 60000 is one minute.
		/// </summary>
		int _activityTimeout = 60000;

		#endregion

		#region Constructor

		internal ReaderPathLock(Coordinator coordinator, String path)
		{
			_coordinator = coordinator;
			_path = path;
		}

		#endregion

		#region IPathLock Members

		public bool IsInterrupted
		{
			get { return _isInterrupted; }
		}

		public bool IsActive
		{
			get { return _activeCount > 0; }
		}

		public string Path
		{
			get { return _path; }
		}

		public int ActivityTimeout
		{
			get { return _activityTimeout; }
			set { _activityTimeout = value; }
		}

		/// <summary>
		/// Returns false if the holders have not all called End within ActivityTimeout.
		/// </summary>
		public bool InterruptBlocking()
		{
			Interrupt();
			return WaitUntilInactive();
		}

		public void Interrupt()
		{
			using (new Locker(_interruptionLockObj, 100))
			{
				_isInterrupted = true;
				Monitor.Pulse(_interruptionLockObj);
			}
		}

		public bool WaitUntilInterrupted(int millisecondTimeout)
		{
			using (new Locker(_interruptionLockObj, 100))
			{
				// Checking the flag first makes an earlier Interrupt return true at once, because
				// a Pulse sent while no one is waiting is lost.
				if (!_isInterrupted)
					Monitor.Wait(_interruptionLockObj, millisecondTimeout);
				return _isInterrupted;
			}
		}

		public bool WaitUntilInactive()
		{
			using (new Locker(_lockObj, 100))
			{
				// Monitor.Wait returns false if the timeout passes without the Pulse that End
				// sends when the count reaches zero.
				if (IsActive)
					return Monitor.Wait(_lockObj, _activityTimeout);
				return true;
			}
		}

		public void Begin()
		{
			// Incremented under _lockObj, like the decrement in End.
			using (new Locker(_lockObj, 60000))
			{
				_activeCount++;
			}
		}

		public bool End()
		{
			using (new Locker(_lockObj, 60000))
			{
				_activeCount--;
				// Example: after two Begin calls, the first End returns true and the second
				// unregisters the lock, wakes one waiter and returns false.
				if (_activeCount == 0)
				{
					_coordinator.RemovePathLock(this);
					Monitor.Pulse(_lockObj);
				}
				return IsActive;
			}
		}

		public void Dispose()
		{
			End();
		}
		#endregion
	}

	public class WriterPathLock : IPathLock, IDisposable
	{
		#region Members

		Coordinator _coordinator;
		String _path;
		String _stack;

		int _activeCount = 0;

		#endregion

		#region Constructor

		internal WriterPathLock(Coordinator coordinator, String path)
		{
			_path = path;
			_coordinator = coordinator;
		}

		#endregion

		#region IPathLock Members

		public string Path
		{
			get { return _path; }
		}

		public bool IsActive
		{
			get { return _activeCount > 0; }
		}

		public bool IsInterrupted
		{
			get { return false; }
		}

		public string Stack
		{
			get { return _stack; }
			set { _stack = value; }
		}

		public void Begin()
		{
			_activeCount++;
		}

		/// <summary>
		/// Returns whether holders remain, removing the lock from the coordinator when none do.
		/// </summary>
		public bool End()
		{
			_activeCount--;
			if (_activeCount == 0)
			{
				_coordinator.RemovePathLock(this);
			}
			return IsActive;
		}

		/// <summary>
		/// Returns at once without waiting, since a writer is never interrupted.
		/// </summary>
		public bool WaitUntilInterrupted(int millisecondTimeout)
		{
			return false;
		}

		public void Interrupt()
		{
		}

		public void Dispose()
		{
			End();
		}
		#endregion
	}
}
