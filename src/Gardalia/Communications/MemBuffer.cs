using System;
using System.Threading;


namespace Gardalia.Communications
{
    /// <summary>
    /// Hold a reference to memory in a thread safe way.
    /// </summary>
    public class MemBuffer
    {
        /// <summary>
        /// Volatile so a flag change on one thread is seen by readers on other threads without a
        /// lock.
        /// </summary>
        volatile bool _locked;
        byte[] _array;

        #region Constructor
        /// <summary>
        /// Hold a reference to memory in a thread safe way.  If size is not provided
        /// the client should call Lock to set the array to a pre-existing array.
        /// </summary>
        /// <param name="size">The size of the array.</param>
        public MemBuffer(int size)
        {
            _array = new byte[size];
            _locked = false;
        }
        #endregion
        #region Properties

        /// <summary>
        /// Whether or not this buffer is locked for access.
        /// </summary>
        internal bool Locked
        {
            get 
            {
                return _locked;
            }
        }

        /// <summary>
        /// The bytes array  - or null if this buffer is not locked 
        /// for access.
        /// </summary>
        public byte[] Buffer
        {
            get 
            {
                // Callers get null until Lock is called, which guards against use of the bytes
                // while the buffer is released.
                if (!_locked)
                    return null;
                return _array;
            }
        }

        internal string Stacktrace;
        #endregion
        #region internal Methods

        internal void Lock()
        {
            _locked = true;
            // The trace of the last Lock or Unlock is kept to show who holds or released the
            // buffer.
            Stacktrace = Environment.StackTrace;
        }

        internal void Unlock()
        {
            _locked = false;
            Stacktrace = Environment.StackTrace;
        }

        #endregion
    }
}
