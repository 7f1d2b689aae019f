/*
 * Stands in for the pre-sync progress panel without showing anything: the total, per-item and
 * position updates and the finish signal are all ignored.
 */
namespace LanveVan
{
    using Gardalia.Interfaces;

    public class MacPreSyncPanel : IPreSyncPanel
    {
        public MacPreSyncPanel()
        {
        }

        public void SetTotal(int total)
        {
        }

        public void CompleteItem(int remaining)
        {
        }

        public void UpdatePosition(int processed)
        {
        }

        public void Finished()
        {
        }

        /// <summary>
        /// Always declines, so a failure reported through this panel is never retried from here.
        /// </summary>
        public bool RetryFailure()
        {
            return false;
        }
    }
}
