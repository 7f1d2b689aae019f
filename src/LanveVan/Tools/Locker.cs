using System;
using System.Threading;

namespace LanveVan.Tools
{
	/// <summary>
	/// littl class that locks on the scope of a using statement evaluating, releasing when it is to be disposed off.
	/// 
	/// e.g.
	/// 
	/// using(Locker l = new Locker(mylockedobject, millisecondsTimeout))
	/// {
	///		//Do stuff
	/// }
	/// 
	/// </summary>
	public struct Locker: IDisposable
	{
		private object _objectToLock;

		/// <summary>
		/// Throws if the lock is not taken within millisecondsTimeout, so Dispose runs only once
		/// the lock is held. Dispose must run on the same thread, because Monitor.Exit requires
		/// ownership.
		/// </summary>
		public Locker(object objectToLock, int millisecondsTimeout)
		{
			_objectToLock = objectToLock;
			if(!Monitor.TryEnter(_objectToLock, millisecondsTimeout))
				throw new Exception("Attempt to obtain lock timed out");
		}

		public void Dispose()
		{
			Monitor.Exit(_objectToLock);
		}
	}
}
