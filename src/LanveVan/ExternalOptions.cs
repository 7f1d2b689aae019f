using System.Collections.Generic;
using Gardalia.Interfaces;

namespace LanveVan
{
    /// <summary>
    /// Queues outside files for upload into the drive at the location given.
    /// </summary>
    public delegate void QueueForUpload(IEnumerable<string> paths, string location, bool deleteOriginals, bool cacheLocally, IFileProgress sender);

    public delegate bool CheckPathIsValidDelegate(string path);

    public delegate void OpenFileDelegate(Gardalia.Objects.GardaliaFileData filedata);

    public delegate IDataTransferObject OpenOnlineFileDelegate(Gardalia.Objects.GardaliaFileData filedata, Gardalia.Objects.FileOpenOptions options, bool alwaysuseselection, out bool isOffline);

    /// <summary>
    /// What the options for outside files offer: upload into the drive, add to the live backup,
    /// or let the user choose.
    /// </summary>
    public enum OptionType
    {
        None,
        DirectUpload,
        LiveBackup
    }
}
