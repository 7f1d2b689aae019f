namespace Gardalia.Synchronisation.DownSync
{
    /// <summary>
    /// Which request a down-sync object is waiting on the reply of.
    /// </summary>
    public enum RequestState
    {
        Normal,
        GetExistingDetails,
        UpdateParent
    }
}
