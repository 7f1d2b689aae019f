using Gardalia.Interfaces;

namespace Gardalia.Synchronisation.Queues
{
    // Events the queues raise to the SynchronisationHandler.
    public delegate void SyncingItemEvent(CommunicationQueue sender, ICommunicationObject commobject);
    public delegate void SyncingTransferItemEvent(TransferQueue sender, ICommunicationObject commobject);
    public delegate void SyncingLanTransferItemEvent(P2PTransferQueue sender, ICommunicationObject commobject);
    public delegate void PreProcessReQueuedItemsEvent(int requeuedcount);
    public delegate void CommsQueueCountChangedEvent(CommunicationQueue sender);
    public delegate void TransferQueueCountChangedEvent(TransferQueue sender);
    public delegate void FinishedDownSyncEvent(bool witherrors, SyncObject lastSyncMsg);
    public delegate void FinishedTransfersEvent(bool haserrors, SyncObject lastSyncMsg);
    public delegate void DataTransferItemAddedToQueueEvent(IDataTransferObject transfer, int index);
    public delegate void DataTransferItemRemovedFromQueueEvent(IDataTransferObject transfer);
    public delegate void PrioritizeCompleteEvent();
    public delegate void BeginHashEvent(SizeHandler size, string path);
    public delegate void EndHashEvent(SizeHandler size, string path);
    public delegate void HashProgressChangedEvent(SizeHandler size, string path, int percent, long currentposition, long totalsize);
}
