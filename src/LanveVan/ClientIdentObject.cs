/*
 * Asks the service whether this machine may connect, then records the answer for a waiting caller.
 * The Message property builds the request: a plain ident, or, when a takeover client was given, a
 * request that carries that client ahead of this one. TransmissionComplete or TransmissionFail
 * stores the outcome in fields and signals Event. After that, Error, Client, TooManyClients and
 * ExistingClients hold the result.
 */
using Gardalia.SocketClient;
using Gardalia.Communications;
using Gardalia.Objects;
using Gardalia.Objects.Threading;
using Gardalia.Interfaces;

namespace LanveVan
{
	using Client = Gardalia.Objects.Client;

	/// <summary>
	/// This class sends a message out to the service
	/// with the clients name and sees if it is allowed.
	/// </summary>
	public class ClientIdentObject: ICommunicationObject, ILogName, Gardalia.Communications.ICommunicationObjectInfo
	{
		private const string LOGNAME="ClientIdentObject";

		string						_computerIdentifier;
		string						_clientname;
		Client[]					_clients;
		Client						_client;
		bool						_toomanyclients=false;
		Client						_takeoverident=null;
		/// <summary>
		/// Starts true, so Error reports failure until a reply has been handled successfully.
		/// </summary>
		bool						_error=true;
		WaitObject					_event;

		public Client[] ExistingClients { get { return _clients; } }
		public bool TooManyClients { get { return _toomanyclients; } }
		public WaitObject Event { get { return _event; } }
		public Client Client { get { return _client; } }
		public bool Error { get { return _error; } }

		public event DetailRetrievedDelegate OnDetailsRetrieved;
		public event ResetSocketTimeoutDelegate OnResetTimeout;
		public event UpdateConnectionDetails OnUpdateConnection;
		public event GetAdditionalDataDelegate OnGetAdditionalData;
		public event SendAdditionalDataDelegate OnSendAdditionalData;
		public event CloseDataPortDelegate OnCloseDataPort;
		public event GetPassPhraseDelegate OnGetPassPhrase;
		public event GetInitVectorDelegate OnGetInitVector;

		public ClientIdentObject(string machinename, string ComputerIdentifier, Client takeoverident)
		{
			_clientname = machinename;
			_takeoverident = takeoverident;

			_computerIdentifier = ComputerIdentifier;
			_event = new WaitObject(false);
		}

		public Message Message
		{
			get 
			{ 
				// With no takeover client the request holds only this machine's Client; otherwise
				// the takeover client comes first, followed by this machine's.
				if(_takeoverident == null)
					return new Message(
						MessageCode.ClientIdent,
						new ITransmittable[]
							{
								new Client(_clientname){CompIdent = _computerIdentifier}
							});
				else
					return new Message(
						MessageCode.WillFileSync,
						new ITransmittable[]
							{
								_takeoverident, 
								new Client(_clientname){CompIdent = _computerIdentifier}
							});
				
			}
		}

		public bool TransmissionComplete(Message msg)
		{
			// Cleared up front so results from an earlier reply never survive a new one;
			// _toomanyclients is not cleared here.
			_client = null;
			_error = true;
			
			try
			{
				switch(msg.Code)
				{
					case MessageCode.ClientIdent:
						// Only the first data item is read, and _error becomes false only after it
						// parses, so a throw leaves the error set.
						_client = new Client(msg.Data[0]);
						_error = false;
						break;
					
					case MessageCode.TooManyClients:
						_toomanyclients = true;
						_error = false;
						// One Client per data item, kept in the order received.
						_clients = new Client[msg.Data.Length];
						for(int i=0; i<msg.Data.Length; i++)
						{
							_clients[i] = new Client(msg.Data[i]);
						}
						break;
					
					default:
						_error = true;
						break;
				}
			}
			finally
			{
				// Signalled in finally so a waiter wakes even if parsing throws; the exception
				// still reaches the caller.
				_event.Set();
			}

			return true;
		}

		public void TransmissionFail(FailureReason reason, string message)
		{
			_error = true;
			// A failed transmission also releases the waiter, with Error true.
			_event.Set();
		}

		public SyncDirection Direction
		{
			get { return SyncDirection.Information; }
		}

		public string DisplayName
		{
			get
			{
				return null;
			}
		}

		public string UniqueIdentifier
		{
			get
			{
				return "";
			}
		}

		public string LogName
		{
			get { return LOGNAME; }
		}

		private void DummyFunc()
		{
			if (OnGetAdditionalData != null)
			{ }
			if (OnSendAdditionalData != null)
			{ }
			if (OnCloseDataPort != null)
			{ }
			if (OnGetPassPhrase != null)
			{ }
			if (OnGetInitVector != null)
			{ }
			if (OnDetailsRetrieved != null)
			{ }
		}
	}
}
