namespace Gardalia.UI
{
    /// <summary>
    /// Why the client could not start; picks the message of the startup error dialog.
    /// </summary>
    public enum ErrorSeverity
    {
        Retry,
        Restart,
        Reinstall,
        AlreadyRunning,
        ShuttingDown,
        CouldNotPresync,
        IntegrityCheckFailed
    }
}
