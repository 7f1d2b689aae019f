/*
 * Declares the delegate types for IRestoreSet's leaf events, each passing one IRestoreObject, and
 * for the commit callback taking a RestoreResult.
 */
using static RestoreUI.Common;

namespace RestoreUI.Interfaces
{
    public delegate void RestoreLeafAddedDelegate(IRestoreObject NewRestoreObject);
    public delegate void RestoreLeafRemovedDelegate(IRestoreObject RemovedRestoreObject);
    public delegate void RestoreLeafAddExclusiveDelegate(IRestoreObject NewRestoreExcludedObject);
    public delegate void RestoreSetCommitCallback(RestoreResult RestoreResult);
}
