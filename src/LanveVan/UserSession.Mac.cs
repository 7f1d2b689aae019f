/*
 * Extends the shared user session with Mac-specific operations, most of which forward straight to
 * the inherited _ipc object without changing their arguments. A few do local work first. Opening
 * an online file looks up its metadata by path before handing it to _ipc. The share URL format is
 * built from the current account and config. Directory enumeration is created from the Mac
 * filesystem type.
 */
namespace LanveVan
{
    using LanveVan;
    using Gardalia.Interfaces;
    using Gardalia.Mac;
    using Gardalia.Objects;

    public class UserSession : LanveVan.Shared.UserSession {

        public UserSession(IFactory factory) : base(factory)
        {            
        }

        public UserSession(string username, IFactory factory) : base(username, factory)
        {
        }

        public UserSession(string username, IFactory factory, long version)
            : base(username, factory, version)
        {
        }

        public void ShowPathTooLong(string relativepath)
        {
            // Only a LanveVan.UIHandler can show this warning; with any other handler type, or
            // none, nothing is shown and no error is raised.
            var ui = this.UIHandler as LanveVan.UIHandler;
            if (ui != null) ui.ShowPathTooLong(relativepath);
        }

        public string GetOpenWebPortalURL()
        {
            return _ipc.GetWebPortalUrl();
        }

        public string GetBackupExclusionsPageURL()
        {
            return _ipc.GetBackupExclusionsPageURL();
        }

        public string GetUpdateAccountURL()
        {
            return _ipc.GetUpdateAccountUrl();
        }

        public string GetOptionsHelpURL(string helpTabID)
        {
            return _ipc.GetOptionsHelpURL(helpTabID);
        }

        public string GetSecurityExplanationURL()
        {
            return _ipc.GetSecurityExplanationURL();
        }

        public string GetShareURLFormat()
        {
            return Account != null ? string.Format("https://{0}.{1}/", Account.SubDomain, Config.BaseDomain) : string.Empty;
        }

        public void QueueFilesForUpload(string[] paths, string location, IFileProgress sender)
        {
            // Uploads started here always pass an empty string as the third argument and false for
            // both flags.
            _ipc.QueueFilesForUpload(paths, location, string.Empty, false, false, sender);
        }

        public Gardalia.Interfaces.IDataTransferObject OnOpenOnlineFile(string filepath, FileOpenOptions options, bool alwaysuseselection, out bool IsOffline)
        {
            // IsOffline is set to true first so the out parameter is assigned even on the early
            // null return. On success, _ipc overwrites it.
            IsOffline = true;

            var dat = MetadataHandler.GetFileDataByPath(filepath);
            // An unknown path is logged and yields null rather than an exception, so callers must
            // handle a null result.
            if (dat == null)
            {
                Logging.LogNormal("OnOpenOnlineFile Unable to find filedata for path " + filepath);
                return null;
            }

            return _ipc.OnOpenOnlineFile(dat, options, alwaysuseselection, out IsOffline);
        }

        public void OnKeepFileOnline(IFileProgress dlg, string[] fileList)
        {
            _ipc.OnKeepFileOnline(dlg, fileList);
        }

        public void OnStoreFileLocally(IFileProgress dlg, string[] fileList)
        {
            _ipc.OnStoreFileLocally(dlg, fileList);
        }

        public void OpenFile(GardaliaFileData filedata)
        {
            _ipc.OpenFile(filedata);
        }

        public void ReloadPriority()
        {
            _ipc.OnReloadPriority(null);
        }

        public override Gardalia.Interfaces.IEnumerationContext CreateEnumerationContext(string path, string mask)
        {
            // Overrides the base factory so enumeration of the given path and mask uses the Mac
            // filesystem context.
            return new Filesystem.EnumerationContext(path, mask);
        }

        public void EncryptionChanged()
        {
            _ipc.OnEncryptionChanged();
        }
    }
}
