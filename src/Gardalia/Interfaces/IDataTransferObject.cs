namespace Gardalia.Interfaces
{
    public delegate void ProgressChangedDelegate(IDataTransferObject sender);
    public delegate void TransferFinishedDelegate(IDataTransferObject sender, bool didComplete, TransferFailedReason reason);

    /// <summary>
    /// Why a transfer of file data ended without completing.
    /// </summary>
    public enum TransferFailedReason
    {
        Unknown,
        Connection
    }

    /// <summary>
    /// A transfer of file data that a transfer queue runs: its progress, its speed and the ways
    /// to stop it. A soft abort lets the queue take the item up again later; a hard abort drops it.
    /// </summary>
    public interface IDataTransferObject
    {
        string UniqueIdentifier { get; }
        string Path { get; }
        long Size { get; }
        long TotalSize { get; }
        long CurrentPosition { get; }
        double CurrentBps { get; }
        int PercentComplete { get; }
        bool IsPartialTransfer { get; }
        bool Aborted { get; }
        bool SoftAborted { get; }
        bool HardAborted { get; }

        event ProgressChangedDelegate ProgressChanged;
        event TransferFinishedDelegate TransferFinished;

        void SoftAbort(bool requeue);
        void HardAbort(bool fromFilesystem);
        void ResetAbortFlag();
        void Fail(TransferFailedReason reason);
        void UpdateStream(long throttleBytes);
    }
}
