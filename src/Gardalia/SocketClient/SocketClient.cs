#region Using Directives

using Gardalia.Communications;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Objects;

using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using OpenSSL.SSL;
using OpenSSL.X509;

#endregion

namespace Gardalia.SocketClient
{
	/// <summary>
	/// Typical use is to construct it with a server, set proxy and encryption options, call Send
	/// once per conversation and call Close to stop the monitor loop. Only Send takes _syncRoot;
	/// the other public methods and the monitor thread read and write the socket fields without it.
	/// </summary>
	public class SocketClient
	{
		#region Events
		
		/// <summary>
		/// Raised after a LoginSuccess reply in Login, with SendUnsafe as the delegate, so the
		/// handler can exchange further messages on the authenticated connection.
		/// </summary>
		public event AuthenticationCompleteEvent OnAuthenticationComplete;
		/// <summary>
		/// Invoked directly, without a null check, whenever no login override is set, so a handler
		/// must be attached before the server can ask for a login.
		/// </summary>
		public event AuthenticationRequiredEvent OnAuthenticationRequired;
		/// <summary>
		/// Raised with the server's reply for LoginFail, InvalidClientIdent or InvalidAccount,
		/// before the conversation is failed and the connection terminated.
		/// </summary>
		public event AuthenticationFailEvent OnAuthenticationFail;
		/// <summary>
		/// Receives each decrypted message whose code falls in ProcessResponse's control-command
		/// range; the conversation then goes on by resending the communication object's current
		/// message.
		/// </summary>
		public event ControlCommandEvent OnControlCommand;
        /// <summary>
        /// Raised when a connection succeeds after offline mode, from SetupSocket or from the
        /// monitor thread.
        /// </summary>
        public event EnteringOnlineModeEvent OnEnteringOnlineMode;
        /// <summary>
        /// Raised only on the transition into offline mode, not on every failed SetupSocket call.
        /// </summary>
        public event EnteringOfflineModeEvent OnEnteringOfflineMode;
		/// <summary>
		/// Raised in Send's finally block, so it fires for successful, failed and aborted
		/// conversations, but not when SetupSocket throws before the try block.
		/// </summary>
		public event ConversationCompleteEvent OnConversationComplete;
		/// <summary>
		/// Receives the new host from a ReconnectToHost reply, before the client reconnects to it.
		/// </summary>
		public event Action<string> OnHostUpdated;
        
		#endregion

		#region Constants

		/// <summary>
		/// Fallback used by ResolveServerAddress whenever the name is empty or cannot be resolved.
		/// </summary>
		private const string DefaultAppServerIPAddress = "203.0.113.10";
		
        /// <summary>
        /// Read size per chunk; Send, SendUnsafe and GetStream gather longer replies over several
        /// reads, while Handshake, SetAdditionalFeatures and the login methods read only once.
        /// </summary>
        private const int BUFFER_SIZE           = 1024;
        /// <summary>
        /// Limit on follow-up messages in one Send conversation; reaching it fails the conversation
        /// with MaximumStepsReached.
        /// </summary>
        private const int MAXIMUM_STEPS         = 30;
        /// <summary>
        /// The two ports act as the defaults of the two modes; the code swaps between them only
        /// when the current port is the other mode's default, so a custom port survives a mode
        /// change.
        /// </summary>
        private const int SSLPORT = 443;
        private const int GARDALIAPORT       = 50234;

		#endregion

		#region Inner Classes

		/// <summary>
		/// Carries one asynchronous read from the thread waiting on it to ReceiveCallback; a fresh
		/// instance is made for every read, so a late callback after a timed-out wait touches only
		/// its own state.
		/// </summary>
		public class SendState
		{
			/// <summary>
			/// Set by ReceiveCallback when EndRead or EndReceive throws; the waiting thread
			/// rethrows it.
			/// </summary>
			public Exception Error;
			public Socket Socket;
			public SslStream SecureSocket;
			/// <summary>
			/// Zero after completion means the peer closed the connection.
			/// </summary>
			public int Received = 0;
			public ManualResetEvent Event = new ManualResetEvent(false);
		}

		#endregion

		#region Private Members

		/// <summary>
		/// Kept as given and resolved again on every connect, so a changed DNS answer takes effect
		/// on reconnection.
		/// </summary>
		private string _hostNameOrIPAddress; // IP or hostname or Proxy IP
		/// <summary>
		/// Non-null only in SSL mode after PrepareSession; while set, every write and read goes
		/// through it instead of _clientSocket, and closing it also closes the socket it wraps.
		/// </summary>
		private SslStream _secureSocket;
		private Socket _clientSocket;
		/// <summary>
		/// Key material from Handshake; Encrypt and Decrypt apply _encryption only when both this
		/// and _iv are set, and both are cleared whenever a new connection is made.
		/// </summary>
		private string _passphrase;
		private byte[] _iv;
		private IEncryption _encryption;
        private bool _offlinemode;
		/// <summary>
		/// Failed connects counted by SetupSocket; reset on success, on giving up, on SSL fallback
		/// and by UpdateConnection.
		/// </summary>
		private int _connectionattempts;
		private Thread _monitorThread;
		/// <summary>
		/// One socket per data connection opened by GetStream; CloseDataPorts closes them and sets
		/// the array back to null.
		/// </summary>
		private Socket[] _datasockets;
		
		/// <summary>
		/// True makes ConnectSocket wait at most _connecttimeouts on an asynchronous connect; false
		/// uses a blocking Connect.
		/// </summary>
		private readonly bool _connecttimeout;
		
		private bool _disableofflinemonitor;
		private bool _forcenoidentcheck;
		/// <summary>
		/// Held for the whole of Send, so only one conversation runs at a time.
		/// </summary>
		private readonly object _syncRoot = new object();
		
		private ProxyType _proxyType;
		private string _proxyServer;
		private int _proxyPort;
		private string _proxyUsername;
		private string _proxyPassword;
		/// <summary>
		/// True makes GetStream connect data sockets to the IP the server supplies, when it
		/// supplies one; false always uses the control host.
		/// </summary>
		private bool _useserverip = true;
		
		/// <summary>
		/// Per-client throttle value that GetStream divides evenly across the data streams it
		/// opens.
		/// </summary>
		private long _throttlebytes = -1;
		private AdditionalFeatures _features = new AdditionalFeatures();
		/// <summary>
		/// True gives the control socket _transfertimeouts as its send and receive timeout.
		/// </summary>
		private readonly bool _transfertimeout = true;
		
		/// <summary>
		/// Cleared by Close; the monitor loop keeps retrying a socket that exists but is not
		/// connected only while this is true.
		/// </summary>
		private bool _running = true;
		/// <summary>
		/// Milliseconds: 360000 is six minutes for transfers and 30000 is thirty seconds for
		/// connects.
		/// </summary>
		private int _transfertimeouts = 360000;
		private int _connecttimeouts = 30000;
		/// <summary>
		/// Monitor back-off in milliseconds, starting at 5000 and reset to 5000 after a successful
		/// reconnect.
		/// </summary>
		private int _reconnectBackoffWaitMillisecs = 5000;
		/// <summary>
		/// Connect attempts per SetupSocket call before offline mode; exposed as ConnectAttempts.
		/// </summary>
		private int MAX_ATTEMPTS = 3;
		/// <summary>
		/// When set, used for every login in place of raising OnAuthenticationRequired.
		/// </summary>
		private LoginDetails _loginoverride;
		/// <summary>
		/// Identifier of the last data connection GetStream set up.
		/// </summary>
		private string _streamid;
		private int _port           = 0;
		/// <summary>
		/// Wait limit for the asynchronous receives in Send and SendUnsafe; 0 means wait without
		/// limit, which is what GetStream sets while data streams are open.
		/// </summary>
		private int _currentTransferTimeouts;
		private ConnectionMode _connectionMode       = ConnectionMode.GardaliaEncryption;
		/// <summary>
		/// MinValue means no SSL retry is scheduled; otherwise Send reconnects in SSL mode once
		/// this time has passed.
		/// </summary>
		private DateTime _sslModeRetry      = DateTime.MinValue;
		private bool _encryptTransfers;
		/// <summary>
		/// Set when EncryptTransfers changes the mode; Send then drops the current connection so
		/// the next one uses the new mode.
		/// </summary>
		private bool _refreshrequired;
		private bool _firstsetup            = true;

        #endregion

		#region Properties

		/// <summary>
		/// Changing the value switches the connection mode and flags a reconnect. Example:
		/// handshake mode on 50234 set to true moves to 443 in SSL mode; a custom port such as 6000
		/// stays as it is.
		/// </summary>
		public bool EncryptTransfers
		{
			get { return _encryptTransfers; }
			set
			{
				if (_encryptTransfers != value)
				{
			        // The port test reads the mode before it is reassigned below, so it sees the
			        // mode being left.
			        if (value && (_connectionMode == ConnectionMode.GardaliaEncryption && _port == GARDALIAPORT))
			            _port = SSLPORT;
			        else if (!value && (_connectionMode == ConnectionMode.SSLEncryption && _port == SSLPORT))
			            _port = GARDALIAPORT;

					_connectionMode = value ? ConnectionMode.SSLEncryption : ConnectionMode.GardaliaEncryption;
					_refreshrequired = true;
				}
                // Written even when unchanged; SetAdditionalFeatures sends this value to the
                // server.
                _encryptTransfers = value;
			}
		}

		public bool UseServerIP
		{
			get { return _useserverip; }
			set { _useserverip = value; }
		}
		
		public ProxyType ProxyType
		{
			get { return _proxyType; }
			set { _proxyType = value; }
		}

		public string ProxyServer
		{
			get { return _proxyServer; }
			set { _proxyServer = value; }
		}

		public int ProxyPort
		{
			get { return _proxyPort; }
			set { _proxyPort = value; }
		}

		public string ProxyUsername
		{
			get { return _proxyUsername; }
			set { _proxyUsername = value; }
		}

		public string ProxyPassword
		{
			get { return _proxyPassword; }
			set { _proxyPassword = value; }
		}

		public bool ForceNoIdentChecking
		{
			get { return _forcenoidentcheck; }
			set { _forcenoidentcheck = value; }
		}

		public bool DisableOfflineMonitor
		{
			get { return _disableofflinemonitor; }
			set { _disableofflinemonitor = value; }
		}
		
		/// <summary>
		/// Write-only; leaving it null keeps every message packed but unencrypted and makes
		/// PrepareSession skip the handshake.
		/// </summary>
		public IEncryption Encryption
		{
			set { _encryption = value; }
		}

		/// <summary>
		/// Setting this directly bypasses the online and offline events; EnsureOnline and
		/// SetupSocket read it to decide whether to start the monitor.
		/// </summary>
		public bool OfflineMode
		{
			get { return _offlinemode; }
			set { _offlinemode = value; }
		}

		/// <summary>
		/// Read by GetStream when it creates throttled data streams.
		/// </summary>
		public long ThrottleBytes
		{
			get { return _throttlebytes; }
			set { _throttlebytes = value; }
		}

		/// <summary>
		/// Applied to sockets by PrepareSession, ConnectSocket and CloseDataPorts when transfer
		/// timeouts are enabled.
		/// </summary>
		public int TransferTimeouts
		{
			get { return _transfertimeouts; }
			set { _transfertimeouts = value; }
		}

		public int ConnectTimeouts
		{
			get { return _connecttimeouts; }
			set { _connecttimeouts = value; }
		}

		public int ConnectAttempts
		{
			get { return MAX_ATTEMPTS; }
			set { MAX_ATTEMPTS = value; }
		}

		/// <summary>
		/// Updated by GetStream, so it reflects the last data connection opened.
		/// </summary>
		public string StreamId
		{
			get { return _streamid; }
		}
		
		#endregion

		#region Constructors

		/// <summary>
		/// Turns transfer timeouts on and connect timeouts off.
		/// </summary>
		public SocketClient(string ipAddress, int? port) :
			this(ipAddress, port, true, false)
		{
		}

		/// <summary>
		/// The timeout flags are fixed for the object's lifetime. SetServer runs while the mode
		/// still has its default, so a null port becomes 50234 and port 443 switches the client
		/// into SSL mode.
		/// </summary>
		public SocketClient(string ipAddress, int? port, bool transfertimeout, bool connecttimeout)
		{
			_transfertimeout = transfertimeout;
			_connecttimeout = connecttimeout;

			SetServer(ipAddress, port);
			_connectionattempts = 0;
		}

		#endregion
	
		#region Public Methods
		
		/// <summary>
		/// Returns true only when it acted on offline mode: either forcing the flag back to online
		/// when the monitor is disabled, or starting the monitor. It returns false when already
		/// online or when a monitor thread is still alive.
		/// </summary>
		public bool EnsureOnline()
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.EnsureOnline");
			
			if (!_offlinemode)
            {
                Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.EnsureOnline not marked as offline");
				return false;
            }

			if (_offlinemode && _monitorThread != null && _monitorThread.IsAlive)
			{
                Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.EnsureOnline offline but monitor already running");
				return false;
			}
			
			if (_disableofflinemonitor)
            {
                Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.EnsureOnline force online without starting the monitor");
				_offlinemode = false;
            }
			else
            {
                Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.EnsureOnline starting connection monitor");
                StartConnectionMonitor();
            }

			return true;
		}

		/// <summary>
		/// Attached to the communication object's OnResetTimeout during Send; the value also sets
		/// how long the asynchronous receive waits in Send and SendUnsafe last.
		/// </summary>
		public void ResetTimeouts(int timeout)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.ResetTimeouts");
			
			// reset timeout
			_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
			_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
			// Keeps the wait in the receive loops in step with the socket option just set.
			_currentTransferTimeouts = timeout;
		}

		/// <summary>
		/// Pass null to go back to asking OnAuthenticationRequired.
		/// </summary>
		public void SetLoginOverride(LoginDetails details)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.SetLoginOverride");
			_loginoverride = details;
		}

		/// <summary>
		/// Maps the requested port onto the current mode. With SSL mode, 50234 becomes 443; with
		/// handshake mode, 443 switches the mode to SSL; any other port is kept; null picks the
		/// mode's default. An existing connection is not touched, so the new server is used on the
		/// next reconnect.
		/// </summary>
		public void SetServer(string server, int? port)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.SetServer");
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, String.Format("Setting server to {0}:{1}", server, port));
			_hostNameOrIPAddress = server;
            
			if (port.HasValue)
			{
			    if (port.Value == GARDALIAPORT && _connectionMode == ConnectionMode.SSLEncryption)
			        _port = SSLPORT;
			    else if (port.Value == SSLPORT && _connectionMode == ConnectionMode.GardaliaEncryption)
			    {
			        _port = SSLPORT;
			        _connectionMode = ConnectionMode.SSLEncryption;
			    }
			    else
			        _port = port.Value;
			}
		    else
		        _port = _connectionMode == ConnectionMode.SSLEncryption
		            ? SSLPORT
		            : GARDALIAPORT;

			// Clears offline mode so that the next Send tries the new server straight away.
			_offlinemode = false;
		}

	    /// <summary>
	    /// Send and receive timeout in milliseconds that GetStream puts on every data socket.
	    /// </summary>
	    private const int SOCKET_SEND_RECEIVE_TIMEOUT = 60000;
		
		/// <summary>
		/// Returns without error when the first plain send is short or the peer closes the
		/// connection. Aborted and over-long conversations are reported through TransmissionFail
		/// and not rethrown, while I/O, socket, offline and other errors are rethrown after
		/// cleanup.
		/// </summary>
		public void Send(ICommunicationObject commobject)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Send");
			
			Mac.Logging.LogVerbose("SocketClient:Send: Begin...");

			string error = "";
			lock (_syncRoot)
			{
				// A pending refresh, or a scheduled SSL retry whose time has come, closes the
				// current connection so SetupSocket below makes a new one.
				if (_refreshrequired || (_sslModeRetry > DateTime.MinValue && DateTime.Now >= _sslModeRetry))
				{
					if (_secureSocket != null)
						_secureSocket.Close();
					else if (_clientSocket != null)
						_clientSocket.Close();
						
					// Goes back to SSL only when a retry was scheduled and the client is still in
					// the fallback mode; the fallback port 50234 becomes 443, while a custom port
					// is kept.
					if (_sslModeRetry > DateTime.MinValue && _connectionMode == ConnectionMode.GardaliaEncryption)
					{
						_connectionMode = ConnectionMode.SSLEncryption;
						_port = _port != GARDALIAPORT ? _port : SSLPORT;						
					}

					_sslModeRetry = DateTime.MinValue;
					_refreshrequired = false;
				}
				
				// Throws OfflineException when no connection can be made; that happens before the
				// try block, so no handlers are attached and OnConversationComplete is not raised.
				SetupSocket(true);

				try
                {
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Send Attaching Events");
					// These callbacks let the communication object reach this connection while the
					// conversation runs; the finally block removes each one again.
					commobject.OnGetAdditionalData += QuickSend;
					commobject.OnSendAdditionalData += GetStream;
					commobject.OnCloseDataPort += CloseDataPorts;
					commobject.OnGetInitVector += GetInitVector;
					commobject.OnGetPassPhrase += GetPassPhrase;
	                commobject.OnResetTimeout += ResetTimeouts;
	                commobject.OnUpdateConnection += UpdateConnection;

					// Must run before the first Encrypt so that the key material and negotiated
					// features are in place.
					PrepareSession();

					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Send Sendinging message");

					// send login, set passphrase, get challenge
					byte[] bytes = Encrypt(commobject.Message);
					SocketError socketError = SocketError.Success;
					
					if (_secureSocket != null)
						_secureSocket.Write(bytes, 0, bytes.Length);
					else
					{
						// A short send returns from inside the try block, so the finally block
						// still detaches the handlers and raises OnConversationComplete.
						if ( _clientSocket.Send(bytes, 0, bytes.Length, SocketFlags.None, out socketError) != bytes.Length)
						{
							Mac.Logging.LogVerbose("SocketClient:Send: Failed! Return code {0}", socketError);
                            return;
						}
					}

					// receive data from the host
					using (MemoryStream ms = new MemoryStream())
					{
						byte[] buffer           = new byte[BUFFER_SIZE];
						// -1 means the length prefix of the current reply has not been read yet.
						int length              = -1;
						int step                = 0;

						// loop as this could be part of a bigger transmission chain
						while (true)
						{
							int received = 0;
							try
							{
								SendState state = new SendState();
								state.Socket = _clientSocket;
								state.SecureSocket = _secureSocket;
								IAsyncResult result = null;
				
								// ReceiveCallback fills the state and sets its event; this thread
								// blocks on that event instead of on the socket.
								if (_secureSocket != null)
									result = _secureSocket.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ReceiveCallback), state);
								else
									result = _clientSocket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
									
								if (_currentTransferTimeouts > 0)
								{
									// A wait that runs out is turned into a SocketException with
									// the timeout error code that SetupSocket also checks for.
									if (!state.Event.WaitOne(_currentTransferTimeouts, false))
										throw new SocketException(10060);
								}
								else
									state.Event.WaitOne();
								
								if (state.Error != null)
									throw state.Error;
									
								received = state.Received;
							}
							catch (SocketException se)
							{
								Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError, "Error during SocketClient.Send\r\n" + se.ToString());
								throw;
							}
							
							// check for termination
							if (received == 0)
							{
								// A zero-byte read means the server closed the connection; the
								// conversation is failed as terminated and Send returns normally.
								Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Send Terminating connection as no data received");
								TerminateConnection(commobject);
								return;
							}

							// Framing: the first four bytes of a reply give its total length,
							// header included. Example: a 2500-byte reply arrives as reads of
							// 1024, 1024 and 452 bytes, and matches on the third. If the first
							// read is shorter than four bytes, length stays -1 and the next check
							// aborts the conversation.
							ms.Write(buffer, 0, received);

							// get length
							if (received >= 4 && length == -1)
								length = Common.BitConverter.ToInt32(buffer, 0);

							// check length
							if (ms.Length == length)
							{
								// Reset so that the next reply's first chunk supplies a fresh
								// length.
								length = -1;

								Message response;
								// True ends the conversation; false gives the next message to send
								// on the same connection.
								if (ProcessResponse(ms.ToArray(), commobject, out response))
								{
									break;
								}
								else
								{
									// loop to the next part of the chain
									bytes = Encrypt(response);
									// Clears the buffer for the next reply in the chain.
									ms.SetLength(0);

									// Counted before each follow-up is written, so the count
									// reaching 30 throws and at most 29 follow-ups go out.
									if ((++step) >= MAXIMUM_STEPS)
										throw new MaximumStepsReachedException();

									if (_secureSocket != null)
										_secureSocket.Write(bytes, 0, bytes.Length);
									else if (_clientSocket.Send(bytes, 0, bytes.Length, SocketFlags.None) != bytes.Length)
									{
										throw new TransmissionFailedException();
									}
								}
							}
							else if (ms.Length > length)
							{
								// More bytes than the prefix declared, for example two replies
								// arriving in one read, is treated as a broken transmission.
								throw new TransmissionAbortedException();
							}
						}
					}
				}
				catch (TransmissionAbortedException)
				{
                    // TerminateConnection reports the conversation failed a second time, as
                    // ConnectionTerminated, after this CommsError report.
                    Mac.Logging.LogVerbose("SocketClient:Send: TransmissionAbortedException!");
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Send Terminating connection due to TransmissionAbortedException");
					commobject.TransmissionFail(FailureReason.CommsError, string.Empty);
					TerminateConnection(commobject);
					return;
				}
				catch (MaximumStepsReachedException)
				{
                    Mac.Logging.LogVerbose("SocketClient:Send: MaximumStepsReachedException!");
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Send Terminating connection due to MaximumStepsReachedException");
					commobject.TransmissionFail(FailureReason.MaximumStepsReached, string.Empty);
					TerminateConnection(commobject);
				}
				catch (System.IO.IOException)
                {
					// The closed SSL stream is set to null here, so the next Send does not write
					// through it.
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Send Terminating connection due to IOException");

					// if the storage object catches this error and tries to send a message to terminate
					// the comms will fail as the socket is already dead, and give a false "OperationAborted" response.
					// This is corrected by detecting if wer rre dealing with a SSL socket that has already failed
					try
					{
					    if (_secureSocket != null)
					    {
							_secureSocket.Close();
					        _secureSocket = null;
                        }								
					}
					catch
					{}

					throw;
                }
				catch (SocketException se)
				{
					Mac.Logging.LogVerbose("SocketClient:Send: SocketException! {0}", se);
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Send Terminating connection due to SocketException");
                    // Dropping the socket makes the next SetupSocket connect again from scratch.
                    if (_clientSocket != null && _clientSocket.Connected)
					{
						_clientSocket.Close();
						_clientSocket.Dispose();
					}

					_clientSocket = null;
					
					throw;
				}
				catch (OfflineException)
				{
                    Mac.Logging.LogVerbose("SocketClient:Send: OfflineException!");
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Send Terminating connection due to OfflineException");
					throw;
				}
				catch (Exception ex)
				{
					Mac.Logging.LogError("SocketClient:Send: Exception! {0}", ex);
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError, "SocketClient.Send unexpected error\r\n" + ex.ToString());
					throw;
				}
				finally
				{
					{
						// Raised before the handlers are removed, so the event handler can still
						// use the communication object's callbacks.
						if (OnConversationComplete != null)
							OnConversationComplete(commobject);

						// detatch
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Send Detatching Events");
						commobject.OnGetAdditionalData -= QuickSend;
						commobject.OnSendAdditionalData -= GetStream;
						commobject.OnCloseDataPort -= CloseDataPorts;
						commobject.OnGetInitVector -= GetInitVector;
						commobject.OnGetPassPhrase -= GetPassPhrase;
		                commobject.OnResetTimeout -= ResetTimeouts;
		                commobject.OnUpdateConnection -= UpdateConnection;
					}
				}
			}
			
		    Mac.Logging.LogVerbose("SocketClient:Send: End");
        }

		/// <summary>
		/// Does nothing when there has never been a socket. In SSL mode only the stream is closed,
		/// because it owns the socket; a failed reconnect is ignored and leaves SetupSocket to
		/// replace the socket on the next Send.
		/// </summary>
		public void RefreshClient()
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.RefreshClient");
			
			if (_clientSocket == null)
				return;

			// close the connection
			if (_secureSocket != null)
			{
				_secureSocket.Close();
				_secureSocket = null;
			}
			else
			{
				_clientSocket.Close();
				_clientSocket.Dispose();
				_clientSocket = null;
			}

			// retry it
			try
			{
				_clientSocket = ConnectSocket();
				// A new connection starts without SSL; PrepareSession wraps it again when the mode
				// requires it.
				_secureSocket = null;
			}
			catch
			{}
		}

		/// <summary>
		/// Called before GetStream opens new data sockets and by the communication object when a
		/// transfer ends. Errors are ignored, and the array is cleared in every case.
		/// </summary>
		public void CloseDataPorts()
		{
			Trace.WriteLineIf( LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.CloseDataPorts" );

			if (_datasockets == null)
                return;

			try
			{
				foreach (Socket datasocket in _datasockets)
				{
					// Sockets that were never connected, or are already closed, are skipped rather
					// than shut down.
					if (datasocket == null || !datasocket.Connected)
						continue;

					try
					{
						datasocket.Shutdown(SocketShutdown.Both);
						datasocket.Close();
						datasocket.Dispose();
					}
					catch
					{}
				}

				// reset the main socket timeout
				if (_transfertimeout && _clientSocket != null)
                {
					// Puts back the control socket timeouts that GetStream set to zero while the
					// data streams were in use.
					_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, _transfertimeouts);
					_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, _transfertimeouts);
					_currentTransferTimeouts = _transfertimeouts;
				}
			}
			catch
			{}
			finally
			{
				_datasockets = null;
			}
		}

		#endregion Public Methods

		#region Callbacks
		
		/// <summary>
		/// Handed to the communication object so it can use the same key material as this
		/// connection.
		/// </summary>
		private string GetPassPhrase()
		{
			return _passphrase;
		}

		private byte[] GetInitVector()
		{
			return _iv;
		}

		#endregion Callbacks
		
		#region Private Methods

		/// <summary>
		/// Clearing _running stops the monitor's retry loop; in plain mode the closed socket stays
		/// in the field, and its Connected state makes SetupSocket reconnect.
		/// </summary>
		public void Close()
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Close");
			try
            {
				if (_secureSocket != null)
				{
					_secureSocket.Close();
					_secureSocket = null;
				}
				else if (_clientSocket != null && _clientSocket.Connected)
				{
					_clientSocket.Close();
					_clientSocket.Dispose();
				}
			}
			catch
			{}

			_running = false;
		}

		/// <summary>
		/// Runs on a ReconnectToHost reply and on the communication object's request. After a
		/// successful reconnect it clears the attempt count, key material and features so that
		/// PrepareSession handshakes and negotiates again with the new host.
		/// </summary>
		private void UpdateConnection(string ipAddress, int? port)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.UpdateConnection");
			
			SetServer(ipAddress, port);
			RefreshClient();

			if (_clientSocket != null && _clientSocket.Connected)
			{
				_connectionattempts = 0;
				_passphrase = null;
				_iv = null;
				_features = null;
				PrepareSession();
			}
		}

		/// <summary>
		/// Windows-only keep-alive setup; the option block is three 32-bit values: an enable flag
		/// of 1, the idle time before the first probe, and the interval between probes, both in
		/// milliseconds. With 30000 and 30000, probes start after 30 seconds idle and repeat every
		/// 30 seconds.
		/// </summary>
		private void SetTcpKeepAlive(Socket socket, uint keepaliveTime, uint keepaliveInterval)
		{
            //SetKeepAliveValues is unsupported in Mono
			if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
                return;
				
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.SetTcpKeepAlive");
			
			uint dummy = 0;
			byte[] inOptionValues = new byte[Marshal.SizeOf(dummy) * 3];
			Common.BitConverter.GetBytes((uint)1).CopyTo(inOptionValues, 0);
			Common.BitConverter.GetBytes((uint)keepaliveTime).CopyTo(inOptionValues, Marshal.SizeOf(dummy));
			Common.BitConverter.GetBytes((uint)keepaliveInterval).CopyTo(inOptionValues, Marshal.SizeOf(dummy) * 2);

			int ret = socket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
		}
		
		/// <summary>
		/// Acts only when the control socket is missing or not connected. It tries up to
		/// MAX_ATTEMPTS connects one second apart; on failure it clears the key material, enters
		/// offline mode and throws OfflineException with the last error. QuickSend passes false so
		/// that a failed retry does not start the monitor.
		/// </summary>
		private void SetupSocket(bool startMonitor)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.SetupSocket");

			string error = "";
			if (_clientSocket == null || !_clientSocket.Connected)
			{
				while (_connectionattempts < MAX_ATTEMPTS)
				{
					try
					{
                        Mac.Logging.LogVerbose("SocketClient:SetupSocket: Attempting connection...");
						_clientSocket = ConnectSocket();
						_secureSocket = null;

						// ConnectSocket can return a socket whose asynchronous connect has not
						// finished in time; such a socket counts as a failed attempt.
						if (_clientSocket != null && _clientSocket.Connected)
							break;

						throw new Exception("Socket not connected");
					}
					catch (SocketException se)
					{
						Mac.Logging.LogError("SocketClient:SetupSocket: SocketException! {0}", se);
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError, "SocketClient.SetupSocket exception during socket connect\r\n" + se.ToString());
						// Keeps only the last error, which becomes the OfflineException message.
						error = "Socket error: " + se.ErrorCode;
						
						// 10060 = Connection timed out, 10061 = Connection actively refused
						if (se.ErrorCode != 10060 && se.ErrorCode != 10061)
						{
							if (_clientSocket != null)
							{
								_clientSocket.Close();
								_clientSocket.Dispose();
							}
							_clientSocket = null;
						}
                        
						_connectionattempts++;

			            // SSL fallback: after MAX_ATTEMPTS failures on 443 the count restarts in
			            // handshake mode on 50234 and an SSL retry is scheduled an hour later.
			            // With 3 attempts, that gives up to 3 SSL tries followed by up to 3 plain
			            // tries before going offline.
			            if (_connectionattempts == MAX_ATTEMPTS && _connectionMode == ConnectionMode.SSLEncryption && _port == SSLPORT)
			            {
			                _connectionattempts = 0;
			                _connectionMode = ConnectionMode.GardaliaEncryption;
			                _port = GARDALIAPORT;

							_sslModeRetry = DateTime.Now.AddHours(1);
						}

						Thread.Sleep(1000);
					} 
					catch (Exception ex)
					{
						// Also handles the "Socket not connected" case raised above for a connect
						// that did not complete.
						Mac.Logging.LogError("SocketClient:SetupSocket: Exception! {0}", ex);
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError, "SocketClient.SetupSocket exception during socket connect\r\n" + ex.ToString());
						error = "Last exception: " + ex.ToString();
						if (_clientSocket != null)
						{
							_clientSocket.Close();
							_clientSocket.Dispose();
						}
						_connectionattempts++;

        		        if (_connectionattempts == MAX_ATTEMPTS && _connectionMode == ConnectionMode.SSLEncryption && _port == SSLPORT)
        		        {
        		            _connectionattempts = 0;
        		            _connectionMode = ConnectionMode.GardaliaEncryption;
        		            _port = GARDALIAPORT;

							_sslModeRetry = DateTime.Now.AddHours(1);
        		        }

						_connectionattempts++;

				        if (_connectionattempts == MAX_ATTEMPTS && _connectionMode == ConnectionMode.SSLEncryption && _port == SSLPORT)
				        {
				            _connectionattempts = 0;
				            _connectionMode = ConnectionMode.GardaliaEncryption;
				            _port = GARDALIAPORT;

							_sslModeRetry = DateTime.Now.AddHours(1);
						}

						Thread.Sleep(1000);
					}
				}
				
				if (_clientSocket == null || !_clientSocket.Connected)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.SetupSocket failed to connect socket, preparing offline monitor");
					_connectionattempts = 0;
					_iv = null;
					_passphrase = null;
					_features = null;

					// Events and monitor start happen only on the transition into offline mode;
					// later failures just throw again.
					if (!_offlinemode)
					{
						_offlinemode = true;
						if (OnEnteringOfflineMode != null)
                        {
                            Mac.Logging.LogVerbose("SocketClient:SetupSocket: OnEnteringOfflineMode...");
                            OnEnteringOfflineMode();
                        }

						if (!_disableofflinemonitor)
						{
							if (startMonitor)
							StartConnectionMonitor();
						}
					}

					throw new OfflineException(error);
				}
				
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.SetupSocket connected successfully");

				// A new connection must not reuse the old session's keys or features, so
				// PrepareSession handshakes and negotiates again.
				_connectionattempts = 0;
				_passphrase = null;
				_iv = null;
				_features = null;

				// if coming back from offline, signal that the host is online
				if (_offlinemode)
				{
					_offlinemode = false;
					if (OnEnteringOnlineMode != null)
						OnEnteringOnlineMode();
				}
			}
		
		    Mac.Logging.LogVerbose("SocketClient:SetupSocket: Connected");
		}

		/// <summary>
		/// Sets up a connected socket for messages in a fixed order: timeouts and keep-alive, then
		/// the handshake in handshake mode when encryption is set and keys are missing, then SSL
		/// wrapping in SSL mode, and last feature negotiation, which therefore runs already
		/// encrypted.
		/// </summary>
		private void PrepareSession()
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.PrepareSession");
			
			if (_transfertimeout)
            {
				_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, _transfertimeouts);
				_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, _transfertimeouts);
				_currentTransferTimeouts = _transfertimeouts;
			}

			_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
			
			// set pass phrase and initvector... only required if encrypting.
			if (_encryption != null)
				if (_iv == null || _passphrase == null)
				{
					if (_connectionMode == ConnectionMode.GardaliaEncryption)
						Handshake();
				}

			if (_connectionMode == ConnectionMode.SSLEncryption && _secureSocket == null)
            {
                // The endpoint passed on is the resolved server address as text, which goes into
                // the CONNECT request line and Host header.
                HandleWebProxy(_clientSocket, ResolveServerAddress(_hostNameOrIPAddress).ToString());

				// The NetworkStream owns the socket, so closing _secureSocket also closes
				// _clientSocket.
				_secureSocket = new SslStream(new NetworkStream(_clientSocket, true), false, this.RemoteValidationCallback);
				_secureSocket.AuthenticateAsClient("Example Backup Services");
				// The control channel sends a single byte 0x01 right after the TLS handshake; data
				// channels in GetStream send 0x02 followed by their identifier.
				_secureSocket.Write(new byte[] { 0x01 }, 0, 1);
			}
			
	        // Features are negotiated once per connection; SetupSocket and UpdateConnection set
	        // them back to null to force a new negotiation.
	        if (_features == null)
		        SetAdditionalFeatures();
		}

	    /// <summary>
	    /// Sends an HTTP CONNECT request for the endpoint on port 443, adding a Basic
	    /// Proxy-Authorization header of the UTF-8 "user:password" in Base64 only for a WEB proxy
	    /// with both values set. It then reads once, up to 500 bytes, and throws SocketException
	    /// unless the reply text contains "200".
	    /// </summary>
	    private void HandleWebProxy(Socket socket, string endpoint)
	    {
            StringBuilder sb = new StringBuilder();
	        sb.Append(string.Format("CONNECT {0}:443 HTTP/1.1\n", endpoint));
            if (_proxyType == ProxyType.WEB && !string.IsNullOrEmpty(_proxyUsername) && !string.IsNullOrEmpty(_proxyPassword))
            {
                byte[] temp = Encoding.UTF8.GetBytes(_proxyUsername + ":" + _proxyPassword);
                sb.AppendFormat("Proxy-Authorization:Basic {0}\n", Convert.ToBase64String(temp));
            }
            sb.Append(string.Format("Host: {0}\n", endpoint));
            sb.Append("Connection: keep-alive\n\n");

            byte[] connect = Encoding.ASCII.GetBytes(sb.ToString());

            socket.Send(connect);

	        byte[] connectResponse = new byte[500];
	        int read = socket.Receive(connectResponse);
	        string response = Encoding.ASCII.GetString(connectResponse);
	        if (response.IndexOf("200") < 0)
	            throw new SocketException();
	    }

		private Socket ConnectSocket()
		{
			return ConnectSocket(_hostNameOrIPAddress, _port);
		}

		/// <summary>
		/// SOCKS proxies connect through SocksProxy, with -1 passed for a disabled timeout. A
		/// direct connect goes to the proxy itself in SSL mode with a WEB proxy, because
		/// PrepareSession then sends the CONNECT request. The returned socket may still be
		/// unconnected, and every caller checks Connected.
		/// </summary>
		private Socket ConnectSocket(string address, int port)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, String.Format("SocketClient.ConnectSocket Connecting to {0}:{1}", address, port));

			Socket socket = null;
			
			if (_proxyType == ProxyType.SOCKS4 || _proxyType == ProxyType.SOCKS5)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.ConnectSocket Connecting via proxy " + _proxyServer);
				
				// Proxy connections use the resolved server address, so DNS lookup happens here
				// and not at the proxy.
				if(_proxyType == ProxyType.SOCKS4)
					socket = SocksProxy.ConnectToSocks4Proxy(_proxyServer, (ushort) _proxyPort, ResolveServerAddress(address), (ushort) port, _proxyUsername, "", !_transfertimeout ? -1 : _transfertimeouts, !_connecttimeout ? -1: _connecttimeouts);
				else if (_proxyType == ProxyType.SOCKS5)
					socket = SocksProxy.ConnectToSocks5Proxy(_proxyServer, (ushort) _proxyPort, ResolveServerAddress(address), (ushort) port, _proxyUsername, _proxyPassword, !_transfertimeout ? -1 : _transfertimeouts, !_connecttimeout ? -1: _connecttimeouts);
				else
					socket = null;
			}
			else
			{
				// create new socket
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

				if (_transfertimeout)
                {
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, _transfertimeouts);
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, _transfertimeouts);
					_currentTransferTimeouts = _transfertimeouts;
				}

				// Probes start after 30 seconds idle and repeat every 30 seconds; the call does
				// nothing on Unix and macOS.
				SetTcpKeepAlive(socket, 30000, 30000);

				IPEndPoint connectEndPoint = null;
				if (_connectionMode == ConnectionMode.SSLEncryption && _proxyType == ProxyType.WEB)
					connectEndPoint =
						new IPEndPoint(ResolveServerAddress(_proxyServer), _proxyPort);
				else
					connectEndPoint = new IPEndPoint(ResolveServerAddress(address), port);

				// Set before connecting, as the option only matters for binding the local address.
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
				
				if (_connecttimeout)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.ConnectSocket Performing async connect");
					
					// async connect
					IAsyncResult result = socket.BeginConnect(connectEndPoint, new AsyncCallback(SocketConnected), socket);
					// The result of the wait is not checked; after a timeout the socket is
					// returned unconnected and the caller counts it as a failed attempt.
					result.AsyncWaitHandle.WaitOne(_connecttimeouts, false);
				}
				else
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.ConnectSocket Performing sync connect");
					
					// sync connect
					socket.Connect(connectEndPoint);
				}
			}
			
			Mac.Facade.SocketSetSocketOptionNOSIGPIPE(socket);
			
			return socket;
		}

		/// <summary>
		/// An IP literal is returned without a DNS query; a host name gives the first address DNS
		/// returns. Empty input, lookup errors and an empty address list all give the default
		/// address.
		/// </summary>
		public static IPAddress ResolveServerAddress(string hostNameOrIPAddress)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, String.Format("SocketClient.ResolveServerAddress for {0}", hostNameOrIPAddress));

			if (string.IsNullOrEmpty(hostNameOrIPAddress))
				return IPAddress.Parse(DefaultAppServerIPAddress);

			IPAddress address;
			if (IPAddress.TryParse(hostNameOrIPAddress, out address))
				return address;

			// Note : this function should return quickly when resolving an IP address
			// otherwise lets use IPAddress.Parse to return a valid IPAddress object
			try
			{
				// return the first ip address
				IPHostEntry ipHostEntry = Dns.GetHostEntry(hostNameOrIPAddress);

				if (ipHostEntry.AddressList.Length > 0)
                {
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, String.Format("SocketClient.ResolveServerAddress {0}", ipHostEntry.AddressList[0]));
					return ipHostEntry.AddressList[0];
                }
			}
			catch (SocketException)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, String.Format("SocketClient.ResolveServerAddress returning default {0}", DefaultAppServerIPAddress));
                return IPAddress.Parse(DefaultAppServerIPAddress);
			}
			catch (ArgumentOutOfRangeException)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, String.Format("SocketClient.ResolveServerAddress returning default {0}", DefaultAppServerIPAddress));
                return IPAddress.Parse(DefaultAppServerIPAddress);
			}
			catch (ArgumentException)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, String.Format("SocketClient.ResolveServerAddress returning default {0}", DefaultAppServerIPAddress));
                return IPAddress.Parse(DefaultAppServerIPAddress);
			}		

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, String.Format("SocketClient.ResolveServerAddress returning default {0}", DefaultAppServerIPAddress));
			return IPAddress.Parse(DefaultAppServerIPAddress);
		}

		/// <summary>
		/// Finishes the asynchronous connect from ConnectSocket; a failure is only traced, leaving
		/// the socket unconnected for the caller to notice.
		/// </summary>
		private void SocketConnected(IAsyncResult result)
		{
			try
			{
				Socket socket = (Socket) result.AsyncState;
				socket.EndConnect(result);
			}
			catch (Exception ex)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.SocketConnected error during EndConnect\r\n" + ex.ToString());
			}
		}

		/// <summary>
		/// Does nothing while a monitor thread is alive; the thread runs in the background, so it
		/// does not keep the process alive.
		/// </summary>
		private void StartConnectionMonitor()
		{
			if (_monitorThread != null && _monitorThread.IsAlive)
				return;

			Mac.Logging.LogNormal("Starting connection monitor thread");

			// Set again here, as a previous Close may have cleared it.
			_running = true;
			_monitorThread = new Thread(ConnectionMonitorProc);
			_monitorThread.IsBackground	                                            = true;
			_monitorThread.Priority			                                        = ThreadPriority.BelowNormal;
			_monitorThread.Start();
		}

		/// <summary>
		/// Reconnect loop for offline mode. Any still-connected socket is dropped first, then
		/// connects are tried with a back-off that grows by five seconds per failure. On success it
		/// leaves offline mode, clears its thread field and raises OnEnteringOnlineMode.
		/// </summary>
		private void ConnectionMonitorProc()
		{
			Mac.Logging.LogNormal("Starting connection monitor");
			Mac.Facade.ThreadSetName("Socket Client Connection Monitor");

			try
			{
				if (_clientSocket != null && _clientSocket.Connected)
				{
					Mac.Logging.LogNormal("In connection monitor but socket is connected, disconnecting before reconnect attempt");
					try { _clientSocket.Close(); }
					catch
					{}
					_clientSocket = null;
				}

				// A null socket keeps the loop going even after Close; a socket that exists but is
				// not connected keeps it going only while _running is true.
				while (_clientSocket == null || (!_clientSocket.Connected && _running))
				{
					try
					{
						Mac.Logging.LogNormal("Trying to connect to " + _hostNameOrIPAddress + ":" + _port);
						_clientSocket = ConnectSocket();
						_secureSocket = null;

						if (_clientSocket != null && _clientSocket.Connected)
						{
							_offlinemode = false;

							_reconnectBackoffWaitMillisecs = 5000;
							break;
						}
						else
						{
							Thread.Sleep(_reconnectBackoffWaitMillisecs);
							// Back-off trace: waits of 5, 10, 15 … 55 seconds, then 60 seconds
							// from the twelfth failure on, since growth stops once the wait
							// reaches 60000.
							if (_reconnectBackoffWaitMillisecs < 60000)
								_reconnectBackoffWaitMillisecs += 5000;
						}
					}
					catch (SocketException se)
					{
						// Timeouts and refusals keep the socket object; any other socket error
						// closes it and sets the field to null before the wait.
						if (se.ErrorCode != 10060 && se.ErrorCode != 10061)
						{
							try { if (_clientSocket != null) _clientSocket.Close(); }
							catch (Exception ex)
							{
								Mac.Logging.LogError(
										"SocketClient:ConnectionMonitorProc:_clientSocket.Close() SocketException! {0}", ex);
							}
							finally { _clientSocket = null; }
						}
						Thread.Sleep(_reconnectBackoffWaitMillisecs);
						if (_reconnectBackoffWaitMillisecs < 60000)
							_reconnectBackoffWaitMillisecs += 5000;
					}
					catch (Exception ex)
					{
						Mac.Logging.LogError("SocketClient:ConnectionMonitorProc:_clientSocket.Close() Exception! {0}", ex);
						if (_clientSocket != null)
						{
							try { _clientSocket.Close(); }
							catch (Exception exc)
							{
								Mac.Logging.LogError(
										"SocketClient:ConnectionMonitorProc:_clientSocket.Close() Exception! {0}", exc);
							}
							finally { _clientSocket = null; }
						}
						Thread.Sleep(_reconnectBackoffWaitMillisecs);
						if (_reconnectBackoffWaitMillisecs < 60000)
							_reconnectBackoffWaitMillisecs += 5000;
					}
				}

				if (!_offlinemode)
				{
					Mac.Logging.LogNormal("Ending connection monitor thread as now online");

					// Cleared before the event, so a handler that calls EnsureOnline or
					// StartConnectionMonitor finds no live monitor thread.
					_monitorThread = null;
					if (OnEnteringOnlineMode != null)
						OnEnteringOnlineMode();
				}
				else
				{
					Mac.Logging.LogNormal("Ending connection monitor thread but still offline");
				}
			}
			catch (Exception ex)
			{
				Mac.Logging.LogError("SocketClient:ConnectionMonitorProc: Exception! {0}", ex);
			}
		}

		/// <summary>
		/// Decides how a conversation goes on after each complete reply: true ends it, while false
		/// returns in response the message Send should write next. Protocol switches, login
		/// requests and control commands all resend the communication object's current message.
		/// </summary>
		private bool ProcessResponse(byte[] buffer, ICommunicationObject commobject, out Message response)
		{
			response = null;
			Message msg = Decrypt(buffer);

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.ProcessResponse Received code " + msg.Code);

			// if i need to switch protocol, do it
			if (msg.Code == MessageCode.ConnectionModeNotSupported)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.ProcessResponse Switching protocol");
				
				// Moving from SSL to handshake mode also schedules an SSL retry an hour later;
				// moving to SSL does not schedule anything.
				if (_connectionMode == ConnectionMode.SSLEncryption)
				{
					_connectionMode = ConnectionMode.GardaliaEncryption;
					_port = GARDALIAPORT;
				    _sslModeRetry = DateTime.Now.AddHours(1);
				}
				else
				{
					_connectionMode = ConnectionMode.SSLEncryption;
					_port = SSLPORT;
				}
				
				// Closing the connection makes SetupSocket reconnect in the new mode.
				if (_secureSocket != null)
					_secureSocket.Close();
				else if (_clientSocket != null)
					_clientSocket.Close();
				
				SetupSocket(true);
				// SetupSocket cleared the keys and features, so this runs the handshake or SSL
				// wrapping for the new mode before the resend.
				PrepareSession();
				response = commobject.Message;
				return false;
			}
			else if (msg.Code == MessageCode.LoginRequired) // server is requesting login!
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.ProcessResponse Getting login details");

				LoginDetails loginDetails;
			    if (_loginoverride == null)
			        OnAuthenticationRequired(out loginDetails);
			    else
			        loginDetails = _loginoverride;

                Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.ProcessResponse Performing login");
				// Login throws on rejection and may move the client to another host, after which
				// the current message is resent there.
				Login(commobject, loginDetails);
				response = commobject.Message;
				return false;
			}
			else if (msg.Code == MessageCode.Disconnect)
			{
				// Sends the server a Disconnect in return and ends the conversation.
				TerminateConnection(commobject);
				return true;
			}
			else if ((int) msg.Code > 9999 && (int) msg.Code != 9999999)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.ProcessResponse Performing ControlCommand");
				if (OnControlCommand != null)
					OnControlCommand(msg);
				// The handler may not change the conversation; the reply to a control command is
				// the communication object's current message.
				response = commobject.Message;
				return false;
			}
			else if (commobject.TransmissionComplete(msg))
			{
				// The communication object decides whether this reply ends the conversation; if
				// not, its Message, which it may have updated, is sent next.
				return true;
			}
			else
			{
				response = commobject.Message;
				return false;
			}
		}

		/// <summary>
		/// Handshake-mode key exchange: sends an unencrypted Handshake message, reads one reply of
		/// at most BUFFER_SIZE bytes and requires the Handshake code. The handshake object then
		/// decrypts the first data item into the IV and passphrase used by Encrypt and Decrypt. A
		/// closed connection or any other code throws HandshakeException.
		/// </summary>
		private void Handshake()
		{
			if (_connectionMode == ConnectionMode.SSLEncryption)
				return;

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Handshake Creating Handshake object");
			using (Objects.Security.Handshake handshake = new Objects.Security.Handshake())
			{
				try
				{
					// get pass phrase and IV
					Message message = new Message(MessageCode.Handshake, new ITransmittable[] { handshake });

					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Handshake Sending Handshake object");
					// Packed without Encrypt, since no key material exists yet.
					byte[] bytes = message.Pack();
					_clientSocket.Send(bytes, 0, bytes.Length, SocketFlags.None);

					byte[] block	= new byte[BUFFER_SIZE];
					int length		= 0;
					// A single read: the reply must arrive in one chunk of at most BUFFER_SIZE
					// bytes.
					if ((length = _clientSocket.Receive(block, 0, block.Length, SocketFlags.None)) == 0)
						throw new HandshakeException();

					using (MemoryStream ms = new MemoryStream(block, 0, length))
					{
						message = new Message(ms.ToArray());
					}
					
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Handshake response " + message.Code);
					
					if (message.Code != MessageCode.Handshake)
						throw new HandshakeException();

					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Handshake setting private key");
					
					Objects.Security.KeyExchange key = new Objects.Security.KeyExchange(handshake.Decrypt(message.Data[0]));
					_iv = key.InitVector;
					_passphrase = key.PassPhrase;
				}
				catch (Exception ex)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError, "Error during SocketClient.Handshake\r\n" + ex.ToString());
					throw;
				}
			}
		}

		/// <summary>
		/// Sends this client's features, including the EncryptTransfers setting, and stores the
		/// server's answer. _features is reset to defaults first, so this request is packed with
		/// defaults. An empty reply or any other code leaves the defaults in place.
		/// </summary>
		private void SetAdditionalFeatures()
		{
			// always set features
			try
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Handshake sending additional features");
				_features = new AdditionalFeatures();
				// The first argument is fixed to true; the second carries the current
				// EncryptTransfers setting.
				AdditionalFeatures features = new AdditionalFeatures(true, _encryptTransfers);
				byte[] buffer = new byte[BUFFER_SIZE];
				int length = 0;
				Message message = new Message(MessageCode.SetAdditionalFeatures, new ITransmittable[] { features });
				byte[] temp = Encrypt(message);
				if (_secureSocket != null)
					_secureSocket.Write(temp, 0, temp.Length);
				else
					_clientSocket.Send(temp, 0, temp.Length, SocketFlags.None);

				if (_secureSocket != null)
					length = _secureSocket.Read(buffer, 0, buffer.Length);
				else
					length = _clientSocket.Receive(buffer, 0, buffer.Length, SocketFlags.None);
							
				if (length == 0)
					return;

				using (MemoryStream outms = new MemoryStream(buffer, 0, length))
				{
					message = Decrypt(outms.ToArray());
				}
				
				if (message.Code == MessageCode.AdditionalFeatures)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Handshake setting additional features");
					_features = new AdditionalFeatures(message.Data[0]);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError, "Error during SocketClient.SetAdditionalFeatures\r\n" + ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// Login used by QuickSend after reconnecting. It returns false for LoginFail,
		/// InvalidClientIdent or InvalidAccount without raising events, and throws
		/// TransmissionFailedException for any other non-success code, ReconnectToHost included.
		/// </summary>
		private bool PerformLogin(bool checkIdent)
		{
			LoginDetails loginDetails;
			if (_loginoverride == null)
			    OnAuthenticationRequired(out loginDetails);
			else
			    loginDetails = _loginoverride;

			// LoginNoIdent is used when the caller skips the ident check or ForceNoIdentChecking
			// is set.
			Message message = !checkIdent || _forcenoidentcheck ?
				new Message(MessageCode.LoginNoIdent, new ITransmittable[] { loginDetails }) :
				new Message(MessageCode.Login, new ITransmittable[] { loginDetails });					

			// check
			if (_encryption != null)
				if (_iv == null || _passphrase == null)
				{
					// In handshake mode with encryption configured, a login without key material
					// fails rather than sending credentials unencrypted.
					if (_connectionMode == ConnectionMode.GardaliaEncryption)
					{
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.PerformLogin failing as encryption not set");
						throw new AuthenticationException("Authentication failed");
					}
				}

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Login sending login details");
			byte[] bytes = Encrypt(message);
			if (_secureSocket != null)
				_secureSocket.Write(bytes, 0, bytes.Length);
			else
				_clientSocket.Send(bytes, 0, bytes.Length, SocketFlags.None); 

			byte[] buffer = new byte[BUFFER_SIZE];
			int length = 0;
			
			if (_secureSocket != null)
				length = _secureSocket.Read(buffer, 0, buffer.Length);
			else
				length = _clientSocket.Receive(buffer, 0, buffer.Length, SocketFlags.None);
				
			// A closed connection during login counts as a failed authentication.
			if (length == 0) 
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Login failing as not data received");
				throw new AuthenticationException("Authentication failed");
			}

			Message response;
			using (MemoryStream ms = new MemoryStream(buffer, 0, length))
			{
				response = Decrypt(ms.ToArray());
			}

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Login received code " + response.Code);

			if (response.Code == MessageCode.LoginFail ||
				response.Code == MessageCode.InvalidClientIdent ||
				response.Code == MessageCode.InvalidAccount)
			{
				return false;
			}
			else if (response.Code != MessageCode.LoginSuccess)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Login unexpected response");
				throw new TransmissionFailedException();				
			}

			return true;
		}

		/// <summary>
		/// Login used in the middle of a conversation. Rejection raises OnAuthenticationFail, fails
		/// the communication object, terminates the connection and throws AuthenticationException;
		/// a redirect moves to the new host; success raises OnAuthenticationComplete. Any other
		/// code throws TransmissionFailedException.
		/// </summary>
		private void Login(ICommunicationObject commobject, LoginDetails details)
		{
			// Requests for a new or reassigned client ident log in without an ident check, as does
			// ForceNoIdentChecking.
			Message message = commobject.Message.Code == MessageCode.GetNewClientIdent ||
				commobject.Message.Code == MessageCode.ReassignClient ||
				_forcenoidentcheck ?
				new Message(MessageCode.LoginNoIdent, new ITransmittable[] { details }) :
				new Message(MessageCode.Login, new ITransmittable[] { details });					

			// check
			if (_encryption != null)
				if (_iv == null || _passphrase == null)
				{
					if (_connectionMode == ConnectionMode.GardaliaEncryption)
					{
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Login failing as encryption not set");
						throw new AuthenticationException("Authentication failed");
					}
				}

			byte[] block = new byte[BUFFER_SIZE];
			int length = 0;

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Login sending login details");
			byte[] bytes = Encrypt(message);
			if (_secureSocket != null)
				_secureSocket.Write(bytes, 0, bytes.Length);
			else
				_clientSocket.Send(bytes, 0, bytes.Length, SocketFlags.None);
				
			if (_secureSocket != null)
				length = _secureSocket.Read(block, 0, block.Length);
			else
				length = _clientSocket.Receive(block, 0, block.Length, SocketFlags.None);

			if (length == 0) 
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceWarning, "SocketClient.Login failing as not data received");
				throw new AuthenticationException("Authentication failed");
			}

			Message response;
			using (MemoryStream ms = new MemoryStream(block, 0, length))
			{
				response = Decrypt(ms.ToArray());
			}

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.Login received code " + response.Code);

			if (response.Code == MessageCode.LoginFail ||
				response.Code == MessageCode.InvalidClientIdent ||
				response.Code == MessageCode.InvalidAccount)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Login processing failed authentication");
				if (OnAuthenticationFail != null)
					OnAuthenticationFail(response);

				commobject.TransmissionFail(FailureReason.LoginFail, string.Empty);
				// Passing null skips a second failure report, because TransmissionFail was already
				// called just above.
				TerminateConnection(null);
				throw new AuthenticationException("Authentication failed");
			}
			else if (response.Code == MessageCode.ReconnectToHost)
			{
				// The new host comes from the reply's first data item; UpdateConnection with a
				// null port picks the current mode's default port.
				StringWrapper hostnameIPAddress = new StringWrapper(response.Data[0]);
				
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Login reconnecting to new host " + hostnameIPAddress.Value);
				if (OnHostUpdated != null)
					OnHostUpdated(hostnameIPAddress.Value);

				UpdateConnection(hostnameIPAddress.Value, null);
			}
			else if (response.Code != MessageCode.LoginSuccess)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Login unexpected response");
				throw new TransmissionFailedException();				
			}
			else if (OnAuthenticationComplete != null)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Login processing authentication complete");
				OnAuthenticationComplete(new GetAdditionalDataDelegate(SendUnsafe));
			}
		}

		/// <summary>
		/// Packs with the negotiated features and encrypts only when an encryption object, IV and
		/// passphrase all exist. SSL mode never runs the handshake, so there messages are only
		/// packed, and the SSL stream protects them.
		/// </summary>
		private byte[] Encrypt(Message message)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Encrypt");
			
			if (_encryption == null || _iv == null || _passphrase == null)
				return message.Pack(_features);
			else
				return _encryption.Encrypt(
					message.Pack(_features),
					_passphrase,
					_iv);
		}

		/// <summary>
		/// Mirror of Encrypt; both sides must be in the same key state, or decoding the message
		/// fails.
		/// </summary>
		private Message Decrypt(byte[] data)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.Decrypt");
			
			if (_encryption == null || _iv == null || _passphrase == null)
				return new Message(data, _features);
			else
				return new Message(_encryption.Decrypt(
					data,
					_passphrase,
					_iv), _features);
		}

		/// <summary>
		/// Reports ConnectionTerminated when a communication object is given, then sends a
		/// Disconnect message and closes the connection. Socket errors are ignored, while other
		/// exceptions propagate. The fresh unconnected socket left in the field makes the next
		/// SetupSocket reconnect, and that also clears _secureSocket.
		/// </summary>
		private void TerminateConnection(ICommunicationObject commobject)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.TerminateConnection");
			
			// send terminate message if socket exists.. we don't want to send it to stop repeated periods of inactivity from breaking the socket
			try
			{
				if (commobject != null)
					commobject.TransmissionFail(FailureReason.ConnectionTerminated, string.Empty);

				Message message = new Message(MessageCode.Disconnect);
				byte[] bytes = Encrypt(message);
				if (_secureSocket != null)
				{
					_secureSocket.Write(bytes, 0, bytes.Length);
					_secureSocket.Close();
				}
				else
				{
					_clientSocket.Send(bytes);
					_clientSocket.Close();
				}
			}
			catch (SocketException)
			{
			}
			finally
			{
				_clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
			}
		}

		/// <summary>
		/// Sends one message and reads one length-prefixed reply on the current connection, with
		/// the same framing as Send. It takes no lock and does no reconnect, handshake or login; it
		/// returns null when a plain send is short, and treats a closed connection as an aborted
		/// transmission.
		/// </summary>
		private Message SendUnsafe(Message msg)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.SendUnsafe");
			
			try
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.SendUnsafe sending message");
				byte[] bytes = Encrypt(msg);
				if (_secureSocket != null)
					_secureSocket.Write(bytes, 0, bytes.Length);
				else if (_clientSocket.Send(bytes, 0, bytes.Length, SocketFlags.None) != bytes.Length)
					return null;

				byte[] buffer = new byte[BUFFER_SIZE];
				MemoryStream ms = new MemoryStream();
				Message response = null;
				int length = -1;

				while (true)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.SendUnsafe receiving message");
					SendState state = new SendState();
					state.SecureSocket = _secureSocket;
					state.Socket = _clientSocket;

					if (_secureSocket != null)
						_secureSocket.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ReceiveCallback), state);
					else
						_clientSocket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
						
					// The wait uses the current transfer timeout, so after GetStream sets it to
					// zero it waits without limit.
					if (_currentTransferTimeouts > 0)
					{
						if (!state.Event.WaitOne(_currentTransferTimeouts, false))
							throw new SocketException(10060);
					}
					else
						state.Event.WaitOne();
						
					if (state.Error != null)
						throw state.Error;
						
					int received = state.Received;

					if (received == 0)
						throw new TransmissionAbortedException();

					ms.Write(buffer, 0, received);

					// get length
					if (received >= 4 && length == -1)
						length = Common.BitConverter.ToInt32(buffer, 0);

					// The reply is complete when the buffered bytes match the prefix; extra bytes
					// abort, just as in Send.
					if (ms.Length == length)
					{
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.SendUnsafe decrypting response");
						response = Decrypt(ms.ToArray());
						break;
					}
					else if (ms.Length > length)
					{
						throw new TransmissionAbortedException();
					}
				}

				return response;
			}
			catch (TransmissionAbortedException)
			{
				throw;
			}
			catch (SocketException)
			{
				throw;
			}
		}

		/// <summary>
		/// Used as the communication object's OnGetAdditionalData. After an I/O or socket error it
		/// reconnects without starting the monitor, prepares the session, logs in with an ident
		/// check and retries once; a second failure propagates, and a rejected login throws
		/// AuthenticationException.
		/// </summary>
		private Message QuickSend(Message msg)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.QuickSend");
			
			try
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.QuickSend first attempt");
				return SendUnsafe(msg);
			}
			catch (System.IO.IOException)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.QuickSend first attempt failed, recreating socket");
				// Throws OfflineException when the reconnect fails, which ends the retry.
				SetupSocket(false);

				PrepareSession();
				if (!PerformLogin(true))
					throw new AuthenticationException("Authentication Failed");

				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.QuickSend second attempt");
				return SendUnsafe(msg);
			}
			catch (SocketException)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.QuickSend first attempt failed, recreating socket");
				SetupSocket(false);

				PrepareSession();
				if (!PerformLogin(true))
					throw new AuthenticationException("Authentication Failed");

				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.QuickSend second attempt");
				return SendUnsafe(msg);
			}
		}

		/// <summary>
		/// Asks the server for data connections and opens one stream per ConnectionDetails in the
		/// reply, returning null when the send is short or the reply is not DataConnection. Any
		/// existing data sockets are closed first. The reply is read with blocking reads limited by
		/// the socket timeouts, and the control socket's timeouts are set to zero before returning.
		/// </summary>
		private ThrottledStreamWrapper[] GetStream(Message msg, ReadMode mode)
		{
			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.GetStream");
			
			ThrottledStreamWrapper[] stream = null;

			// close any existing data streams
			CloseDataPorts();

			byte[] bytes = Encrypt(msg);

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.GetStream sending message");

			if (_secureSocket != null)
				_secureSocket.Write(bytes, 0, bytes.Length);
			else if (_clientSocket.Send(bytes, 0, bytes.Length, SocketFlags.None) != bytes.Length)
				return null;

			byte[] buffer = new byte[BUFFER_SIZE];
			MemoryStream ms = new MemoryStream();
			Message confirm = null;
			int length = -1;
			int received = 0;

			while (true)
			{
				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.GetStream receiving message");
				
				if (_secureSocket != null)
					received = _secureSocket.Read(buffer, 0, buffer.Length);
				else
					received = _clientSocket.Receive(buffer);
					
				// A zero-byte read before the prefix leaves length at -1, so the next check sees 0
				// > -1 and aborts rather than looping.
				ms.Write(buffer, 0, received);

				// get length
				if (received >= 4 && length == -1)
					length = Common.BitConverter.ToInt32(buffer, 0);

				if (ms.Length == length)
				{
					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.GetStream decrypting message");
					confirm = Decrypt(ms.ToArray());
					break;
				}
				else if (ms.Length > length)
				{
					throw new TransmissionAbortedException();
				}
			}

			Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.GetStream received code " + msg.Code);
			
			if (confirm != null && confirm.Code == MessageCode.DataConnection)
			{
				// Both arrays have one entry per data item, so index i of the returned streams
				// matches the data socket of the same index.
				stream = new ThrottledStreamWrapper[confirm.Data.Length];
				_datasockets = new Socket[confirm.Data.Length];

				Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, "SocketClient.GetStream creating streams");
				for (int i = 0; i < confirm.Data.Length; i++)
				{
					ConnectionDetails connectionDetails = new ConnectionDetails(confirm.Data[i]);

					Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, String.Format("SocketClient.GetStream connecting to {0}", !_useserverip ? _hostNameOrIPAddress + ":" + connectionDetails.Port :
						(connectionDetails.IP != string.Empty ? IPAddress.Parse(connectionDetails.IP).ToString() : _hostNameOrIPAddress) + ":" + connectionDetails.Port));
						
					// With UseServerIP and a non-empty IP in the details, that IP is used;
					// otherwise the control host is used.
					string address = !_useserverip ? _hostNameOrIPAddress : connectionDetails.IP != string.Empty ? IPAddress.Parse(connectionDetails.IP).ToString() : _hostNameOrIPAddress;
					IPAddress ip = ResolveServerAddress(address);

					// new connection
					_datasockets[i] = ConnectSocket(ip.ToString(), connectionDetails.Port);
					// Data sockets get a fixed 60-second timeout, whatever TransferTimeouts is set
					// to.
					_datasockets[i].SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, SOCKET_SEND_RECEIVE_TIMEOUT);
					_datasockets[i].SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, SOCKET_SEND_RECEIVE_TIMEOUT);
					LingerOption lingerOption = new LingerOption(false, 0);
					_datasockets[i].SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOption);

					// Overwritten on each pass, so StreamId ends up with the last connection's
					// identifier.
					_streamid = connectionDetails.Identifier;

					// if here, the data socket server is running SSL.. must connect and handshake
					if (connectionDetails.Port == SSLPORT)
					{
						Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.GetStream setting SSL");
                        
						// SSL data ports go through the same CONNECT exchange as the control
						// channel before the TLS handshake.
						HandleWebProxy(_datasockets[i], ip.ToString());
                        
						SslStream ssl = new SslStream(new NetworkStream(_datasockets[i], true), false, this.RemoteValidationCallback);
						ssl.AuthenticateAsClient("Example Backup Services");

						// Throttle per stream is the floor of ThrottleBytes divided by the socket
						// count: 1000 over 3 sockets gives 333, while the default -1 stays -1 for
						// any count, as floor(-0.5) is -1.
						stream[i] = new ThrottledStreamWrapper(ssl, (long) Math.Floor((Double) _throttlebytes / _datasockets.Length));

						ssl.Write (new byte[]{0x02}, 0, 1);

						byte[] id = System.Text.Encoding.ASCII.GetBytes(connectionDetails.Identifier);
						ssl.Write(id, 0, id.Length);
					}
					else
					{
						// On a non-SSL port the identifier goes out in plain text first; TLS
						// starts afterwards only when the negotiated features ask for encrypted
						// transfers.
						_datasockets[i].Send(System.Text.Encoding.ASCII.GetBytes(connectionDetails.Identifier));
						// if here, the data socket server is NOT running SSL.. must connect and handshake if required
						if (_features.EncryptTransfers)
						{
							Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "SocketClient.GetStream setting SSL");
						
							SslStream ssl = new SslStream(new NetworkStream(_datasockets[i], true), false, this.RemoteValidationCallback);
							ssl.AuthenticateAsClient("Example Backup Services");
							stream[i] = new ThrottledStreamWrapper(ssl, (long) Math.Floor((Double) _throttlebytes / _datasockets.Length));
						}
						else
							stream[i] = new ThrottledStreamWrapper(new NetworkStream(_datasockets[i], true), (long) Math.Floor((Double) _throttlebytes / _datasockets.Length));
					}
				}
			}
			else
				return null;

			// reset timeouts
			_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 0);
			// Zero removes the control socket's timeouts while the data streams are in use;
			// CloseDataPorts puts them back.
			_clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 0);
			_currentTransferTimeouts = 0;

			return stream;
		}
					
		private bool RemoteValidationCallback(object sender, X509Certificate certificate, X509Chain chain, int depth, OpenSSL.X509.VerifyResult result)
		{
			// ignore cert validation
			return true;
		}

		/// <summary>
		/// Runs on an I/O completion thread. It stores the byte count or the exception in the
		/// read's own SendState and then sets its event, which wakes the thread waiting in Send or
		/// SendUnsafe.
		/// </summary>
		private void ReceiveCallback(IAsyncResult result)
		{
			SendState state = result.AsyncState as SendState;
			try
			{
				if (state.SecureSocket != null)
					state.Received = state.SecureSocket.EndRead(result);
				else
					state.Received = state.Socket.EndReceive(result);

				state.Event.Set();
			}
			catch (Exception ex)
			{
				try
				{
					// The exception is stored for the waiting thread to rethrow, so failures show
					// up in the sending thread rather than here.
					state.Error = ex;
					state.Event.Set();
				}
				catch (Exception)
				{}
			}
		}
		
		#endregion

		/// <summary>
		/// Handshake mode pairs with keys from Handshake on port 50234 by default; SSL mode pairs
		/// with a TLS stream on port 443.
		/// </summary>
		public enum ConnectionMode
		{
			GardaliaEncryption = 0,
			SSLEncryption = 1
		}
	} // public class SocketClient
}
