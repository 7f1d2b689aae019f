/*
 * Start and Stop contract with a Running flag and a bool-carrying OnComplete event.
 */
using System;

namespace Gardalia.Interfaces
{
    public interface IRunnable
    {
        bool Running { get; }

        event Action<bool> OnComplete;

        void Start();
        void Stop();
    }
}
