/*
 * Passed to ISynchronisationHandler.StartPreSync; receives the total, progress and completion, and
 * answers RetryFailure with a bool.
 */
namespace Gardalia.Interfaces
{
    public interface IPreSyncPanel
    {
        void SetTotal(int total);
        void CompleteItem(int remaining);
        void UpdatePosition(int processed);
        void Finished();

        bool RetryFailure();
    }
}
