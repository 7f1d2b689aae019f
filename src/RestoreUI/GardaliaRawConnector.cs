/*
 * Connects a restore interface to a backup server through socket clients and fetches user lists,
 * folder trees, version lists and file contents from it. A control socket opened by Authenticate
 * carries the user-list, tree-listing, transfer and version requests. A separate data socket,
 * whose host and port the server returns in reply to a transfer request, carries the version
 * lookups and the resumable file downloads. Authenticate must run before the other calls, because
 * every request is sent on the control socket and IsConnected is only set there. Scans and
 * downloads can run on a worker thread, but that thread is joined at once, so callers still block
 * until it finishes, and Reset aborts those threads. Progress, entries read and completion are
 * reported through an IRestoreProgress callback held in RestoreState, which also copes with a null
 * callback.
 */
namespace RestoreUI
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Gardalia.Mac;
    using Gardalia.SocketClient;

    using static RestoreUI.Common;
    using RestoreUI.CommsObjects;
    using RestoreUI.Interfaces;
    using RestoreUI.Utilities.Diagnostics;

    public class GardaliaRawConnector : IGardaliaConnector
    {
        /// <summary>
        /// Caps the attempts in every retry loop here, so each request is tried at most 4 times.
        /// </summary>
        private const int SocketRetries = 4;
        /// <summary>
        /// Caps how many times a download is resumed. Each pass continues from the bytes already
        /// received rather than starting again.
        /// </summary>
        private const int DownloadRetries = 3;
        /// <summary>
        /// Pause in milliseconds between failed attempts. With four failed tries that sleep after
        /// each failure, a request adds up to about one second of waiting.
        /// </summary>
        private const int Sleep = 250;

        /// <summary>
        /// Control connection, replaced on every Authenticate call. Every listing, transfer and
        /// user-list request is sent on it.
        /// </summary>
        private SocketClient CommsSocket = null;
        /// <summary>
        /// Cached data connection. It is reused across downloads for as long as ReconnectData stays
        /// false.
        /// </summary>
        private SocketClient DataSocket = null;
        /// <summary>
        /// Worker for the user-list and tree scans. It is kept here so that Reset can abort it.
        /// </summary>
        private Thread Scanning = null;
        /// <summary>
        /// Worker for the current download. Reset aborts it and waits for it to end.
        /// </summary>
        private Thread FileDownload = null;

        public bool IsAuthenticated { get; set; }
        public bool IsConnected { get; set; }
        public bool ShowDeleted { get; set; }
        public bool ShowDeletedComputers { get; set; }
        /// <summary>
        /// True at construction and after a download ends with the wrong size. When set, the next
        /// download asks the server for a fresh data server before connecting.
        /// </summary>
        public bool ReconnectData { get; set; }
        /// <summary>
        /// Set to true after any tree build, even when the root request failed and the root is
        /// marked IsDamaged.
        /// </summary>
        public bool Populated { get; set; }

        // ReSharper disable once InconsistentNaming
        public string ClientIdent { get; set; }
        /// <summary>
        /// Host handed to EstablishSocketConnection(string). It must be set before Authenticate and
        /// is one of the values Ping checks.
        /// </summary>
        public string LiveServer { get; set; }
        public string ComputerName { get; set; }

        /// <summary>
        /// Credentials are kept in plain fields. CommsOnAuthenticationRequired passes them to
        /// either socket whenever that socket asks for a login.
        /// </summary>
        private string Username = string.Empty;
        private string Password = string.Empty;

        #region Constructors
        /// <summary>
        /// Starts out disconnected and unauthenticated. ReconnectData is true so that the first
        /// download always obtains a data server.
        /// </summary>
        public GardaliaRawConnector()
        {
            this.IsAuthenticated = false;
            this.IsConnected = false;
            
            this.Username = string.Empty;
            this.Password = string.Empty;
            
            this.ReconnectData = true;
        }
        #endregion

        #region Public Functionality
        /// <summary>
        /// Adds the server's users to the caller's list in place; the ref parameter itself is never
        /// reassigned. The threaded path starts a worker and joins it, so both paths block. The
        /// method returns true in every case, because failures are only logged by the private
        /// overload.
        /// </summary>
        public bool GetUserList(ref List<User> users, bool Threaded)
        {
            if (Threaded)
            {
                // The thread runs the object-taking overload, so the list is passed as the
                // thread's start state.
                Scanning = new Thread(GetUserList);
                Scanning.Start((object)users);
                Scanning.Join();
            }
            else
            {
                this.GetUserList((object)users);
            }

            return true;
        }

        /// <summary>
        /// Sends a UserListObject on the control socket and then reads Users from that same object
        /// once Send returns. If anything throws, the exception goes to debug output and nothing is
        /// added to the list.
        /// </summary>
        private void GetUserList(object state)
        {
            List<User> users = state as List<User>;

            try
            {
                UserListObject userList = new UserListObject();
                CommsSocket.Send(userList);

                users.AddRange(userList.Users);
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
            }
        }

        /// <summary>
        /// Does not log in by itself. It stores the credentials, closes any old control socket and
        /// opens a new one to LiveServer. IsAuthenticated only changes later, when the socket
        /// raises its authentication events.
        /// </summary>
        public void Authenticate(string Username, string Password)
        {
            this.Username = Username;
            this.Password = Password;

            // Close any existing connections
            if (CommsSocket != null)
                CommsSocket.Close();

            // Setup the roots...
            this.CommsSocket = this.EstablishSocketConnection(this.LiveServer);
            // The socket is null when all connection attempts failed. In that case no handlers are
            // attached and IsConnected is not set to true.
            if (CommsSocket != null)
            {
                CommsSocket.OnAuthenticationRequired += this.CommsOnAuthenticationRequired;
                CommsSocket.OnAuthenticationFail += CommsOnAuthenticationFailed;
                CommsSocket.OnAuthenticationComplete += CommsOnAuthenticationComplete;
                CommsSocket.ForceNoIdentChecking = true;

                this.IsConnected = true;
            }
        }

        // ReSharper disable once UnusedMember.Global
        public bool CheckCredentials(string Username, string Password)
        {
            // Reconnects with the given credentials and sends an AuthenticationObject. The result
            // and the admin flag are read back from that object after Send. Exceptions from
            // connecting or sending are written to both the debug output and the error log.
            Logging.LogVerbose("GardaliaRawConnector:CheckCredentials: Begin... (Username = \"{0}\")", Username);

            AuthenticationObject authObject = null;

            try
            {
                Authenticate(Username, Password);
                // Built from the fields that Authenticate has just stored, so it carries the same
                // values as the method's arguments.
                authObject = new AuthenticationObject(this.Username, this.Password);

                Logging.LogVerbose("GardaliaRawConnector:CheckCredentials: Sending...");

                CommsSocket.Send(authObject);

                Logging.LogVerbose("GardaliaRawConnector:CheckCredentials: Sent");
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
                Logging.LogError("GardaliaRawConnector:CheckCredentials: Exception! {0}", e);
            }

            // Copies the server's answer into the shared admin flag in Common, so the answer
            // applies beyond this connector.
            Common.IsAdminUser = authObject.IsAdminUser;

            Logging.LogVerbose("GardaliaRawConnector:CheckCredentials: End (IsAuthenticatede = {0})", authObject.IsAuthenticated);
            return (authObject.IsAuthenticated);
        }

        /// <summary>
        /// Aborts any live scan or download. Only the download thread is joined, so Reset returns
        /// only once that thread has ended. The public calls already join their workers, so Reset
        /// only takes effect when it runs on another thread while one of them is blocked.
        /// </summary>
        public void Reset()
        {
            if(Scanning != null && Scanning.IsAlive)
            {
                Scanning.Abort();
            }

            if (FileDownload != null && FileDownload.IsAlive)
            {
                FileDownload.Abort();
                FileDownload.Join();
            }
        }

        /// <summary>
        /// Returns at once if the username, password or server is empty.
        /// </summary>
        public void Ping()
        {
            if (string.IsNullOrEmpty(this.Username) || string.IsNullOrEmpty(this.Password) || string.IsNullOrEmpty(this.LiveServer))
            {
                return;
            }
        }

        /// <summary>
        /// Needs an open connection and returns false without one. List is replaced by a new root.
        /// Recursive selects the full depth-first walk of every container; otherwise only the
        /// root's direct children are loaded.
        /// </summary>
        public bool BuildRestoreTree(string ParentID, ref File List, ObjectType Type, bool Recursive, bool Threaded, IRestoreProgress Callback)
        {
            if (!this.IsConnected)
                return (false);

            this.Ping();

            // Build the root Tree items
            if (!Recursive)
                return this.BuildSimpleTree(ParentID, ref List, Type, Threaded, Callback);
            else
                return this.BuildCompleteTree(ParentID, ref List, Type, Threaded, Callback);
        }

        /// <summary>
        /// Does nothing while disconnected. It always passes true to GetFileData, so the download
        /// runs on a joined worker thread whatever Threaded says.
        /// </summary>
        public void GetFileDataByID(File File, bool Threaded, IRestoreProgress Callback)
        {
            if (!this.IsConnected)
                return;

            // Confirm that credentials are still valid
            Ping();

            // Return the file data
            GetFileData(File, true, Callback);
        }

        /// <summary>
        /// Replaces File with the server's version tree for ID, or with a placeholder marked
        /// IsDamaged. Threaded is not used.
        /// </summary>
        public void GetAllVersions(string ID, ref File File, bool Threaded)
        {
            if (!this.IsConnected)
                return;

            // Confirm that credentials are still valid
            Ping();

            // Return all file versions
            GetAllVersions(ID, ref File);
        }
        #endregion Public Functionality

        #region Private Functionality
        /// <summary>
        /// Starts the download only when Threaded is true. The thread is named after the file and
        /// joined before this method returns.
        /// </summary>
        private void GetFileData(File File, bool Threaded, IRestoreProgress Callback)
        {
            if (Threaded)
            {
                FileDownload = new Thread(GetFileDataByID);
                FileDownload.Name = File.Name;
                FileDownload.Start(new RestoreState(File, Callback));
                FileDownload.Join();
            }
        }

        /// <summary>
        /// Download sequence: report the start, get a data server if needed, pick the newest
        /// version's DataID for deleted files, then run up to three resumable passes. Each pass
        /// checks the size and the SHA-256 hash. Every early exit reports OnFileDownloadComplete
        /// with a message, and errors #1 to #3 show which stage failed.
        /// </summary>
        private void GetFileDataByID(object Parameter)
        {
            RestoreState state = Parameter as RestoreState;

            // Signal to any listeners that we've started the completion of the file
            state.OnFileDownloadStart(this,
                                      new FileDownloadChunkEventArgs
                                      {
                                          File = state.File,
                                          TotalFileSize = 0,
                                          TotalBytesLoaded = 0,
                                          BytesLoaded = 0,
                                          Data = null
                                      });

            // When the cached data socket is reused, this block is skipped and the file's incoming
            // IsDamaged value goes straight to the check below.
            if (this.DataSocket == null || this.ReconnectData)
            {
                TransferObject TransferObj = new TransferObject();
                // Asks the control socket for a data server up to four times. IsDamaged is cleared
                // before each try, so only the last try's outcome counts. The loop sleeps only
                // after a try fails.
                for (int i = 0; i < SocketRetries; i++)
                {
                    if (state.IsAborting)
                    {
                        break;
                    }

                    // Register that this tranfer is good to go...
                    state.File.IsDamaged = false;

                    try
                    {
                        TransferObj = new TransferObject();
                        CommsSocket.Send(TransferObj);

                        // A reply only counts when it includes a server address. A reply without
                        // one is treated like a failure and retried.
                        if (!state.File.IsDamaged && TransferObj.Server != null)
                        {
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine(e);
                        state.File.IsDamaged = true;
                    }

                    Thread.Sleep(Sleep);
                }

                if (state.IsAborting)
                {
                    state.OnFileDownloadComplete(this,
                                                 new FileDownloadCompleteEventArgs
                                                 {
                                                     File = state.File,
                                                     TotalFileSize = 0,
                                                     Message = "Aborted",
                                                     IsError = true
                                                 });

                    return;
                }

                // After all attempts there is still no usable server, so the download ends here
                // with error #1.
                if (state.File.IsDamaged || TransferObj.Server == null)
                {
                    state.OnFileDownloadComplete(this,
                                                 new FileDownloadCompleteEventArgs
                                                 {
                                                     File = state.File,
                                                     TotalFileSize = 0,
                                                     Message = "Connection error #1 while restoring the file - please try again (TFS).",
                                                     IsError = true
                                                 });

                    return;
                }

                // Opens the data connection to the host and port the server returned; this call
                // makes its own four attempts. Only the authentication-required handler is
                // attached, so IsAuthenticated follows the control socket alone.
                this.DataSocket = this.EstablishSocketConnection(TransferObj.Server.Server, TransferObj.Server.Port);
                if (this.DataSocket != null)
                {
                    this.DataSocket.Encryption = new Gardalia.Objects.Security.Encryption();
                    this.DataSocket.OnAuthenticationRequired += this.CommsOnAuthenticationRequired;
                    this.DataSocket.ForceNoIdentChecking = true;
                }
                else
                {
                    // A null socket means every connection attempt failed. Marking the file
                    // damaged makes the next check report error #2.
                    state.File.IsDamaged = true;
                }
            }

            if (state.File.IsDamaged)
            {
                state.OnFileDownloadComplete(this,
                            new FileDownloadCompleteEventArgs
                            {
                                File = state.File,
                                TotalFileSize = 0,
                                Message = "Connection error #2 while restoring the file - please try again (DS).",
                                IsError = true
                            });
            }
            else
            {
                // A deleted file is fetched by the DataID of its newest version. For example,
                // versions numbered 1, 3 and 2 with DataIDs 10, 30 and 20 give DataID 30. If no
                // child has a VersionNumber above 0, DataID stays 0.
                if (state.File.DeletedDate != DateTime.MinValue)
                {
                    for (int i = 0; i < SocketRetries; i++)
                    {
                        if (state.IsAborting)
                        {
                            break;
                        }

                        state.File.IsDamaged = false;

                        try
                        {
                            VersionObject ver = new VersionObject(state.File.ID);
                            this.DataSocket.Send(ver);

                            // Cleared before the scan so that an empty version list does not leave
                            // an earlier DataID in place.
                            state.File.DataID = 0;
                            int VersionNumber = 0;
                            foreach (File file in ver.File.Children)
                            {
                                if (file.VersionNumber > VersionNumber)
                                {
                                    state.File.DataID = file.DataID;
                                    VersionNumber = file.VersionNumber;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine(e);
                            state.File.IsDamaged = true;

                            Thread.Sleep(Sleep);
                            continue;
                        }

                        // Reached only after a request succeeds, because the catch block continues
                        // to the next try.
                        break;
                    }

                    if (state.IsAborting)
                    {
                        state.OnFileDownloadComplete(this,
                                                     new FileDownloadCompleteEventArgs
                                                     {
                                                         File = state.File,
                                                         TotalFileSize = 0,
                                                         Message = "Aborted",
                                                         IsError = true
                                                     });

                        return;
                    }

                    if (state.File.IsDamaged)
                    {
                        state.OnFileDownloadComplete(this,
                                                        new FileDownloadCompleteEventArgs
                                                        {
                                                            File = state.File,
                                                            TotalFileSize = 0,
                                                            Message = "Connection error #2.5 while restoring the file - please try again (VS).",
                                                            IsError = true
                                                        });
                        return;
                    }
                }
                // Running byte count kept across passes. It is also the resume offset sent in each
                // DownloadObject, so a retry continues where the previous stream stopped.
                long CurrentFileSize = 0L;

                DownloadObject TransferDownload = null;
                // One hash runs over every pass. Because each retry resumes rather than restarts,
                // the final digest covers the whole file exactly once.
                DalnoNia.HashCalculator Hasher = new DalnoNia.HashCalculator();
                Hasher.StartSHA256();

                int repeat = DownloadRetries;
                for (int attempt = 0; attempt < repeat; attempt++)
                {
                    if (state.IsAborting)
                    {
                        break;
                    }

                    // Math.Max guarantees at least one request even if SocketRetries were zero or
                    // less. The inner loop retries the request for the stream at the current
                    // offset.
                    for (int i = 0; i < Math.Max(1, SocketRetries); i++)
                    {
                        state.File.IsDamaged = false;

                        try
                        {
                            // Asks for the file's data identified by ID and DataID, starting at
                            // byte CurrentFileSize.
                            TransferDownload = new DownloadObject(state.File.ID, state.File.DataID, CurrentFileSize);
                            this.DataSocket.Send(TransferDownload);

                            if (TransferDownload.Success)
                            {
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.LogError("GardaliaRawConnector:GetFileDataByID: exception during DataSocket.Send(DownloadObject):\n{0}", ex);
                            state.File.IsDamaged = true;
                        }

                        Logging.LogVerbose("GardaliaRawConnector:GetFileDataByID: retrying download");
                        Thread.Sleep(Sleep);
                    }

                    // TransferDownload holds the last attempt's result. If that attempt failed or
                    // threw, the download ends with error #3.
                    if (state.File.IsDamaged || !TransferDownload.Success)
                    {
                        state.OnFileDownloadComplete(this,
                                                        new FileDownloadCompleteEventArgs
                                                        {
                                                            File = state.File,
                                                            TotalFileSize = 0,
                                                            Message = "Connection error #3 while restoring the file - please try again (DO).",
                                                            IsError = true
                                                        });

                        return;
                    }

                    // Reset ReconnectData boolean for the next transfer
                    this.ReconnectData = false;

                    // A file that is neither uploaded nor deleted has no data to fetch. It is
                    // reported as complete without an error, and no bytes are read.
                    if (!state.File.Uploaded && !state.File.Deleted)
                    {
                        state.OnFileDownloadComplete(this,
                                                        new FileDownloadCompleteEventArgs
                                                        {
                                                            File = state.File,
                                                            TotalFileSize = 0,
                                                            Message = "Not uploaded (and not deleted)",
                                                            IsError = false
                                                        });

                        return;
                    }

                    byte[] buffer;
                    long bytesRead;

                    // Get the file data
                    try
                    {
                        // Reads 64 KiB chunks until Read returns 0, and the stream is disposed at
                        // the end of each pass. The buffer is reused on every read, so listeners
                        // must copy Data before returning and use only BytesLoaded bytes of it.
                        using (var rxStream = TransferDownload.Stream)
                        {
                            buffer = new byte[65536];
                            bytesRead = 0;
                            do
                            {
                                if (state.IsAborting)
                                {
                                    break;
                                }

                                // For example, a 100,000-byte file read in full buffers from
                                // offset 0 reports TotalBytesLoaded 65,536 and then 100,000. A
                                // last event follows with BytesLoaded 0.
                                bytesRead = rxStream.Read(buffer, 0, buffer.Length);
                                state.OnFileDownloadChunk(this,
                                                            new FileDownloadChunkEventArgs
                                                            {
                                                                File = state.File,
                                                                TotalFileSize = TransferDownload.Length,
                                                                TotalBytesLoaded = CurrentFileSize + bytesRead,
                                                                BytesLoaded = bytesRead,
                                                                Data = buffer
                                                            });

                                CurrentFileSize += bytesRead;
                                // Hashes only the bytes actually read, so the final empty read and
                                // any unused part of the buffer stay out of the digest.
                                if (bytesRead > 0) Hasher.UpdateSHA256(buffer, 0, (int)bytesRead);
                            } while (bytesRead != 0);
                        }
                    }
                    catch (Exception)
                    {
                        // A stream failure keeps the bytes counted so far. The next pass sends
                        // CurrentFileSize as its offset and resumes from there.
                        String err_msg = String.Format("Error while downloading file, if possible will retry {0}/{1} from {2} offset...", attempt+1, repeat, CurrentFileSize);
                        Logging.LogError(err_msg);
                    }

                    // Leaves the pass loop at once, and the result below is then decided by the
                    // size alone.
                    if (state.IsAborting)
                    {
                        break;
                    }

                    // this is when restored file size is the same as server file size
                    if (CurrentFileSize == TransferDownload.Length)
                    {
                        // check the hash
                        string clienthash = Hasher.FinishSHA256();
                        // A hash only rejects the file when both hashes have the same length,
                        // differ ignoring letter case, and the server's hash passes HashIsLegal. A
                        // hash that differs only in letter case, or one of a different length, is
                        // accepted.
                        if (clienthash.Length == TransferDownload.Hash.Length && !clienthash.Equals(TransferDownload.Hash, StringComparison.OrdinalIgnoreCase)
                             // Defect #360440: 
                             // Due to a timestamp bug deep in the server's VersionObject code, some (old) versions
                             // of a file (usualy the first version of the changed file) listed in VersionObject's version list,
                             // will appear to have no content in Restore , no progress bar , no data restored etc.
                             // Those older versions have no content on the server .
                             // Don't let Restore reject/clobber the real content with this fake empty content offered by the server
                             // in those defective versions : hence this check, defect #360440 mitigation protocol.
                             && Common.HashIsLegal(TransferDownload.Hash)
                             )
                        {
                            // Reports the byte count received together with the error, so the
                            // caller sees a full-size file that failed the hash check.
                            state.OnFileDownloadComplete(this,
                                new FileDownloadCompleteEventArgs
                                {
                                    File = state.File,
                                    TotalFileSize = CurrentFileSize,
                                    Message = "File hash doesn't match.",
                                    IsError = true
                                });

                            return;
                        }

                        // successful download
                        break;
                    }

                    // A short pass is logged and the outer loop runs again from the current
                    // offset, until DownloadRetries passes have been used.
                    string fail_err_msg = string.Format("Downloaded file size ({0} bytes) doesn't match the file size ({1} bytes) on the server. If possible will retry resuming from the current file size.", CurrentFileSize, TransferDownload.Length);
                    Logging.LogError(fail_err_msg);

                    // try again
                }

                // The final verdict depends only on whether the byte count matches the server's
                // length. A match is reported with an empty message and IsError false.
                if (CurrentFileSize == TransferDownload.Length)
                {
                    state.OnFileDownloadComplete(this,
                        new FileDownloadCompleteEventArgs
                        {
                            File = state.File,
                            TotalFileSize = CurrentFileSize,
                            Message = string.Empty,
                            IsError = false
                        });
                }
                else
                {
                    // The caller is told to discard the partial data before being told whether the
                    // download was aborted or ended with the wrong size.
                    state.OnClearBrokenDownload(this, state.File);

                    if (state.IsAborting)
                    {
                        state.OnFileDownloadComplete(this,
                            new FileDownloadCompleteEventArgs
                            {
                                File = state.File,
                                TotalFileSize = 0,
                                Message = "Aborted",
                                IsError = true
                            });
                    }
                    else
                    {
                        state.OnFileDownloadComplete(this,
                            new FileDownloadCompleteEventArgs
                            {
                                File = state.File,
                                TotalFileSize = CurrentFileSize,
                                Message = "File size doesn't match. Please retry.",
                                IsError = true
                            });

                        // Forces the next download to request a fresh data server instead of
                        // reusing this socket.
                        this.ReconnectData = true;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a root with the given ID and this connector's ShowDeleted setting, then loads one
        /// level of children. It always returns true, even when the root's request failed and the
        /// root is left with no children and marked IsDamaged.
        /// </summary>
        private bool BuildSimpleTree(string ClientID, ref File List, ObjectType Type, bool Threaded, IRestoreProgress Callback)
        {
            // Create a root to store all the Client Computers
            List = new File
            {
                ID = ClientID,
                Name = "",
                ParentID = "",
                Type = (short)Type,
                Uploaded = true,
                ShowDeleted = ShowDeleted
            };

            // Cheat for the moment
            if (ClientID == "11111111111111111111111111111111")
                List.ShowDeleted = ShowDeletedComputers;

            // Grab the shallow children
            if (Threaded)
            {
                // The worker is joined at once, so the threaded and direct paths both finish
                // before the scan-complete signal.
                Scanning = new Thread(Populate);
                Scanning.Start(new RestoreState(List, Callback));
                Scanning.Join();
            }
            else
            {
                Populate(new RestoreState(List, Callback));
            }

            this.Populated = true;

            // Signal that the Scan is complete
            if (Callback != null)
                Callback.OnScanComplete(this, new ScanCompleteEventArgs());

            return (true);
        }

        /// <summary>
        /// Same as BuildSimpleTree, except that it loads every level below the root. It does not
        /// apply the ShowDeletedComputers override.
        /// </summary>
        private bool BuildCompleteTree(string clientID, ref Common.File List, ObjectType Type, bool Threaded, IRestoreProgress Callback)
        {
            // Create a root to store all the Client Computers
            List = new File
            {
                ID = clientID,
                Name = "",
                ParentID = "",
                Type = (short)Type,
                Uploaded = true,
                ShowDeleted = ShowDeleted
            };

            // This recursive scan takes a lot longer as it trawls the entire system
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

            this.Populated = true;

            if (Callback != null)
                Callback.OnScanComplete(this, new ScanCompleteEventArgs());

            return (true);
        }

        /// <summary>
        /// Sends one FileObject request for the node's children, up to four times with no pause
        /// between tries. The request stops once it reports Success, and an exception marks the
        /// node damaged. Each child is added to the node and reported to the callback.
        /// </summary>
        private void Populate(object Parameter)
        {
            RestoreState state = Parameter as RestoreState;
            FileObject fo = null;
            for (int i = 0; i < SocketRetries; i++)
            {
                state.File.IsDamaged = false;

                try
                {
                    fo = new FileObject(state.File.ID, state.File.ShowDeleted);
                    CommsSocket.Send(fo);

                    if (fo.Success)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    state.File.IsDamaged = true;
                    Debug.WriteLine(e);
                }
            }

            if (state.File.IsDamaged)
            {
                return;
            }

            // Children get the parent's ID and the parent's Path unchanged, so every entry at this
            // level shares the same Path.
            foreach (File Child in fo.Files.Children)
            {
                Child.ParentID = state.File.ID;
                Child.Path = state.File.Path;

                state.File.Children.Add(Child);
                state.OnRestoreEntryRead(this,
                                            new RestoreEntryReadEventArgs
                                            {
                                                Path = Child.Path,
                                                ID = Child.ID,
                                                ParentID = Child.ParentID,
                                                Name = Child.Name,
                                                Type = Child.Type,
                                                Uploaded = Child.Uploaded
                                            });
            }
        }

        /// <summary>
        /// Walks the tree depth first on the current thread, with one request per container. A
        /// container whose request fails is marked IsDamaged and left without children, while the
        /// walk carries on with its siblings. Recursion depth grows with folder nesting.
        /// </summary>
        private void PopulateChildren(object Parameter)
        {
            RestoreState state = Parameter as RestoreState;
            FileObject fo = null;
            for (int i = 0; i < SocketRetries; i++)
            {
                state.File.IsDamaged = false;

                try
                {
                    fo = new FileObject(state.File.ID, state.File.ShowDeleted);
                    CommsSocket.Send(fo);
                    if (fo.Success)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    state.File.IsDamaged = true;
                    Debug.WriteLine(e);
                }
            }

            if (state.File.IsDamaged)
            {
                return;
            }

            foreach (File Child in fo.Files.Children)
            {
                Child.ParentID = state.File.ID;
                Child.Path = state.File.Path;
                // Passes the root's ShowDeleted setting down so that every deeper request uses the
                // same filter.
                Child.ShowDeleted = state.File.ShowDeleted;

                state.File.Children.Add(Child);
                state.OnRestoreEntryRead(this,
                                            new RestoreEntryReadEventArgs
                                            {
                                                Path = Child.Path,
                                                ID = Child.ID,
                                                ParentID = Child.ParentID,
                                                Name = Child.Name,
                                                Type = Child.Type,
                                                Uploaded = Child.Uploaded
                                            });

                // Only containers are walked into; other entries are just added and reported.
                if (Child.Type == (short)ObjectType.Container)
                {
                    // Pass it the same value the index has
                    Child.ShowDeleted = state.File.ShowDeleted;
                    // Recursively populate all folders
                    PopulateChildren(new RestoreState(Child, state.Callback));
                }
            }
        }

        /// <summary>
        /// Each attempt asks the control socket for a data server and opens a new socket to it,
        /// then requests the version list there. It returns the server's File, or a placeholder
        /// holding only the ID, and marks it IsDamaged when the last attempt threw or no File
        /// arrived.
        /// </summary>
        private void GetAllVersions(string ID, ref File File)
        {
            VersionObject verObj=null;
            bool isDamaged = false;

            for (int i = 0; i < SocketRetries; i++)
            {
                isDamaged = false;
                try
                {
                    // We need to ask for the Transfer rather than connect directly.
                    // This allows the server to refuse it
                    TransferObject transferObj = new TransferObject();
                    CommsSocket.Send(transferObj);

                    // Now establish the socket for the Transfer
                    SocketClient DataSocket = new SocketClient(transferObj.Server.Server, transferObj.Server.Port);
                    DataSocket.Encryption = new Gardalia.Objects.Security.Encryption();
                    DataSocket.EncryptTransfers = true;
                    DataSocket.OnAuthenticationRequired += this.CommsOnAuthenticationRequired;
                    DataSocket.ForceNoIdentChecking = true;

                    // Request all the versions
                    verObj = new VersionObject(ID);
                    DataSocket.Send(verObj);
                }
                catch (Exception e)
                {
                    isDamaged = true;
                    Debug.WriteLine(e);
                    Thread.Sleep(Sleep);
                    continue;
                }

                break;
            }

            // For example, if all four attempts throw before the request is built, verObj stays
            // null and the caller gets a placeholder with IsDamaged set to true.
            bool noFile = verObj == null || verObj.File == null;
            File = noFile ? new File { ID = ID } : verObj.File;
            File.IsDamaged = isDamaged || noFile;
        }

        /// <summary>
        /// Tries to construct the socket up to four times, pausing after each failure. It turns on
        /// transfer encryption once construction succeeds and returns null when every try failed.
        /// </summary>
        private SocketClient EstablishSocketConnection(string Server, int Port)
        {
            SocketClient CommsSocket = null;
            for (int i = 0; i < SocketRetries; i++)
            {
                // Try to open a connection
                try
                {
                    CommsSocket = new SocketClient(Server, Port);
                    CommsSocket.EncryptTransfers = true;
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e);
                    Thread.Sleep(Sleep);
                    continue;
                }

                break;
            }
            return CommsSocket;
        }

        /// <summary>
        /// Same retry pattern, except that a null port is passed to SocketClient. This is the
        /// variant used for the control connection to LiveServer.
        /// </summary>
        private SocketClient EstablishSocketConnection(string Server)
        {
            SocketClient CommsSocket=null;
            for (int i = 0; i < SocketRetries; i++)
            {
                // Try to open a connection
                try
                {
                    CommsSocket = new SocketClient(Server, null);
                    CommsSocket.EncryptTransfers = true;
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e);
                    Thread.Sleep(Sleep);
                    continue;
                }

                break;
            }
            return CommsSocket;
        }
        #endregion Private Functionality

        #region Comms Wrapper Socket Events
        /// <summary>
        /// Both sockets use this handler, so the stored credentials must already be in place by the
        /// time either socket asks for a login.
        /// </summary>
        private void CommsOnAuthenticationRequired(out Gardalia.Objects.LoginDetails logindetails)
        {
            logindetails = new Gardalia.Objects.LoginDetails(this.Username, this.Password);
        }

        private void CommsOnAuthenticationFailed(Gardalia.Communications.Message msg)
        {
            // Set only by events from the control socket; the data socket has no failure handler.
            this.IsAuthenticated = false;
        }

        private void CommsOnAuthenticationComplete(GetAdditionalDataDelegate getAdditionalData)
        {
            // Set only by events from the control socket; the data socket has no completion
            // handler.
            this.IsAuthenticated = true;
        }
        #endregion Comms Wrapper Socket Events

        /// <summary>
        /// 'Cached' information from the caller about what should be restored...
        /// </summary>
        private class RestoreState
        {
            #region Construction
            /// <summary>
            /// Pairs the node or file being worked on with the caller's progress callback. A single
            /// object is needed because a thread start receives only one state argument.
            /// </summary>
            public RestoreState(File file, IRestoreProgress callback)
            {
                this.File = file;
                this.Callback = callback;
            }
            #endregion Construction

            #region Properties
            public File File;
            public IRestoreProgress Callback;

            /// <summary>
            /// False when there is no callback, so a download started without a callback never
            /// stops early.
            /// </summary>
            public bool IsAborting 
            { 
                get 
                {
                    return Callback != null && Callback.IsAborting;
                }
            }
            /// <summary>
            /// Each forwarder does nothing when there is no callback, so the worker code can report
            /// events without null checks.
            /// </summary>
            public void OnFileDownloadStart(object sender, FileDownloadChunkEventArgs e) { if (this.Callback != null) this.Callback.OnFileDownloadStart(sender, e); }
            public void OnFileDownloadComplete(object sender, FileDownloadCompleteEventArgs e) { if (this.Callback != null) this.Callback.OnFileDownloadComplete(sender, e); }
            public void OnFileDownloadChunk(object sender, FileDownloadChunkEventArgs e) { if (this.Callback != null) this.Callback.OnFileDownloadChunk(sender, e); }
            public void OnRestoreEntryRead(object sender, RestoreEntryReadEventArgs e) { if (this.Callback != null) this.Callback.OnRestoreEntryRead(sender, e); }
            public void OnClearBrokenDownload(object sender, File file) { if (this.Callback != null) this.Callback.OnClearBrokenDownload(sender, file); }
            #endregion Properties
        }
    }
}
