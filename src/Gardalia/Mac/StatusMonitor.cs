/*
 * Refreshes the status views on each timer tick by polling the current user session's
 * synchronisation handler and pushing the results into Facade. _timer_Tick reads backup
 * operations, backup scan details, communication operations and overall sync state in that order,
 * and turns each SyncState into fixed English text. Any exception in that sequence is logged and
 * the remaining steps are skipped, but TimerTickCompleted is still raised, so listeners always get
 * a refresh signal.
 */
using System;
using Gardalia.Interfaces;


using LanveVan;

namespace Gardalia.Mac
{
    #region TWIDDLEY
    /// <summary>
    /// The StatusMonitor will poll for status updates, regenerate the view, then call a delegate to update the UI
    /// The proper solution to this issue would be to move StatusMonitor to a framework, or to have 
    /// startup and statusmonitor interface with delegates held by the UI framework
    /// </summary>
    public class StatusMonitor
    {
        private string[] _format = new string[]{"{0:###,##0} bytes",
                                                "{0:###,##0} KB",
                                                "{0:###,###,##0.00} MB",
                                                "{0:###,###,##0.00} GB",
                                                "{0:###,###,##0.00} TB"};

        public StatusMonitor()
        {
        
        }

        /// <summary>
        /// Maps each SyncState to a fixed English sentence, and any value not listed gives an empty
        /// string.
        /// </summary>
        private string GetStatusDisplayString(SyncState state)
        {
            switch (state)
            {
                case SyncState.InSync:
                    return "Your Gardalia is up to date.";
                case SyncState.DownSync:
                    return "Your Gardalia is receiving updates from the server.";
                case SyncState.UpSync:
                    return "Your Gardalia is sending updates to the server.";
                case SyncState.Both:
                    return "Your Gardalia is synchronising with the server.";
                case SyncState.Offline:
                    return "Offline.";
                case SyncState.OfflinePending:
                    return "Offline. Your Gardalia needs to send updates to the server. Please connect to the Internet.";
                default:
                    return string.Empty;
            }
        }

        public void _timer_Tick()
        {
            try
            {
                // With no session yet, none of the Facade setters run and only TimerTickCompleted
                // fires.
                if (Startup.UserSession != null)
                {
                    SyncState state;
                    int queueLength;

                    // state and queueLength are out values that the later comm query reuses, so
                    // each Facade call must consume them before the next query overwrites them.
                    string[] backupops = Startup.UserSession.SynchronisationHandler.StatusGetLastBackupOperations(out state, out queueLength);

                    // The state is passed as its numeric value (cast to short) alongside the
                    // display text.
                    Facade.BackupSetStatusLabel(GetStatusDisplayString(state), (short)state, queueLength);
                    Facade.BackupSetLastOperations(backupops, queueLength);

                    UpdateBackupScanDetails();

                    string[] commops = Startup.UserSession.SynchronisationHandler.StatusGetLastCommOperations(out state, out queueLength);
                    Facade.BriefcaseSetStatusLabel(GetStatusDisplayString(state), (short)state, queueLength);
                    Facade.BriefcaseSetLastOperations(commops, queueLength);

                    // The overall status comes from the SyncStatus property rather than an out
                    // parameter, and it carries no queue length.
                    state = Startup.UserSession.SynchronisationHandler.SyncStatus;
                    Facade.GeneralSetStatusLabel(GetStatusDisplayString(state), (short)state);
                }
            }
            catch (Exception ex)
            {
                Gardalia.Mac.Logging.LogNormal("Status monitor _timer_Tick ex {0}", ex.ToString());
            }
            
            //finally when everything has been set up and ready to be displayed. invoke the delegate to notify any listeners
            //that its time to refresh the UI. this way we guarantee the listener will get all the most uptodate info
            Facade.TimerTickCompleted();
        }

        /// <summary>
        /// A null tree or text and a missing start or completion time all become empty strings, so
        /// Facade never receives nulls here.
        /// </summary>
        private void UpdateBackupScanDetails()
        {
            string tree = null;
            DateTime? started = null;
            DateTime? completed = null;
            string text = null;

            bool result = Startup.UserSession.StatusGetScanDetails(out tree, out started, out completed, out text);

            Facade.BackupSetScanDetails(tree ?? "",
                        (started == null) ? "" : StatusDateWithSuffix(started.Value),
                        (completed == null) ? "" : StatusDateWithSuffix(completed.Value),
                        text ?? "",
                        Startup.UserSession.SynchronisationHandler.BackupHashQueueSize);
        }

        private static string StatusDateWithSuffix(DateTime dt)
        {
            // Produces text such as '22nd <month name> <year> at 09:05'. Month names follow the
            // current culture, and hours use the 24-hour clock.
            return String.Format("{1} {0:MMMM} {0:yyyy} at {0:HH}:{0:mm}", dt, AppendDaySuffix(dt.Day));
        }

        private static string AppendDaySuffix(int day)
        {
            string suffix = "";
            // Only 1, 21 and 31 get 'st', 2 and 22 get 'nd', and 3 and 23 get 'rd'; every other
            // day, including 11, 12 and 13, gets 'th'. For example, 23 gives '23rd' and 12 gives
            // '12th'.
            switch (day)
            {
                case 1:
                case 21:
                case 31:
                    suffix = "st";
                    break;
                default:
                    if (day == 2 || day == 22) suffix = "nd";
                    else if (day == 3 || day == 23) suffix = "rd";
                    else suffix = "th" ;
                    break;
            }
            return day + suffix;
        }
        #endregion
    }
}
