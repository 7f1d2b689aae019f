/*
 * Declares an integrity-check worker that raises events to its host for progress, status text, log
 * lines, resource strings and an unknown-progress switch. Its delegate-typed events request file
 * details, child items and update transmission from the host. Callers size and fill its input with
 * PrepareServerItems and AddFileId, read the results from Fixes and LostFiles, and can cancel it
 * with Abort and then check Aborted.
 */
using System;
using System.Collections.Generic;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    public interface IIntegrityCheckHandler
    {
        List<IntegrityFix> Fixes { get; }
        List<string> LostFiles { get; }
        bool Initialised { get; }
        bool Aborted { get; }

        event Action<int> OnUpdateProgress;
        event Action<string> OnUpdateStatus;
        event Action<string> OnLogEvent;
        event Action<bool> OnSetUnknownProgress;
        event GetFileDetailsDelegate OnGetFileDetails;
        event TransmitUpdateDelegate OnTransmitUpdate;
        event GetChildItemsDelegate OnGetChildItems;
        event GetString<string> OnGetResourceString;

        void StartIntegrityCheck();
        void PrepareServerItems(int filecount);
        void AddFileId(FileId file);
        void AddFileId(FileId file, bool uploaded, string rootid);
        void PerformIntegrityCheck();
        void SetTeamFolderPermissions(List<Objects.TeamFolderMapping> mappings);
        List<long> GetUploadedDataIds();
        List<KeyValuePair<GardaliaFileData, long>> SetInvalidDataIds(List<long> dataids);
        void Abort();
    }
}
