/*
 * Declares the connector interface's properties as plain auto-properties. Every method except the
 * constructor throws NotImplementedException, so only the property values can be used; any tree,
 * authentication, download or ping call fails at once.
 */
using System;
using System.Collections.Generic;
using static RestoreUI.Common;
using RestoreUI.Interfaces;

namespace RestoreUI
{
    public class GardaliaWebConnector : IGardaliaConnector
    {
        public string ClientIdent { get; set; }
        public string ComputerName { get; set; }
        public string LiveServer { get; set; }
        public bool IsAuthenticated { get; set; }
        public bool ShowDeleted { get; set; }
        public bool ShowDeletedComputers { get; set; }

        public GardaliaWebConnector()
        {
        }

        public bool GetUserList(ref List<User> users, bool Threaded)
        {
            throw new NotImplementedException();
        }

        public void Authenticate(string username, string password)
        {
            throw new NotImplementedException();
        }

        public bool CheckCredentials(string Username, string Password)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws before assigning List, so the caller's reference stays exactly as it was passed.
        /// </summary>
        public bool BuildRestoreTree(string ID, ref File List, ObjectType Type, bool recursive, bool Threaded,
                                     IRestoreProgress Callback)
        {
            throw new NotImplementedException();
        }


        public void GetAllVersions(string ID, ref File File, bool Threaded)
        {
            throw new NotImplementedException();
        }

        public void GetFileDataByID(File File, bool Threaded, IRestoreProgress Callback)
        {
            throw new NotImplementedException();
        }

        public void Ping()
        {
            throw new NotImplementedException();
        }

        public void Reset()
        {
            throw new NotImplementedException();
        }
    }
}
