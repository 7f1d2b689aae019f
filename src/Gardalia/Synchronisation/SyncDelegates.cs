using Gardalia.Communications;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// A sync object turns into another one, which carries the conversation on from the message.
    /// </summary>
    public delegate void MorphItemDelegate(SyncObject newitem, Message initialmsg);

    public delegate void TransmissionFailedDelegate();
}
