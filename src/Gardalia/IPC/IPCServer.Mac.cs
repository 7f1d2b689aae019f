/*
 * Provides a Mac build of the IPC server that meets IRunnable with no behaviour. The constructors
 * keep no state, while handler registration, Start and Stop do nothing.
 */
using System;
using System.Security.Principal;
using Gardalia.Communications;
using Gardalia.Common;
using Gardalia.Exceptions;
using Gardalia.Interfaces;

namespace Gardalia.IPC
{
	public class IPCServer : IRunnable
	{
        public IPCServer(string username)
        {
        }

        public IPCServer(string pipename, bool remote)
        {
        }

        // Implements IRunnable.Running

        public bool Running
        {
            // Constant value, so any caller polling Running sees the server as active at all
            // times, even before Start or after Stop.
            get { return true; }
        }

        /// <summary>
        /// The event that is raised when the thread completes.
        /// </summary>
        /// <value></value>
        public event Action<bool> OnComplete;

		public void AddMessageHandler(MessageCode code, IPCMessageEvent evt)
		{
		}

        public void Start()
        {
        }

		public void Stop()
		{}
	}
}
