namespace Gardalia.Interfaces
{
    /// <summary>
    /// A queued item that someone waits on: the queue calls Complete when it is done with the
    /// item, sent or not, and Abort when the queue stops while the item is being sent.
    /// </summary>
    public interface ICompletable
    {
        void Complete();
        void Abort();
    }
}
