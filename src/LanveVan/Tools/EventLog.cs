/*
 * Writes messages to the application log and to the Windows event log under one configurable
 * source, and never lets a logging failure reach the caller.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace LanveVan.Tools
{
	/// <summary>
	/// Summary description for EventLog.
	/// </summary>
	public class EventLog
	{
		/// <summary>
		/// Static, so setSource changes the source for every caller in the process.
		/// </summary>
		private static string source = "Gardalia";
		public EventLog()
		{}

		public static void setSource(string val)
		{
			source = val;
		}

		public static void WriteEntry(string message, EventLogEntryType type)
		{
            try
            {
                //	Log all event log errors
                Gardalia.Mac.Logging.LogError("({0}) {1}",type,message);

                // Impersonating a zero token reverts the thread to the process identity for the
                // write; Undo in finally restores the previous identity.
                WindowsImpersonationContext oContext = WindowsIdentity.Impersonate(IntPtr.Zero);
                try
                {
                    System.Diagnostics.EventLog.WriteEntry(source, message, type);
                }
                finally
                {
                    oContext.Undo();
                }

            }
            catch
            { }
		}
	}
}
