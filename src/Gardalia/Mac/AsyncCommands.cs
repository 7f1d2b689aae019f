/*
 * Handles commands whose answer arrives later: ExecuteArrayResponse queues the requested work on
 * the thread pool and returns null at once, and the worker sends its result through
 * ResponseHandler. Only the share address book request does any work.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using LanveVan;

using Gardalia.Objects;

namespace Gardalia.Mac
{
	public class AsyncCommands : Command
	{
		private CommandType _type;

		public AsyncCommands (CommandType type)
		{
			this._type = type;
		}

		public override int Execute ()
		{
			return 0;
		}

		public override String ExecuteStringResponse ()
		{
			return ("Unimplemented");
		}

		public override String [] ExecuteArrayResponse ()
		{
			switch (_type) {
				case CommandType.eBeginGetShareAddressBook:
					BeginGetShareAddressBook();
					break;
				default:
					break;
			}
			// The real result reaches the caller through ResponseHandler, not through this return
			// value.
			return (null);
		}

		private void BeginGetShareAddressBook ()
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(EndGetShareAddressBook));
		}

		private void EndGetShareAddressBook (Object state)
		{

			String [] shareAddress = null;

			// With no user session, the sharelist argument is sent as null.
			if (Startup.UserSession != null)
			{
				List<AddressBookEntry> list = Startup.UserSession.SynchronisationHandler.GetAddressBook ();
				List<String> address = new List<String>();
				foreach (AddressBookEntry entry in list)
				{
					// Each entry becomes one tab-separated string of first name, last name and
					// email address.
					address.Add (entry.FirstName + "\t" + entry.LastName + "\t" + entry.EmailAddress);
				}
				shareAddress = address.ToArray();
			}

			// The response is started, given its argument, executed and marked completed, in that
			// order.
			ResponseHandler.ResponseStart (ResponseType.eEndGetShareAddressBook, 0);
			ResponseHandler.ResponseSetStringArrayArgument("sharelist", shareAddress);
			ResponseHandler.ResponseExecute ();
			ResponseHandler.ResponseExecuteCompleted ();
		}
	}
}
