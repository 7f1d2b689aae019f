using System.Collections.Generic;

namespace RestoreUI.Localisation
{
    /// <summary>
    /// The texts of the restore library, by key: the outcome of each file in the restore report
    /// and the messages for failures. A key without a text is given back as it is.
    /// </summary>
    public static class LocalisationManager
    {
        static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
        {
            { "Common_FileRestored", "Restored" },
            { "Common_FileNotRestored", "Not restored" },
            { "Common_FileNotRestored_InvalidFileName", "The file name is not valid on this computer" },
            { "Common_FileNotRestored_PathTooLong", "The path is too long" },
            { "Common_RestoreCancelled", "Cancelled" },
            { "FolderProgress_CancelledByUser", "The restore was cancelled" },
            { "FolderProgress_FileNameNA", "N/A" },
            { "Common_Exception_NullReference", "An internal error occurred" },
            { "Common_Exception_Socket", "The connection to the server failed" },
            { "Common_Exception_Handshake", "A secure connection to the server could not be set up" },
            { "Common_Exception_TransmissionFailed", "The transfer from the server failed" },
            { "Common_Exception_Gardalia", "The server reported an error" },
            { "Common_Exception_Volume", "The disk could not be written" }
        };

        public static string GetString(string key)
        {
            string text;
            return Strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
