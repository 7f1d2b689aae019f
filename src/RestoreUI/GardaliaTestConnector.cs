/*
 * Implements the connector interface against the local disk. BuildRestoreTree builds a tree of
 * File nodes from directory listings, either one level deep through Populate or as a full walk
 * through PopulateChildren, then sets Populated and raises OnScanComplete on the optional
 * callback. Both builders wait 30 seconds before listing anything. When Threaded is set they start
 * the Scanning thread and join it at once, so the caller is blocked in either mode. Any
 * credentials are accepted, GetUserList throws, and the download, version, ping and reset
 * operations do nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using static RestoreUI.Common;
using System.IO;
using RestoreUI.Interfaces;
using File = RestoreUI.Common.File;

namespace RestoreUI
{
    public class GardaliaTestConnector : IGardaliaConnector
    {
        public string ClientIdent { get; set; }

        public string ComputerName { get; set; }

        public string LiveServer { get; set; }

        public bool IsAuthenticated { get; set; }

        public bool ShowDeleted { get; set; }

        public bool ShowDeletedComputers { get; set; }

        public bool Populated { get; set; }

        /// <summary>
        /// Holds the thread started by the last threaded build; it is always joined before that
        /// build returns.
        /// </summary>
        Thread Scanning = null;
        Thread FileDownload = null;

        string Username = string.Empty;
        string Password = string.Empty;

        public GardaliaTestConnector()
        {
        }

        /// <summary>
        /// Always throws NotImplementedException, so callers cannot get a user list from this
        /// connector.
        /// </summary>
        public bool GetUserList(ref List<User> users, bool Threaded)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Does nothing, and in particular leaves IsAuthenticated unchanged.
        /// </summary>
        public void Authenticate(string username, string password)
        {
        }

        /// <summary>
        /// Returns true for any input, including null or empty strings.
        /// </summary>
        public bool CheckCredentials(string Username, string Password)
        {
            return true;
        }

        /// <summary>
        /// ParentID becomes the ID of the new root that replaces the caller's List. Recursive picks
        /// between a one-level listing and a full folder walk. The result is always true.
        /// </summary>
        public bool BuildRestoreTree(string ParentID, ref File List,
             ObjectType Type, bool Recursive, bool Threaded, Interfaces.IRestoreProgress Callback)
        {
            Ping();

            if (!Recursive)
                return BuildSimpleTree(ParentID, ref List, Type, Threaded, Callback);

            return BuildCompleteTree(ParentID, ref List, Type, Threaded, Callback);
        }


        /// <summary>
        /// Leaves File untouched, so a caller sees the same node and versions it passed in.
        /// </summary>
        public void GetAllVersions(string ID, ref File File, bool Threaded)
        {
        }

        public void GetFileDataByID(File File, bool Threaded, IRestoreProgress Callback)
        {

        }

        public void Ping()
        {
        }

        public void Reset()
        {
        }

        #region Tree Operations

        /// <summary>
        /// Replaces the caller's List with a fresh root that has no Path, because Populate lists by
        /// ID rather than Path. Only one level of children is added.
        /// </summary>
        bool BuildSimpleTree(string ClientID, ref File List,
            ObjectType Type, bool Threaded, IRestoreProgress Callback)
        {
            List = new File
                       {
                           ID = ClientID,
                           Name = "",
                           ParentID = "",
                           Type = (short)Type,
                           Uploaded = true,
                           ShowDeleted = ShowDeleted
                       };

            // Join blocks until Populate finishes, including its 30-second sleep, so the threaded
            // result is the same tree as the direct call.
            if (Threaded)
            {
                Scanning = new Thread(Populate);
                Scanning.Start(List);
                Scanning.Join();
            }
            else
            {
                Populate(List);
            }

            // Populated is set even when Populate swallowed a listing error and added no children.
            Populated = true;

            if (Callback != null)
                Callback.OnScanComplete(this, new ScanCompleteEventArgs());

            return true;
        }

        /// <summary>
        /// Populates the File List recursively
        /// </summary>
        bool BuildCompleteTree(string clientID, ref File List,
            ObjectType Type, bool Threaded, IRestoreProgress Callback)
        {

            // The root gets a Path, since PopulateChildren scans State.File.Path.
            List = new File
            {
                ID = clientID,
                Path = Directory.Exists(clientID) ? clientID : @"c:\",
                Name = "",
                ParentID = "",
                Type = (short)Type,
                Uploaded = true,
                ShowDeleted = ShowDeleted
            };   

            // PopulateChildren catches no exceptions, so an unreadable folder ends the walk. In
            // the non-threaded branch the exception reaches the caller of BuildRestoreTree.
            if (Threaded)
            {
                Scanning = new Thread(PopulateChildren);
                Scanning.Start(new RestoreState(List, Callback));
                Scanning.Join();
            }
            else
            {
                PopulateChildren(new RestoreState(List, Callback));
            }

            Populated = true;

            if (Callback != null)
                Callback.OnScanComplete(this, new ScanCompleteEventArgs());

            return true;
        }

        /// <summary>
        /// Parameter must be a File, because it arrives through Thread.Start's single object
        /// argument. The ID selects the case: one fixed ID gets three computer entries, and any
        /// other ID is treated as a folder path.
        /// </summary>
        void Populate(object Parameter)
        {
            File F = Parameter as File;

            // Sleeps 30,000 ms (30 s) before adding anything; without Threaded this blocks the
            // calling thread.
            Thread.Sleep(30000);

            // Add some fictitious computers
            if (F.ID == "11111111111111111111111111111111")
            {
                // The three computer entries have empty ID and Path. Building from one of them
                // therefore reaches the else branch, where the empty ID is mapped to c:\.
                F.Children.Add(new File
                    {
                        Path = string.Empty,
                        ParentID = F.ID,
                        ID = string.Empty,
                        Name = "Demo-LAPTOP",
                        Type = 1,
                        Uploaded = true
                    });
                F.Children.Add(new File
                    {
                        Path = string.Empty,
                        ParentID = F.ID,
                        ID = string.Empty,
                        Name = "Demo-LAPTOP2",
                        Type = 1,
                        Uploaded = true
                    });
                F.Children.Add(new File
                    {
                        Path = string.Empty,
                        ParentID = F.ID,
                        ID = string.Empty,
                        Name = "Demo-LAPTOP3",
                        Type = 1,
                        Uploaded = true
                    });
            }
            else
            {
                // An empty ID stands for the disk root, so it is rewritten before listing.
                if (F.ID == string.Empty)
                {
                    F.ID = @"c:\";
                }

                // Setup some folders
                if (F.Type == 2)
                {
                    // For folder nodes (Type 2) the Name is the path with the parent prefix and
                    // slashes removed. For example, F.ID c:\data with D c:\data\logs gives
                    // Substring(7, 5) = \logs, which trims to logs. A listing exception is
                    // swallowed, leaving the node without these children.
                    try
                    {
                        foreach (string D in Directory.GetDirectories(F.ID))
                        {
                            F.Children.Add(new File
                            {
                                Path = D,
                                ParentID = F.ID,
                                ID = D,
                                Name = D.Substring(F.ID.Length, D.Length - F.ID.Length).Trim('\\'),
                                Type = 2,
                                Uploaded = true
                            });
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Any other type lists files. Each child's Path, ParentID and ID are all the
                    // folder path F.ID, so only Name (for example a.txt from c:\data\a.txt) tells
                    // the files apart.
                    try
                    {
                        foreach (string f in Directory.GetFiles(F.ID))
                        {
                            F.Children.Add(new File
                            {
                                Path = F.ID,
                                ParentID = F.ID,
                                ID = F.ID,
                                Name = Path.GetFileName(f),
                                Type = 1,
                                Uploaded = true
                            });
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Recursive walk: for each subfolder, add it, add its files to it, then recurse into it.
        /// </summary>
        void PopulateChildren(object Parameter)
        {
            // Parameter must be a RestoreState, which carries the node and callback through
            // Thread.Start and through the recursion.
            RestoreState State = Parameter as RestoreState;

            // The sleep runs on every recursive call. A root with two leaf subfolders makes three
            // calls and waits 3 × 30 = 90 seconds.
            Thread.Sleep(30000);

            // Files are listed only inside each subfolder, so the starting folder's own files
            // never appear in the tree.
            foreach (string f in Directory.GetDirectories(State.File.Path))
            {
                // Folder nodes keep the full path as both ID and Path, with an empty Name.
                File Child = new File
                {
                    Path = f,
                    ParentID = State.File.ID,
                    ID = f,
                    Name = string.Empty,
                    Type = 2,
                    Uploaded = true
                };

                // These two lines repeat the ParentID and Path set in the initialiser just above.
                Child.ParentID = State.File.ID;
                Child.Path = f;

                State.File.Children.Add(Child);
                // Entries are reported in walk order: a folder, then its files, then its
                // subfolders.
                State.OnRestoreEntryRead(this, new RestoreEntryReadEventArgs
                                                   {
                                                       Path = f,
                                                       ID = f,
                                                       ParentID = State.File.ID
,
                                                       Name = string.Empty,
                                                       Type = 2,
                                                       Uploaded = true
                                                   });

                // Each file child's ID is the folder path f, not the file path. For c:\data\a.txt
                // this gives Path c:\data, ID c:\data and Name a.txt.
                foreach (string f2 in Directory.GetFiles(f))
                {
                    Child.Children.Add(new File
                                                {
                                                    Path = Path.GetDirectoryName(f2),
                                                    ParentID = Child.ID,
                                                    ID = f,
                                                    Name = Path.GetFileName(f2),
                                                    Type = 1,
                                                    Uploaded = true
                                                });

                    State.OnRestoreEntryRead(this, new RestoreEntryReadEventArgs
                                                        {
                                                            Path = Path.GetDirectoryName(f2),
                                                            ID = f,
                                                            ParentID = Child.ID
,
                                                            Name = Path.GetFileName(f2),
                                                            Type = 1,
                                                            Uploaded = true
                                                        });
                }

                // Child.Path is the subfolder's path, so this recursion scans the subfolder.
                PopulateChildren(new RestoreState(Child, State.Callback));
            }
        }

        /// <summary>
        /// Pairs a node with the progress callback so both fit through one object parameter.
        /// </summary>
        class RestoreState
        {
            public IRestoreProgress Callback;
            public File File;

            public RestoreState(File file, IRestoreProgress callback)
            {
                this.File = file;
                this.Callback = callback;
            }

            /// <summary>
            /// Forwards only when a callback was supplied, so a null callback silently skips
            /// progress reports.
            /// </summary>
            public void OnRestoreEntryRead(object sender, RestoreEntryReadEventArgs e)
            {
                if (Callback != null)
                    Callback.OnRestoreEntryRead(sender, e);
            }
        }
        #endregion
    }
}
