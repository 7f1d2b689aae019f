using System;

namespace Gardalia.Interfaces
{
    /// <summary>
    /// The client's icon in the menu bar, which shows notifications.
    /// </summary>
    public interface ITaskTrayIcon
    {
        bool Running { get; }
        void Start();
        void Stop();
        void ShowNotification(string msg, ToolTipIcon tipIcon);
        void ShowNotification(string msg, ToolTipIcon tipIcon, Action<bool> onclick);
    }
}
