using System;
using System.Threading;

namespace Gardalia.Crypto
{
    /// <summary>
    /// Holds a lock for the length of a using block; the owner is who asked, for the log of a
    /// lock that is held too long.
    /// </summary>
    public sealed class LockSection : IDisposable
    {
        private readonly object _lock;

        public LockSection(object lockObject, object owner)
        {
            _lock = lockObject;
            Owner = owner;
            Monitor.Enter(_lock);
        }

        public object Owner { get; private set; }

        public void Dispose()
        {
            Monitor.Exit(_lock);
        }
    }
}
