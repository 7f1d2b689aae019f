/*
 * Bridges a long-running migration to a native GUI by sending ResponseHandler messages, and blocks
 * the managed caller until that GUI reports that Finish was pressed. The constructor launches the
 * GUI and SetFilename streams status lines. Completion arrives either through the runner's
 * OnComplete (after SetRunner) or through SetComplete, and both paths call MoveToFinished to show
 * the Finish page. Native button presses come back through HandleEvent, which starts or stops the
 * runner or releases the event that ShowDialog waits on. _finished and _integrity are shared by
 * these paths and decide both the Finish-page text and ShowDialog's result.
 */
using System;
using Gardalia.Interfaces;
using Gardalia.Mac;

namespace Gardalia.Mac
{
	public class MacMigrator : IFileProgress
	{

        /// <summary>
        /// Each message is formatted once in the constructor with the localised product name, and
        /// MoveToFinished picks one of the three.
        /// </summary>
        private readonly string SUCCESS;
        private readonly string FAILED;
        private readonly string INTEGRITY;

		private IRunnable _runner;
		private bool _finished;
		private bool _integrity;
        private string _driveLetter;
		private bool _DialogResult;
        /// <summary>
        /// Starts unsignalled, and only btnClickFinished (HandleEvent code 0) sets it.
        /// </summary>
        private System.Threading.ManualResetEvent WaitEvent = new System.Threading.ManualResetEvent(false);
        private ILocalisationManager _resourceManager;
		
		public MacMigrator(string DriveLetter)
		{
			LanveVan.MacFactory factory = new LanveVan.MacFactory();
			_resourceManager = factory.GetLocalisationManager();

			SUCCESS = string.Format(_resourceManager.GetString("Gardalia.UI","Migrator_Success","SUCCESS"), _resourceManager.GetString("Gardalia.UI","ProductName","Gardalia"));
            FAILED = string.Format(_resourceManager.GetString("Gardalia.UI", "Migrator_Migrator_Failed", "FAILED"), _resourceManager.GetString("Gardalia.UI", "ProductName", "Gardalia"));
            INTEGRITY = string.Format(_resourceManager.GetString("Gardalia.UI", "Migrator_Integrity", "INTEGRITY"), _resourceManager.GetString("Gardalia.UI", "ProductName", "Gardalia"));
            
            _driveLetter = DriveLetter;
			
			// send an event to C++ to launch the GUI
			ResponseHandler.ResponseStart(ResponseType.eRunMigratorGUI, 0);
			// Each native message follows the same order: ResponseStart, any arguments,
			// ResponseExecute, then ResponseExecuteCompleted.
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();
		}
		
		//this is a way of sending feedback to the main body of downsync when the UI cant listen to its completion event
		public void SetComplete(bool DidComplete, bool IntegrityRequired)
		{
			_finished = DidComplete;
			_integrity = IntegrityRequired;
            MoveToFinished();//no runner since the main thread will be blocking from waitUntilDone() instead
		}
		
		public void SetRunner(IRunnable runner)
		{
			_runner = runner;
			
			// The handler only updates _finished, so _integrity keeps whatever SetComplete last
			// set, which is false by default.
			_runner.OnComplete += delegate(bool b)
									{
										_finished = b;
                                        MoveToFinished();
									};
		}
		
		public void SetFilename(string name)
		{
			// name coming in will be of form 'M:\path\to\file.txt'
			// or an unstructured bit of text (perhaps a success/abort message)
			
			// determine if we are to handle file names or regular text
			if (name.StartsWith(_driveLetter))
			{
				// Type 0 marks a path on the migrated drive, e.g. 'M:\a.txt' when the drive letter
				// is 'M:'.
				ResponseHandler.ResponseStart(ResponseType.eUpdateMigratorGUI, 0);
				ResponseHandler.ResponseSetIntArgument("type", 0);
                ResponseHandler.ResponseSetArgument("statustext", name);
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
			}
			else
			{
				// Any other text, such as a success or abort message, is sent as type 3.
				ResponseHandler.ResponseStart(ResponseType.eUpdateMigratorGUI, 0);
				ResponseHandler.ResponseSetIntArgument("type", 3);
				ResponseHandler.ResponseSetArgument("statustext", name);
				ResponseHandler.ResponseExecute();
				ResponseHandler.ResponseExecuteCompleted();
			}
		}
		
		public void SetProgress(int current, int total)
		{
		}
		
		public void SetProgress(double percent)
		{
		}
		
		public void CloseForm()
        {
		}
		
		public bool ShowDialog()
        {
            // Reset before waiting discards any earlier Set, so a Finish press received before
            // this call does not release the wait.
            WaitEvent.Reset();
            WaitEvent.WaitOne();
            
			// True when the migration finished or an integrity check is required, and false after
			// a cancel with no integrity flag.
			return _finished || _integrity;
		}
		
		public void HandleEvent(int e)
		{
			// Codes come from the native GUI: 0 is Finish, 1 is Next (start the runner), 2 is
			// Cancel, and any other code is ignored.
			switch (e)
			{
				case 0:
					btnClickFinished();
					break;
				case 1:
					btnClickNext1();
					break;
				case 2:
					btnCancel_Click();
					break;
				default:
			        break;
			}
		}

        #region helpers
		private void MoveToFinished()
		{
			// send an event to C++ to move to the Finish page
			
			ResponseHandler.ResponseStart(ResponseType.eUpdateMigratorGUI, 0);
			// Type 1 moves the GUI to the Finish page, and both flags are sent as 0 or 1.
			ResponseHandler.ResponseSetIntArgument("type", 1);
			ResponseHandler.ResponseSetIntArgument("finished", (_finished) ? 1 : 0);
			ResponseHandler.ResponseSetIntArgument("integrity", (_integrity) ? 1 : 0);
			// Integrity takes priority, so with both flags true the INTEGRITY text is shown;
			// otherwise SUCCESS or FAILED follows _finished.
			ResponseHandler.ResponseSetArgument("statustext", (_integrity) ? INTEGRITY :
                                                               ((_finished) ? SUCCESS :
                                                                              FAILED));
			ResponseHandler.ResponseSetArgument("statustext2", string.Format(_resourceManager.GetString("Gardalia.UI", "Migrator_UpgradeFinished", "Finished"), _resourceManager.GetString("Gardalia.UI", "ProductName", "Gardalia")));
			ResponseHandler.ResponseExecute();
			ResponseHandler.ResponseExecuteCompleted();

			
			_DialogResult = _finished;
		}
		
		private void btnCancel_Click()
		{
			// The runner is stopped only when one was set and is running, but _finished is cleared
			// either way, so ShowDialog returns false unless _integrity is set.
			if (_runner != null && _runner.Running)
                _runner.Stop();
			
			_finished = false;
			
			_DialogResult = false;
		}
		
		private void btnClickNext1() {
            // SetRunner must have been called first, because with no runner this throws
            // NullReferenceException.
            _runner.Start();
        }
        
        private void btnClickFinished()
        {
        	WaitEvent.Set();
        }
        #endregion
	}
	
}
