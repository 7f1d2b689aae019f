using System.Collections.Generic;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    // The integrity check handlers ask their owner for the service's view of items through these,
    // and report through the progress and status delegates.
    public delegate File GetFileDetailsDelegate(string id);
    public delegate IEnumerable<FileId> GetChildItemsDelegate(string fileid);
    public delegate void TransmitUpdateDelegate(string fileid, string path, ChangeType updateType, FileType fileType, bool downSync, bool forceUpdate);
    public delegate void UpdateProgressDelegate(int percent);
    public delegate void UpdateStatusDelegate(string status);

    /// <summary>
    /// A change of an item's content has cooled off and should now be logged.
    /// </summary>
    public delegate void LogChangeDelegate(string id);
}
