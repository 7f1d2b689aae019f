/*
 * Answers file queries for a command dispatcher. Execute sends eIsFileUploadable to a metadata
 * lookup and returns 0 for every other command type, while the string variant always returns a
 * fixed placeholder.
 */
using System;

namespace Gardalia.Mac
{
    public class FileCommands : Command
    {
        private CommandType commandType;

        public FileCommands(CommandType type) => commandType = type;

        public override int Execute()
        {
            switch (commandType)
            {
                case CommandType.eIsFileUploadable:
                    return IsFileUploadable();
            }
            return 0;
        }

        public override string ExecuteStringResponse()
        {
            return "Unimplemented";
        }

        /// <summary>
        /// Returns 1 only when the session metadata knows the path, its change log holds a contents
        /// change and its hash is non-empty; otherwise it returns 0.
        /// </summary>
        public int IsFileUploadable()
        {
            string filename = (String)parameters["filename"];
            Gardalia.Objects.GardaliaFileData fileData = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(filename);

            if (fileData != null)
            {
                if (fileData.ChangeLogContains(ChangeType.Contents) && !String.IsNullOrEmpty(fileData.Hash))
                    return 1;
            }

            return 0;
        }
    }
}
