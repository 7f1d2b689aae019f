using Gardalia.Objects;

namespace Gardalia.Communications
{
    /// <summary>
    /// What a queue shows of a conversation: its direction, its name and the request it sends next.
    /// </summary>
    public interface ICommunicationObjectInfo
    {
        SyncDirection Direction { get; }
        string DisplayName { get; }
        Message Message { get; }
    }
}
