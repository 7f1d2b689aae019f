/*
 * Drives backup restores for a host that sends commands in and gets answers back through
 * ResponseHandler. It checks credentials, lists backed-up computers, directory contents and file
 * versions as newline-separated strings, and restores a single item or a whole folder tree. A
 * folder restore first walks the remote tree into the shared RestoreSet, then downloads each entry
 * through the connector. When a local file already exists, the FileRestoreStrategy decides whether
 * to overwrite it. In prompt mode the restore thread blocks on ConflictResetEvent until the host
 * answers through HandleFileConflict. Reporter collects per-file results, which the report methods
 * then hand back to the host.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using RestoreUI;
using static RestoreUI.Common;
using RestoreUI.Localisation;
using RestoreUI.Utilities.Diagnostics;
using RestoreUI.Interfaces;
using RestoreUI.Utilities;
using System.Collections;
using System.Text;
using LanveVan;
using Gardalia.Interfaces;
using File = RestoreUI.Common.File;


namespace Gardalia.Mac
{
	public class RestoreManager
			{
				/// <summary>
				/// The restore model.
				/// </summary>
				private RestoreModel RestoreModel;
				/// <summary>
				/// Filled by the restore start methods and read by StartFileRestore and
				/// StartFolderRestore; it is cleared at the start of each restore, so only one
				/// restore's entries are held at a time.
				/// </summary>
				private RestoreSet RestoreSet;
				/// <summary>
				/// Together with ConflictResult this forms the handshake between the blocked
				/// restore thread and HandleFileConflict; it starts unsignalled so the first
				/// WaitOne blocks.
				/// </summary>
				private ManualResetEvent ConflictResetEvent;
				private DialogResult ConflictResult;
				
				/// <summary>
				/// Non-null only while StartRestoreFolder runs; HandleFileError and
				/// HandleRestoreCancel use it, and StartRestoreFolder sets it back to null once it
				/// finishes.
				/// </summary>
				private RMFolderProgress FolderProgress;
				/// <summary>
				/// Non-null only while StartRestoreItem runs; HandleRestoreCancel with mode 1 sets
				/// its abort flag.
				/// </summary>
				private RMFileProgress FileProgress;
				
				/// <summary>
				/// The connector.
				/// </summary>
				private IGardaliaConnector Connector = null;
				
				/// <summary>
				/// The file restore strategy.
				/// </summary>
				/// 
				private FileRestoreStatus FileRestoreStrategy = FileRestoreStatus.Prompt;
				
				/// <summary>
				/// Initializes a new instance of the <see cref="Gardalia.Mac.RestoreManager"/> class.
				/// </summary>
				public RestoreManager()
				{
					// Every field is assigned before the early return below, so an instance built
					// without a user session is still fully usable; only the closing log line is
					// skipped.
					Logging.LogVerbose("RestoreManager: Begin...");

					RestoreSet = new RestoreSet();
					RestoreModel = new RestoreModel(new RestoreSetProxy(RestoreSet));

					Connector = new RestoreUI.GardaliaRawConnector();
					Connector.LiveServer = Configuration.StaticServerAddress;

					ConflictResetEvent = new ManualResetEvent(false);
					
					if ((LanveVan.Startup.UserSession == null) || (LanveVan.Startup.UserSession.Config == null))
						return;
					
					Logging.LogVerbose("RestoreManager: End");
				}

				/// <summary>
				/// The file.
				/// </summary>
				private File _file;

				/// <summary>
				/// Holds the root returned by the last successful GetComputerList, and is left
				/// unchanged when tree building throws.
				/// </summary>
				public File File
				{
					get { return _file; }
					private set { _file = value; }
				}
				
				/// <summary>
				/// Static, so a successful credential check is shared by every RestoreManager
				/// instance and lets GetComputerList skip its own check.
				/// </summary>
				private static bool _running = false;
				
				public bool Running
				{
					get { return _running; }
				}
				
				/// <summary>
				/// HandleFileConflict casts the host's integer straight to this enum, so the order
				/// sets the wire values: None is 0, OK is 1, up to No at 7.
				/// </summary>
				public enum DialogResult
				{
				    None,
				    OK,
				    Cancel,
				    Abort,
				    Retry,
				    Ignore,
				    Yes,
				    No
				}

				/// <summary>
				/// Fetches the user list. <b />
				/// This is DUMMY data for now, very similar to how CheckCredentials was implemented...
				/// </summary>
				/// <returns>
				/// The user list.
				/// </returns>
				private String[] FetchUserList()
				{
					// Returns the same fixed three-element array on every call; CheckCredentials
					// sends it whatever the login outcome.
					String[] UserList = new String[] {"tom", "dick", "harry"};

					return UserList;
				}
				
				/// <summary>
				/// Fetches the pwd list.  <b />
				/// This is DUMMY data for now, very similar to how CheckCredentials was implemented...
				/// </summary>
				/// <returns>
				/// The pwd list.
				/// </returns>
				private String[] FetchPwdList()
				{
					String[] PwdList = new String[] {"pwd1", "pwd2", "pwd3"};
					
					return PwdList;
				}

				/// <summary>
				/// Raised when restore Check credentials.
				/// </summary>
				public void CheckCredentials(String username, String password)
				{
					// Both branches send the same reply shape and differ only in the login
					// argument (1 or 0) and in the shared _running flag.
					if (Connector.CheckCredentials(username, password)) {
						_running = true;
						ResponseHandler.ResponseStart(ResponseType.eRestoreCheckCredentialsResult, 0);
						ResponseHandler.ResponseSetIntArgument("login", 1);
						ResponseHandler.ResponseSetStringArrayArgument("AllUsers",FetchUserList());
						ResponseHandler.ResponseSetStringArrayArgument("AllPwds", FetchPwdList());
						ResponseHandler.ResponseExecute();
						ResponseHandler.ResponseExecuteCompleted();
					}
					else {
						_running=false;
						ResponseHandler.ResponseStart(ResponseType.eRestoreCheckCredentialsResult, 0);
						ResponseHandler.ResponseSetIntArgument("login", 0);
						ResponseHandler.ResponseSetStringArrayArgument("AllUsers",FetchUserList());
						ResponseHandler.ResponseSetStringArrayArgument("AllPwds", FetchPwdList());
						ResponseHandler.ResponseExecute();
						ResponseHandler.ResponseExecuteCompleted();
					}
				}
				
				/// <summary>
				/// Raised when restore Get backup computer list.
				/// </summary>
				public void GetComputerList()
				{
					// When no earlier check has succeeded, the credentials stored in the session
					// config are tried, so the host can list computers without calling
					// CheckCredentials first.
					if(!_running) // ensure we are credentialled
					{
						Interfaces.IConfiguration Config = LanveVan.Startup.UserSession.Config;
						
						if (Connector.CheckCredentials(Config.Username, Config.Password)) {
							_running = true;
						}
					}

					if (!_running) {
						ResponseHandler.ResponseStart(ResponseType.eRestoreBackupComputerListFailed, 0);
						ResponseHandler.ResponseExecute();
						ResponseHandler.ResponseExecuteCompleted();
					} else {
						File tempFile = null;
						// Turned on before the tree is built so that deleted computers are
						// included in the list as well.
						Connector.ShowDeletedComputers = true;
						try {
							Connector.BuildRestoreTree("11111111111111111111111111111111", ref tempFile, ObjectType.Directory, false, false, null);
						} catch (Exception)
						{
							ResponseHandler.ResponseStart(ResponseType.eRestoreBackupComputerListFailed, 0);
							ResponseHandler.ResponseExecute();
							ResponseHandler.ResponseExecuteCompleted();
							return;
						}

						// File is replaced only after BuildRestoreTree returns without throwing; a
						// failure exits early through the catch and keeps the earlier root.
						File = tempFile;
						// An empty list sends count 0 without a backupList argument, so the host
						// must check the count before reading the array.
						if (File.Children.Count == 0) {
								ResponseHandler.ResponseStart(ResponseType.eRestoreBackupComputerList, 0);
								ResponseHandler.ResponseSetIntArgument("count", File.Children.Count);
								ResponseHandler.ResponseExecute();
								ResponseHandler.ResponseExecuteCompleted();
						} else {
							String[] backupList;
							backupList = new String[File.Children.Count];
							int i = 0;
							// Each computer is encoded as four newline-terminated fields (ID,
							// ParentID, Name, Deleted); Deleted is a bool, so it is written as
							// True or False.
							foreach (RestoreUI.Common.File subFile in File.Children) {
								StringBuilder SB=new StringBuilder();
								SB.Append(subFile.ID);
								SB.Append("\n");
								SB.Append(subFile.ParentID);
								SB.Append("\n");
								SB.Append(subFile.Name);
								SB.Append("\n");
								SB.Append(subFile.Deleted);
								SB.Append("\n");
								backupList[i] = SB.ToString();
								i++;
							}
							ResponseHandler.ResponseStart(ResponseType.eRestoreBackupComputerList, 0);
							ResponseHandler.ResponseSetIntArgument("count", File.Children.Count);
							ResponseHandler.ResponseSetStringArrayArgument("backupList", backupList);
							ResponseHandler.ResponseExecute();
							ResponseHandler.ResponseExecuteCompleted();
						}
					}
				}

				/// <summary>
				/// Raised when restore Get backup computer directory listing.
				/// </summary>
				public void GetBackupComputerDirectoryListing(String directoryID)
				{
					File tempFile = null;

					try {
						// The identifier is echoed back in both the failure and the success reply,
						// so the host can match the reply to its request.
						Connector.BuildRestoreTree(directoryID, ref tempFile, ObjectType.Directory, false, true, null);
					} catch (Exception)
					{
						ResponseHandler.ResponseStart(ResponseType.eRestoreDirectoryListingFailed, 0);
						ResponseHandler.ResponseSetArgument("identifier", directoryID);
						ResponseHandler.ResponseExecute();
						ResponseHandler.ResponseExecuteCompleted();
						return;
					}
					
					String[] backupList = new String[tempFile.Children.Count];
					int i = 0;
					// Each entry is encoded as eleven newline-terminated fields in a fixed order;
					// the host splits on the newline and reads them by position, so the order must
					// not change.
					foreach (RestoreUI.Common.File subFile in tempFile.Children) {
						StringBuilder SB=new StringBuilder();
						SB.Append(subFile.ID);
						SB.Append("\n");
						SB.Append(subFile.ParentID);
						SB.Append("\n");
						SB.Append(subFile.Name);
						SB.Append("\n");
						SB.Append(subFile.Uploaded);
						SB.Append("\n");
						SB.Append(subFile.Type);
						SB.Append("\n");
						SB.Append(subFile.RowVersion);
						SB.Append("\n");
						SB.Append(subFile.Path);
						SB.Append("\n");
						SB.Append(subFile.TimeStamp);
						SB.Append("\n");
						SB.Append(subFile.Size);
						SB.Append("\n");
						SB.Append(subFile.Deleted);
						SB.Append("\n");
						SB.Append(subFile.DeletedDate);
						SB.Append("\n");
						backupList[i] = SB.ToString();
						i++;
					}
					ResponseHandler.ResponseStart(ResponseType.eRestoreDirectoryListing, 0);
					ResponseHandler.ResponseSetIntArgument("count", tempFile.Children.Count);
					ResponseHandler.ResponseSetStringArrayArgument("directoryList", backupList);
					ResponseHandler.ResponseSetArgument("identifier", directoryID);
					ResponseHandler.ResponseExecute();
					ResponseHandler.ResponseExecuteCompleted();
				}

				/// <summary>
				/// Raised when restore set show deleted.
				/// </summary>
				public void SetShowDeleted(bool value)
				{
					// Stored on the connector, so it affects later tree builds rather than any
					// listing already sent.
					Connector.ShowDeleted = value;
				}

				
				/// <summary>
				/// Starts the restore.
				/// </summary>
				///
				/// <param name="itemID">
				/// A <see cref="System.String"/>
				/// </param>
				/// <param name="backupName">
				/// A <see cref="System.String"/>
				/// </param>
				/// <param name="backupPath">
				/// A <see cref="System.String"/>
				/// </param>
				/// <param name="selectedFolderName">
				/// A <see cref="System.String"/>
				/// </param>
				///
				/// <param name="dataID">
				/// A <see cref="System.String"/>
				/// </param>
				/// <param name="deleted">
				/// A <see cref="System.Boolean"/>
				/// </param>
				/// <param name="uploaded">
				/// A <see cref="System.Boolean"/>
				/// </param>
				public void StartRestoreItem(String itemID, String backupName, String backupPath, String selectedFolderName, String dataID, bool deleted, bool uploaded)
				{
					// long.Parse runs outside the try below, so a non-numeric dataID throws
					// FormatException to the caller before any restore state is reset.
					File rawFile = new File() { ID = itemID, Name = backupName, Path = selectedFolderName, SelectedFolderName = selectedFolderName, DataID = long.Parse(dataID), Deleted = deleted, Uploaded = uploaded };
					// A deleted entry with DataID 0 gets the current time as its deleted date; the
					// inline comment ties DataID 0 to computer entries.
					if ((deleted) && (rawFile.DataID == 0L)) // setting a false deleted date for computers
					{
						rawFile.DeletedDate = DateTime.Now; // to prevent file restore failing on unknown date
					}
					// The report is reset and the set is cleared before the single item is added,
					// so the report and the download loop cover only this item.
					Reporter.Init();
					RestoreSet.ClearRestoreSet();
					RestoreSet.IncludePathForRestore(rawFile, selectedFolderName);
					FileProgress = new RMFileProgress();
					// Exceptions are logged and swallowed, so the caller only sees the outcome
					// through Reporter; End still runs in finally.
					try
					{
						FileProgress.Begin();
						StartFileRestore(FileProgress);
					}
					catch (Exception e)
					{
						Logging.LogNormal(e);
					}
					finally
					{
						if (FileProgress != null)
						{
							FileProgress.End();
						}
					}
					
					FileProgress = null;
				}
				
				private void StartFileRestore(IFileProgressCallback callback)
				{
					
					// Downloads each set entry in turn and checks for an abort before each one, so
					// a cancel stops the loop before the next file starts.
					foreach (RestoreObject restoreObject in RestoreSet.Values)
					{
						if (callback.IsAborting)
						{
							break;
						}

						Connector.GetFileDataByID(restoreObject.File, true, callback);
					}
				}


				/// <summary>
				/// Starts the restore.
				/// </summary>
				///
				/// <param name="itemID">
				/// A <see cref="System.String"/>
				/// </param>
				/// <param name="backupName">
				/// A <see cref="System.String"/>
				/// </param>
				/// <param name="backupPath">
				/// A <see cref="System.String"/>
				/// </param>
				/// <param name="selectedFolderName">
				/// A <see cref="System.String"/>
				/// </param>
				public void StartRestoreFolder(String itemID, String backupName, String backupPath, String selectedFolderName, int fileConflictMode, bool promptForErrors)
				{
					// Unlike StartRestoreItem, no DataID or deleted flags are set here, because
					// the folder's contents come from the remote tree built in ParseGardalia.
					File rawFile = new File() { ID = itemID, Name = backupName, Path = selectedFolderName, SelectedFolderName = selectedFolderName };
					Reporter.Init();
					RestoreSet.ClearRestoreSet();
					FolderProgress = new RMFolderProgress();
					IFolderProgressCallback callback = FolderProgress;
					FolderProgress.PromptOnFileSystemErrors = promptForErrors;
					FolderProgress.GardaliaFolderID = itemID;
					FolderProgress.OriginalPath = backupPath;
					FolderProgress.DefaultPath = selectedFolderName;
					FolderProgress.TargetRestorePath = selectedFolderName;

					// The integer from the host is cast straight to FileRestoreStatus; the value
					// stays in the field after this call and StartFolderRestore reads it for every
					// file.
					FileRestoreStrategy = (FileRestoreStatus) fileConflictMode;
					try
					{
						// Order matters: Begin, then ParseGardalia fills RestoreSet, then the
						// progress range is set, then the downloads run.
						callback.Begin();
						ParseGardalia(callback);

						// The range is set only after ParseGardalia has filled the set, because the
						// total is unknown before that.
						callback.SetRangeComplete(0, RestoreSet.TotalPathCount());
						StartFolderRestore(callback);
					}
					catch (Exception e)
					{
						Logging.LogNormal(e);
					}
					finally
					{
						if (callback != null)
						{
							callback.End();
						}
					}

					FolderProgress = null;
				}
				
				/// <summary>
				/// Parses the gardalia folder and retrieves the files into a local stack.
				/// </summary>
				/// <param name='Callback'>
				/// Callback. - IFolderProgressCallback
				/// </param>
				private void ParseGardalia(IFolderProgressCallback callback)
				{

					File Files = null;
					// Builds only the first level under the chosen folder; subdirectories are
					// fetched one at a time in the loop so the abort flag is checked between them.
					this.Connector.BuildRestoreTree(callback.GardaliaFolderID, ref Files, ObjectType.Directory, false, true, callback);

					foreach (File file in Files.Children)
					{
						if (callback.IsAborting)
						{
							break;
						}

						switch (file.Type)
						{
							// A top-level file maps to target plus separator plus name, e.g.
							// target /Users/a/Restore and name notes.txt give
							// /Users/a/Restore/notes.txt when the separator is a slash.
							case (short)ObjectType.File:
								RestoreSet.IncludePathForRestore(file, string.Format("{0}{1}{2}", callback.TargetRestorePath, RestoreUI.Common.DirectorySeparatorChar, file.Name));
								break;
				
							case (short)ObjectType.Directory:
								File Children = null;
								// Here the fourth argument is true, unlike the first-level call
								// above, and the result is walked by GenerateFileList under the
								// subfolder's local path.
								Connector.BuildRestoreTree(file.ID, ref Children, ObjectType.Directory, true, true, callback);
								GenerateFileList(callback, callback.TargetRestorePath + RestoreUI.Common.DirectorySeparatorChar + file.Name, Children);
								break;
						}
					}
					
				}
				
				
				/// <summary>
				/// Only forwards to ParseFiles with the same arguments.
				/// </summary>
				private void GenerateFileList(IRestoreProgress Callback, string Path, File Files)
				{
					ParseFiles(Callback, Path, Files);
				}
				
				/// <summary>
				/// Parses the files.
				/// </summary>
				/// <param name='Callback'>
				/// Callback.
				/// </param>
				/// <param name='Path'>
				/// Path.
				/// </param>
				/// <param name='Files'>
				/// Files.
				/// </param>
				private void ParseFiles(IRestoreProgress Callback, string Path, File Files)
				{

					// Recurses over a tree that is already built, with no further connector calls;
					// any entry whose type is not File is treated as a folder and walked under
					// Path plus its name.
					foreach (File file in Files.Children)
					{
						// An abort ends the current level; each enclosing call checks the same
						// flag before its next entry, so the whole walk stops soon after.
						if (Callback.IsAborting)
						{
							break;
						}
						
						if (file.Type == (short)ObjectType.File)
						{
							RestoreSet.IncludePathForRestore(file, string.Format("{0}{1}{2}", Path, RestoreUI.Common.DirectorySeparatorChar, file.Name));
						}
						else
						{
							ParseFiles(Callback, Path + RestoreUI.Common.DirectorySeparatorChar + file.Name, file);
						}
					}
				}
				
				
				/// <summary>
				/// Starts the folder restore.
				/// </summary>
				/// <param name='callback'>
				/// Callback.
				/// </param>
				private void StartFolderRestore(IFolderProgressCallback callback)
				{
					// Abort is set by an Abort answer in the conflict dialog; after that, every
					// remaining file that already exists locally is skipped without asking.
					bool Abort = false;
					// RetryOverride is set by a Retry answer; after that, every remaining file is
					// downloaded without checking whether it exists.
					bool RetryOverride = false;

					foreach (RestoreObject restoreObject in RestoreSet.Values)
					{
						
						if (callback.IsAborting)
						{
							// On cancel, every set entry with no log entry yet gets a Cancelled
							// entry, so the report lists each file that was not handled; this
							// scans the whole log once for each entry.
							foreach (RestoreObject cancelledObject in RestoreSet.Values)
							{
								bool found = false;
								foreach(LogEntry log in Reporter.LogEntries)
								{
								   if (log.ID == cancelledObject.ID)
									{
										found = true;
										break;
									}
								}
								
								if(found==false)
								{
								    Reporter.AddLogEntry(cancelledObject.ID, cancelledObject.File.FullName, "Cancelled", "Cancelled by user", cancelledObject.File.Size);		
								}
							}
							break;
						}
						
						// Progress moves forward before the overwrite decision, so skipped files
						// count toward completion just like downloaded ones.
						callback.IncrementComplete(1);

						// Always (or an earlier Retry) overwrites with no existence check;
						// otherwise only files already present locally go through the conflict
						// rules, and missing files are downloaded in the last branch.
						if ((RetryOverride) || (FileRestoreStrategy == FileRestoreStatus.Always))
						{
							Connector.GetFileDataByID(restoreObject.File, true, callback);
						}
						else if (System.IO.File.Exists(restoreObject.File.FullName))
						{
							if ((Abort) || (FileRestoreStrategy == FileRestoreStatus.Never))
							{
								Reporter.AddLogEntry(restoreObject.File.ID, restoreObject.File.FullName, "Skipped", "Local file already exists", 0L);
							}
							else if(FileRestoreStrategy == FileRestoreStatus.Newer)
							{
								FileInfo local = new FileInfo(restoreObject.File.FullName);
								// With Newer, the file is downloaded only when the local UTC write
								// time is earlier than the backup timestamp; an equal time counts
								// as up to date and is skipped.
								if(DateTime.Compare(local.LastWriteTimeUtc, restoreObject.File.TimeStamp) < 0)
								{
									Connector.GetFileDataByID(restoreObject.File, true, callback);
								}
								else
								{
									Reporter.AddLogEntry(restoreObject.File.ID, restoreObject.File.FullName, "Skipped", "Local file is more up to date", 0L);
								}
							}
							else
							{
								
								// Reached in prompt mode: the host is asked to show the conflict
								// dialog, and this thread then waits for HandleFileConflict to
								// signal the event.
								ResponseHandler.ResponseStart(ResponseType.eRestoreShowConflictGUI, 0);
								ResponseHandler.ResponseSetArgument("filename", restoreObject.File.FullName);
								ResponseHandler.ResponseExecute();
								ResponseHandler.ResponseExecuteCompleted();

							    // Block and wait for the collision
							    ConflictResetEvent.WaitOne();

							 	// Lets reset
								ConflictResetEvent.Reset();

								switch (ConflictResult)
							    {
							           case DialogResult.OK:
										Reporter.AddLogEntry(restoreObject.File.ID, restoreObject.File.FullName, "Skipped", "User skipped restore", 0L);
										break;
							
							           // Abort does not log the current file and does not stop the
							           // loop; files that don't exist locally are still downloaded
							           // afterwards.
							           case DialogResult.Abort:
										Abort = true;
										break;
							
							            case DialogResult.Yes:
							              Connector.GetFileDataByID(restoreObject.File, true, callback);
							              break;
									
									    case DialogResult.Retry:
										  Connector.GetFileDataByID(restoreObject.File, true,callback);
										  RetryOverride = true;
									      break;
										
										// Cancel returns at once without adding Cancelled entries
										// for the remaining files, unlike the IsAborting path
										// above.
										case DialogResult.Cancel:
											return ;
										
							           // None, Ignore and No land here: the file is neither
							           // downloaded nor logged.
							           default:
							           	break;
							    }
							}
						}
						else
						{
							Connector.GetFileDataByID(restoreObject.File, true, callback);
						}
					}
				}
				
				/// <summary>
				/// Must be called from a thread other than the blocked restore; the result is
				/// stored before Set so the woken thread reads the new answer. Example: 6 maps to
				/// Yes and overwrites the file.
				/// </summary>
				public void HandleFileConflict(int result)
				{
					ConflictResult = (DialogResult) result;
					
					ConflictResetEvent.Set();
				}

				/// <summary>
				/// Raised when restore Handle file error.
				/// </summary>
				public void HandleFileError(int result)
				{
					// Valid only while a folder restore is running, because FolderProgress is null
					// before and after one.
					FolderProgress.HandleFileError(result);
				}
				
				public int GetRestoreReportCount()
				{
					ArrayList LogEntries = Reporter.LogEntries;
					return LogEntries.Count;
				}
					
				/// <summary>
				/// Returns null for an index outside the log; otherwise five strings in the order
				/// path, status, size, message, timestamp.
				/// </summary>
				public String[] GetRestoreReportItemAtIndex(int i)
					{
					ArrayList LogEntries = Reporter.LogEntries;
					if ((i < 0) || (i >= LogEntries.Count)) 
						return null;
					LogEntry entry = (LogEntry) LogEntries[i];
					String[] standardlist = new String[5];
					standardlist[0] = entry.Path;
					standardlist[1] = entry.Status;
					standardlist[2] = entry.Size.ToString();
					standardlist[3] = entry.Message;
					standardlist[4] = entry.Timestamp.ToString();
						return standardlist;
				}
				
				
				public void HandleRestoreCancel(int fileMode)
					{
						// Mode 1 targets the single-item restore and any other value targets the
						// folder restore; only the folder case adds a cancellation line to the
						// report.
						if(fileMode==1)
						{
							FileProgress.IsAborting = true;
						}
						else
						{
							FolderProgress.IsAborting = true;
							Reporter.AddLogEntry(String.Empty, LocalisationManager.GetString("FolderProgress_FileNameNA"), LocalisationManager.GetString("Common_RestoreCancelled"), LocalisationManager.GetString("FolderProgress_CancelledByUser"), 0L);
						
						}
						// The connector is reset in both modes after the abort flag is set.
						Connector.Reset();
					}
					
					
				public void GetFileVersions(String itemID,String backupName,String backupPath)
					{
						File file = new File() { ID = itemID, Name = backupName, Path = backupPath };
						File allVersions = null;
						Connector.GetAllVersions(itemID, ref allVersions, false);
						// When there are no versions, count 0 is sent without a filelist, matching
						// how GetComputerList handles an empty reply.
						if (allVersions.Children.Count < 1)
						{
							ResponseHandler.ResponseStart(ResponseType.eRestoreFileVersions, 0);
							ResponseHandler.ResponseSetIntArgument("count", 0);
							ResponseHandler.ResponseSetArgument("identifier", itemID);
							ResponseHandler.ResponseExecute();
							ResponseHandler.ResponseExecuteCompleted();
						}
						else
						{
							String[] filelist = new String[allVersions.Children.Count];
							int i = 0;
							// Each version is encoded as thirteen newline-terminated fields: the
							// eleven directory-listing fields followed by VersionNumber and
							// DataID; StartRestoreItem later takes the DataID back as its dataID
							// string.
							foreach (RestoreUI.Common.File verFile in allVersions.Children)
							{
								StringBuilder SB = new StringBuilder();
								SB.Append(verFile.ID);
								SB.Append("\n");
								SB.Append(verFile.ParentID);
								SB.Append("\n");
								SB.Append(verFile.Name);
								SB.Append("\n");
								SB.Append(verFile.Uploaded);
								SB.Append("\n");
								SB.Append(verFile.Type);
								SB.Append("\n");
								SB.Append(verFile.RowVersion);
								SB.Append("\n");
								SB.Append(verFile.Path);
								SB.Append("\n");
								SB.Append(verFile.TimeStamp);
								SB.Append("\n");
								SB.Append(verFile.Size);
								SB.Append("\n");
								SB.Append(verFile.Deleted);
								SB.Append("\n");
								SB.Append(verFile.DeletedDate);
								SB.Append("\n");
								SB.Append(verFile.VersionNumber);
								SB.Append("\n");
								SB.Append(verFile.DataID);
								SB.Append("\n");
								filelist[i] = SB.ToString();
								i++;
							}
							ResponseHandler.ResponseStart(ResponseType.eRestoreFileVersions, 0);
							ResponseHandler.ResponseSetIntArgument("count", allVersions.Children.Count);
							ResponseHandler.ResponseSetStringArrayArgument("filelist", filelist);
							ResponseHandler.ResponseSetArgument("identifier", itemID);
							ResponseHandler.ResponseExecute();
							ResponseHandler.ResponseExecuteCompleted();
						}
					}
					
				public String GetRestoreReportStatistics()
					{
					   // Returns six newline-terminated values in a fixed order: restored count,
					   // not-restored count, error flag, elapsed time, cancelled flag and total
					   // bytes.
					   StringBuilder SB = new StringBuilder();
					   SB.Append(Reporter.FilesRestored.ToString());
					   SB.Append("\n");
					   SB.Append(Reporter.FilesNotRestored.ToString());
					   SB.Append("\n");
					   SB.Append(Reporter.HasErrors.ToString());
					   SB.Append("\n");
					   SB.Append(Reporter.GetTimeSpan().ToString());
					   SB.Append("\n");
					   SB.Append(Reporter.IsCancelled.ToString());
					   SB.Append("\n");
					   SB.Append(Reporter.TotalBytes.ToString());
					   SB.Append("\n");
						return SB.ToString();
					}					
			}
}
