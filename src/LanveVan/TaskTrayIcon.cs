/*
 * Acts as a tray icon that only tracks whether it is running: Start and Stop flip one flag that
 * Running reports, while transfer updates and notifications are accepted and dropped.
 */
namespace LanveVan
{
    using Gardalia.Interfaces;
    using System;
    using System.Windows.Forms;

    public class TaskTrayIcon : ITaskTrayIcon, IRunnable
    {
        /// <summary>
        /// Holds the only state in this class; it starts false until Start is called.
        /// </summary>
        private bool _running;

        public bool Running { get => _running; }

        public event Action<bool> OnComplete;

        public TaskTrayIcon()
        {
        }

        public void Start()
        {
            _running = true;
        }

        public void Stop()
        {
            _running = false;
        }

        public void SetCurrentUpload(IDataTransferObject obj)
        {
        }

        public void SetCurrentDownload(IDataTransferObject obj)
        {
        }

        public void SetCurrentBackupUpload(IDataTransferObject obj)
        {
        }

        public void ShowNotification(string msg, ToolTipIcon tipIcon)
        {
        }

        /// <summary>
        /// The click callback is accepted but never stored or invoked.
        /// </summary>
        public void ShowNotification(string msg, ToolTipIcon tipIcon, Action<bool> onclick)
        {
        }
    }
}
