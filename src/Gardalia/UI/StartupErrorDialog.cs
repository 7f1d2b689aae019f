/*
 * Turns a startup ErrorSeverity into a user-facing message by looking up a localised string and
 * formatting it with the localised product name. Only the static GetStartupErrorMsg does any work,
 * and the constructor is empty.
 */
using Gardalia.Mac;
using Gardalia.Interfaces;

namespace Gardalia.UI
{
	public class StartupErrorDialog
	{
		public StartupErrorDialog()
		{
		}
        
        public static string GetStartupErrorMsg(ErrorSeverity severity)
        {
            // A new factory and localisation manager are created on every call.
            LanveVan.MacFactory f = new LanveVan.MacFactory();
            ILocalisationManager locale = f.GetLocalisationManager();
        	
        	// Each listed severity reads the key 'StartupErrorDialog_' plus its name and passes
        	// that same key as the third argument. Severities not listed use the
        	// StartupErrorDialog_Default key.
        	switch (severity)
        	{
        		case ErrorSeverity.ShuttingDown:
			        return string.Format(locale.GetString("Gardalia.UI","StartupErrorDialog_ShuttingDown","StartupErrorDialog_ShuttingDown"), locale.GetString("Gardalia.UI","ProductName","Gardalia"));
				
				case ErrorSeverity.AlreadyRunning:
			        return string.Format(locale.GetString("Gardalia.UI","StartupErrorDialog_AlreadyRunning","StartupErrorDialog_AlreadyRunning"), locale.GetString("Gardalia.UI","ProductName","Gardalia"));
				
				case ErrorSeverity.CouldNotPresync:
			        return string.Format(locale.GetString("Gardalia.UI","StartupErrorDialog_CouldNotPresync","StartupErrorDialog_CouldNotPresync"), locale.GetString("Gardalia.UI","ProductName","Gardalia"));
				
				case ErrorSeverity.IntegrityCheckFailed:
			        return string.Format(locale.GetString("Gardalia.UI","StartupErrorDialog_IntegrityCheckFailed","StartupErrorDialog_IntegrityCheckFailed"), locale.GetString("Gardalia.UI","ProductName","Gardalia"));
				
				case ErrorSeverity.Reinstall:
			        return string.Format(locale.GetString("Gardalia.UI","StartupErrorDialog_Reinstall","StartupErrorDialog_Reinstall"), locale.GetString("Gardalia.UI","ProductName","Gardalia"));
				
				case ErrorSeverity.Restart:
			        return string.Format(locale.GetString("Gardalia.UI","StartupErrorDialog_Restart","StartupErrorDialog_Restart"), locale.GetString("Gardalia.UI","ProductName","Gardalia"));
				
				case ErrorSeverity.Retry:
			        return string.Format(locale.GetString("Gardalia.UI","StartupErrorDialog_Retry","StartupErrorDialog_Retry"), locale.GetString("Gardalia.UI","ProductName","Gardalia"));
				
				default:
			        return string.Format(locale.GetString("Gardalia.UI","StartupErrorDialog_Default","StartupErrorDialog_Default"), locale.GetString("Gardalia.UI","ProductName","Gardalia"));
			}
        }
	}
}
