using System;
using System.Collections.Generic;

namespace Gardalia.Interfaces
{
    // The status display pulls its data through these (IStatusMonitor).
    public delegate string[] GetLastOperationsDelegate(out SyncState state, out int count);
    public delegate List<IDataTransferObject> GetTopTransferObjectsDelegate(int count, out int total);
    public delegate bool GetScanDetailsDelegate(out string rootpath, out DateTime? lastscan, out DateTime? nextscan, out string currentfolder);
    public delegate int GetQueueSizeDelegate();
    public delegate void GetTransferQueuePosition(out long position, out long size);
}
