/*
 * Runs a data migration and answers the runner's lookups against the server. DoMigration creates a
 * MacMigrator for the configured drive and a SQLDataMigrator runner, subscribes to the runner's
 * events, links the two, and then blocks on the migrator's dialog. While the dialog runs,
 * runner_OnGetFileByInfo opens one SocketClient on first use and sends a GetFileInfo request for
 * each lookup. runner_OnComplete copies the runner's RunIntegrity and Finished values into this
 * object's properties. _migrator is only set during DoMigration, so HandleMigratorEvent forwards
 * events only during that window.
 */
using System;
using Gardalia.Factory.Metadata.SQLite;
using Gardalia.Interfaces;
using Gardalia.Mac;
using Gardalia.Communications;
using Gardalia.Objects;
using Gardalia.SocketClient;
using Gardalia.Localisation;
namespace LanveVan
{
	/// <summary>
	/// Handles GIA's for the migration
	/// </summary>
	internal class MigrationHandler
	{
		#region Private variables
		private IConfiguration config;
		private SocketClient client;
		private MacMigrator _migrator;
		private SQLDataMigrator _runner;
		private readonly LocalisationManager localisationManager;
		private IFilesystemTools _tools;
		#endregion
		
		#region Properties
		/// <summary>
		/// Get/Set if RunIntegrity
		/// </summary>
		public bool RunIntegrity { get; private set; }
		/// <summary>
		/// Get/Set whether data migration was successful
		/// </summary>
		public bool Success { get; private set; }
		#endregion
		
		#region Constructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="tools"></param>
		/// <param name="config"></param>
		/// <param name="localisationManager"></param>
		public MigrationHandler(IFilesystemTools tools, IConfiguration config, LocalisationManager localisationManager)
		{
			this.config = config;
			this.localisationManager = localisationManager;
			_tools = tools;
		}
		#endregion
		
		#region Event Handler
		/// <summary>
		/// Handles migration event
		/// </summary>
		/// <param name="e"></param>
		public void HandleMigratorEvent(int e)
		{
			// Outside DoMigration _migrator is null, so any events that arrive then are dropped.
			if(_migrator != null)
				_migrator.HandleEvent(e);
		}
		#endregion
		
		#region Migrator
		/// <summary>
		/// Runs the data migration
		/// </summary>
		/// <returns></returns>
		public bool DoMigration()
		{
			try
			{
				Logging.LogNormal("MigrationHandler:DoMigration: Begin...");
				
				Logging.LogVerbose("MigrationHandler:DoMigration: Creating MacMigrator...");
				
				_migrator = new MacMigrator(config.DriveLetter);
				
				Logging.LogVerbose("MigrationHandler:DoMigration: Creating SQLDataMigrator...");
				
				_runner = new SQLDataMigrator(_tools, config, _migrator, localisationManager);
				_runner.OnGetFileByInfo += runner_OnGetFileByInfo;
				_runner.OnComplete += runner_OnComplete;
				// The runner and migrator hold references to each other, so this link must be made
				// before ShowDialog starts the migration.
				_migrator.SetRunner(_runner);
				
				Logging.LogVerbose("MigrationHandler:DoMigration: Showing dialog...");
				
				bool result = _migrator.ShowDialog();
				
				// If the runner asked for an integrity run and the dialog returned true, but
				// Success is still false, the factory's IsFileMeta flag is set.
				if(_runner.RunIntegrity)
				{
					if(result && !Success)
						Gardalia.Factory.Factory.IsFileMeta = true;
				}
				
				// On a false result, an eUpdateMigratorGUI response with int argument "type" = 2
				// is sent through ResponseHandler in the order start, set argument, execute,
				// completed.
				if(!result)
				{
					Logging.LogVerbose("MigrationHandler:DoMigration: Updating migrator GUI...");
					
					_migrator = null;
					
					ResponseHandler.ResponseStart(ResponseType.eUpdateMigratorGUI, 0);
					ResponseHandler.ResponseSetIntArgument("type", 2);
					ResponseHandler.ResponseExecute();
					ResponseHandler.ResponseExecuteCompleted();
					
					return result;
				}
				
				_migrator = null;
				
				Logging.LogNormal("MigrationHandler:DoMigration: End ({0})", result);
				
				return result;
			}
			catch(Exception)
			{
				throw;
			}
		}
		
		private void runner_OnComplete(bool obj)
		{
			RunIntegrity = _runner.RunIntegrity;
			Success = _runner.Finished;
			
			// This uses _migrator, which DoMigration clears once ShowDialog returns, so completion
			// is expected while the dialog is still showing.
			_migrator.SetComplete(obj, _runner.RunIntegrity);
		}
		
		private File[] runner_OnGetFileByInfo(string parentId, string name)
		{
			if(client == null)
			{
				// A configured port of -1 or lower falls back to 50234. For example, -1 gives
				// 50234 and 8080 stays 8080. The client is kept and reused for every later lookup.
				client = new SocketClient(config.ServerAddress, config.ServerPort <= -1 ? 50234 : config.ServerPort);
				client.OnAuthenticationRequired += client_OnAuthenticationRequired;
			}
			
			GetFileInfo getter = new GetFileInfo(parentId, name);
			client.Send(getter);

			// Files starts as an empty array, so the caller gets an empty array, not null, unless
			// a FileDetails reply was processed.
			return getter.Files;
		}

		private void client_OnAuthenticationRequired(out LoginDetails logindetails)
		{
			// New credentials are built from the configuration each time the server asks for
			// authentication.
			logindetails = new LoginDetails(config.Username, config.Password, config.ClientIdent);
		}
		#endregion
		
		#region Structs
		/// <summary>
		/// Request object sent through SocketClient, which collects the files that the server
		/// reports for a parent id and name.
		/// </summary>
		internal class GetFileInfo : ICommunicationObject
		{
			private string parentid;
			private string name;


			public File[] Files { get; set; }
			
			/// <summary>
			/// ..ctor
			/// </summary>
			/// <param name="parentid"></param>
			/// <param name="name"></param>
			public GetFileInfo(string parentid, string name)
			{
				this.parentid = parentid;
				this.name = name;

				Files = new File[0];
			}
			
			#region ICommunicationObject implementation
			public event GetAdditionalDataDelegate OnGetAdditionalData;
			public event DetailRetrievedDelegate OnDetailsRetrieved;
			public event SendAdditionalDataDelegate OnSendAdditionalData;
			public event GetPassPhraseDelegate OnGetPassPhrase;
			public event GetInitVectorDelegate OnGetInitVector;
			public event CloseDataPortDelegate OnCloseDataPort;
			public event ResetSocketTimeoutDelegate OnResetTimeout;
			public event UpdateConnectionDetails OnUpdateConnection;
			/// <summary>
			/// A new message is built on every read, with the GetFileDetails code and a single
			/// FileId made from parentid and name with the flag false.
			/// </summary>
			public Message Message { get { return new Message(MessageCode.GetFileDetails, new ITransmittable[] { new FileId(parentid, name, false) }); } }
			public string UniqueIdentifier { get { return string.Empty; } }
			public string DisplayName { get { return string.Empty; } }
			public SyncDirection Direction
			{
				get { return SyncDirection.Information; }
			}
			/// <summary>
			/// Only a FileDetails reply replaces Files, adding one File for each data element. Any
			/// other code leaves Files unchanged, and the method always returns true.
			/// </summary>
			public bool TransmissionComplete(Message msg)
			{
				switch(msg.Code)
				{
					case MessageCode.FileDetails:
						System.Collections.Generic.List<File> files = new System.Collections.Generic.List<File>();
						for(int i = 0; i < msg.Data.Length; i ++) files.Add(new File(msg.Data[i]));
							Files = files.ToArray();
						break;
					default:
						break;
				}
				return true;
			}
			public void TransmissionFail(FailureReason reason, string message)
			{
			}
			#endregion
		}
		#endregion
	}
}
