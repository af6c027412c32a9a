using System;
using System.Net;
using System.Net.Sockets;

using System.Diagnostics;
using System.Drawing;
using System.Timers;
using System.Runtime.CompilerServices;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;

namespace Evletia.CommLib.TelnetLib
{
	/// <summary>
	/// This enum is used to specify the log file mode.
	/// </summary>
	public enum LogFileMode {Append, Overwrite};

	/// <summary>
	/// Wrapper class to simplify the use of making telnet connections.
	/// Currently only performs option negotiation for the Echo and
	/// Suppress Go Aheads options.
	/// </summary>
	public class Telnet : System.ComponentModel.Component, IDisposable
	{
		private const int Win32_SocketNotConnected_ErrorCode = 10057;
		private byte[]                  rcvBuffer = new byte[32767];
		private string                  serverWelcomeText = "";
		private bool                    connectingSynchronously = false;
		private bool                    optionNegotiationEnabled = true;
		private ConnectionState         connectionState = ConnectionState.Disconnected;
		private ReceivedDataHandler     onReceiveHandler;
		private OptionNegotiationHandler onOptionNegotiationHandler;
		private ConnectionStatusHandler onConnectionStatusChanged;
		private AsyncCallback           sndCallbackProc;
		private AsyncCallback           rcvCallbackProc;
		private AsyncCallback           connectCallbackProc;
		private int                     hostPort = 0;
        private int						commandTimeout;
		private int                     connectTimeout;
		private string[]                endTokens;
        private string                  lastReceivedData;
		private string                  hostAddress;
		private string                  welcomeTextEndToken;

		private bool	                enableKeepAliveTimer;
		private bool	                wasConnected = false;
		private bool                    loggingEnabled;

		private IPEndPoint              endpoint;
		private Socket                  telnetSocket;
		private OptionsProcessor        optionProc;
		private System.Timers.Timer     keepAliveTimer;
		private ManualResetEvent        dataReceivedEvent;
		private ManualResetEvent        dataSentEvent;
		private ManualResetEvent        connectEvent;
		private ManualResetEvent        welcomeTextEvent;
		
		private StreamWriter            logFile;
		private DateTime                connectStart;

		private Regex                   rgxWelcome;

		// AsyncSend locks this, not the instance, which Send holds while it waits for the reply.
		private object                  sendLock = new object();
		// The log is written from the receive and the sending threads, one line at a time.
		private object                  logLock = new object();
		// While Send waits for a reply, the receive thread adds each chunk to lastReceivedData
		// and Send takes it, both under this lock.
		private object                  receiveLock = new object();
		private bool                    awaitingReply;

		/// <summary>
		/// Occurs when new data arrives.
		/// </summary>
		public event ReceivedDataHandler OnReceive
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add    
			{
				onReceiveHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove 
			{ 
				onReceiveHandler -= value; 
			}
		}

		/// <summary>
		/// Occurs when options are received or sent.
		/// </summary>
		public event OptionNegotiationHandler OnOptionNegotiation
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add    
			{
				onOptionNegotiationHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove 
			{ 
				onOptionNegotiationHandler -= value; 
			}
		}

		/// <summary>
		/// Occurs when the connection state has changed.
		/// </summary>
		public event ConnectionStatusHandler OnConnectionStatusChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add    
			{
				onConnectionStatusChanged += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove 
			{ 
				onConnectionStatusChanged -= value; 
			}
		}

		/// <summary>
		/// Initializes the telnet client with its default options and timeouts (in milliseconds)
		/// </summary>
		public Telnet()
		{
			WelcomeTextEndToken = "\n";
			optionProc = new OptionsProcessor();
			// The client offers window size, the server is expected to suppress go-aheads, and the
			// default window is 80 by 80.
			optionProc.ClientOptions = SupportsOptions.WindowSize;
			optionProc.ServerOptions = SupportsOptions.SuppressGoAheads;
            optionProc.SetWindowSize(80,80);
			
			keepAliveTimer = new System.Timers.Timer(30000);
			keepAliveTimer.Elapsed += new ElapsedEventHandler(KeepAliveTimer_Elapsed);
			enableKeepAliveTimer = false;

			loggingEnabled = false;

			dataReceivedEvent = new ManualResetEvent(false);
			dataSentEvent     = new ManualResetEvent(false);
			connectEvent      = new ManualResetEvent(false);
			welcomeTextEvent  = new ManualResetEvent(false);

			lastReceivedData = "";
			
			commandTimeout = 10000;
			connectTimeout = 20000; // 20 second default connection timeout

			sndCallbackProc     = new AsyncCallback(SendCallback);
			rcvCallbackProc     = new AsyncCallback(ReceiveCallback);
			connectCallbackProc = new AsyncCallback(ConnectCallback);
			
			SetConnectionState(ConnectionState.Disconnected);
		}

		/// <summary>
		/// Gets the connection state.
		/// </summary>
		public ConnectionState ConnectionState
		{
			get
			{
				// Reading this property can raise a state-change event when the socket is null.
				if (telnetSocket == null)
					SetConnectionState(ConnectionState.Disconnected);
				return connectionState;
			}
		}

		/// <summary>
		/// Gets the text sent when the connection is initially opened
		/// </summary>
		public string ServerWelcomeText
		{
			get{return serverWelcomeText;}
		}

		/// <summary>
		/// Gets/sets the welcome text end token which(by default is a new line, \n) is used as a way of
		/// knowing when the connection is established
		/// </summary>
		public string WelcomeTextEndToken
		{
			get{return welcomeTextEndToken;}
			set
			{
				welcomeTextEndToken = value;
				// The token is compiled as a regular expression, not matched as literal text.
				rgxWelcome = new Regex(welcomeTextEndToken);
			}
		}

		/// <summary>
		/// Gets/sets whether or not the Telnet class should automatically iterpret subnegotiation options (character echo, and suppress go aheads) and respond accordingly
		/// </summary>
		public bool OptionNegotiationEnabled
		{
			get{return optionNegotiationEnabled;}
			set{optionNegotiationEnabled = value;}
		}

		/// <summary>
		/// Gets/sets the connect time out (in milliseconds) associated with making a connection with the server
		/// </summary>
		public int ConnectTimeout
		{
			get{return connectTimeout;}
			set{connectTimeout = value;}
		}
		
		/// <summary>
		/// Gets the options supported by the client
		/// </summary>
		public SupportsOptions ClientOptions
		{
			get{return optionProc.ClientOptions;}
			set{optionProc.ClientOptions = value;}
		}
		
		/// <summary>
		/// Gets the options sopported by the server
		/// </summary>
		public SupportsOptions ServerOptions
		{
			get{return optionProc.ServerOptions;}
			set{optionProc.ServerOptions = value;}
		}
		
		/// <summary>
		/// Gets the port open on the remote address
		/// </summary>
		public int Port
		{
			get{return hostPort;}
		}

		/// <summary>
		/// Gets the remote address
		/// </summary>
		public string RemoteAddress
		{
			get{return hostAddress;}
		}
		
		/// <summary>
		/// Returns whether or not the client socket is connected
		/// </summary>
		public bool IsConnected
		{
			get{return (telnetSocket != null && connectionState == ConnectionState.Connected && telnetSocket.Connected);}
		}
		
		/// <summary>
		/// Gets/sets the command timeout
		/// </summary>
		public int CommandTimeout
		{
			get
			{
                return commandTimeout;
			}
			set
			{
                commandTimeout = value;
			}
		}

        /// <summary>
		/// Gets/sets the token that ends a command
		/// </summary>
		public string[] CommandEndTokens
		{
			get
			{
                return endTokens;
			}
			set
			{
                endTokens = value;
			}
		}

		/// <summary>
		/// Gets/sets the keep alive property. Sets the timer to send and check keep alive
		/// messages to the server to make sure connection is still open.
		/// </summary>
		public bool KeepAlive
		{
			get
			{
				return enableKeepAliveTimer;
			}
			set
			{
				enableKeepAliveTimer = value;
			}
		}
	
		/// <summary>
		/// Setup logging, send/rcvd data over the telant stream
		/// </summary>
		/// <param name="filename">Path filename of log file</param>
		/// <param name="logFileMode">Mode the log file is accessed</param>
		public void EnableLogging(string filename, LogFileMode logFileMode)
		{
			lock(logLock)
			{
				if (loggingEnabled == true)
					DisableLogging();
				
				loggingEnabled = true;

				// A logging session already open is closed first, so only one StreamWriter is open at
				// a time.
				logFile = new StreamWriter(filename, logFileMode == LogFileMode.Append);
			}
		}

        /// <summary>
        /// Checks to see if we are logging data.
        /// </summary>
        /// <returns>true if logging.</returns>
        public bool IsLogging()
        {
            return loggingEnabled; 
        }

        /// <summary>
		/// Stop logging send/rvd data, and close log file
		/// </summary>
		public void DisableLogging()
		{
			lock(logLock)
			{
				if (loggingEnabled == true)
				{
					loggingEnabled = false;
					logFile.Flush();
					logFile.Close();
				}
			}
		}
		
		/// <summary>
		/// Make a telnet connection with server at port 23, non-blocking
		/// </summary>
		/// <param name="address">IP address or Host name</param>
		public void AsyncConnect(string address)
		{
			Connect(address, 23, false);
		}

		/// <summary>
		/// Make a telnet connection with server at specified port, non-blocking
		/// </summary>
		/// <param name="address">IP address or Host name</param>
		/// <param name="port">port</param>
		public void AsyncConnect(string address, int port)
		{
			Connect(address, port, false);
		}

		/// <summary>
		/// Make a telnet connection with server at port 23, blocking
		/// </summary>
		/// <param name="address">IP address or Host name</param>
		public void Connect(string address)
		{
			Connect(address, 23, true);
		}

		/// <summary>
		/// Make a telnet connection with server at a specified port, blocking
		/// </summary>
		/// <param name="address">IP address or Host name</param>
		/// <param name="port">Port the server is listening on</param>
		public void Connect(string address, int port)
		{
			Connect(address, port, true);
		}

		/// <summary>
		/// Connect to Server 
		/// </summary>
		/// <param name="address">Address of Server</param>
		/// <param name="port">Port to connect to</param>
		/// <param name="syncConnect">Indicate wether or not this should be synchronous</param>
		private void Connect(string address, int port, bool syncConnect)
		{
			// Connecting while not Disconnected does nothing and gives no error.
			if (ConnectionState == ConnectionState.Disconnected)
			{
				connectingSynchronously = syncConnect;
				hostAddress = address;
				hostPort    = port;
				wasConnected = false;
                serverWelcomeText = "";

				try
				{
					IPAddress ip = Common.ResolveHostAddress(hostAddress);

					connectStart = DateTime.Now;
					
					telnetSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					
					SetConnectionState(ConnectionState.Connecting);

					endpoint = new IPEndPoint(ip, port);

					// Non-blocking is set before BeginConnect; a blocking connect is built by
					// waiting on connectEvent instead.
					telnetSocket.Blocking = false;
					connectEvent.Reset();
					telnetSocket.BeginConnect(endpoint, connectCallbackProc, telnetSocket);

					// On timeout the socket still connecting is closed, so a later Connect starts afresh.
					if (connectingSynchronously && !connectEvent.WaitOne(connectTimeout, false))
					{
						telnetSocket.Close();
						telnetSocket = null;
						SetConnectionState(ConnectionState.Disconnected);
						throw new ConnectionErrorException("Connect: Timed out!");
					}
					if (connectingSynchronously && connectionState != ConnectionState.Connected)
						throw new ConnectionErrorException("Connect: Failed [" + hostAddress + "/" + hostPort.ToString() + "]");
				}
				catch (SocketException ex)
				{
					ReportError("Error Connecting [" +	hostAddress + "/" + hostPort.ToString() + "]", ex);
				}
			}
		}

		/// <summary>
		/// Closes the connection and releases the component
		/// </summary>
	 	public void Dispose()
	 	{
			Close();
			keepAliveTimer.Close();
	 		base.Dispose();
	 	}

		/// <summary>
		/// Sends data without waiting for the response, use this with OnDataReceive Event
		/// to process responses
		/// </summary>
		/// <param name="data">Data send to the server</param>
		public void AsyncSend(string data)
		{
			lock(sendLock)
			{
				if (this.ConnectionState != ConnectionState.Disconnected && data != null)
				{
					try
					{
						// The keep-alive timer is paused while sending so a NOP cannot be sent in
						// the middle of this command.
						if (KeepAlive) 
							keepAliveTimer.Stop();

						// Each char becomes one byte; Convert.ToByte throws OverflowException for
						// any char above 255, so only Latin-1 text can be sent.
						Byte[] byteData = new Byte[data.Length];
						for (int i=0; i < data.Length; i++)
							byteData[i] = Convert.ToByte(data[i]);

						telnetSocket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, sndCallbackProc, telnetSocket);

						if (loggingEnabled)
							LogDataSnd(data);

						if (KeepAlive) 
							keepAliveTimer.Start();
					}
					catch (SocketException ex)
					{
						ReportError("Error sending data", ex);
					}
				}
				else
				{
					// Sending while Disconnected, or sending null, closes the link and throws.
					Close();
					throw new ConnectionErrorException("Send failed");
				}
			}
		}

		/// <summary>
		/// Send data then waits for the response form the server
		/// </summary>
		/// <param name="data">Data send to the server</param>
		/// <returns>The response string from the server</returns>
		public string Send(string data)
		{
			return (Send(data, CommandEndTokens, CommandTimeout));
		}

        /// <summary>
        /// Send data then waits for the response form the server
        /// </summary>
        /// <param name="data">Data send to the server</param>
        /// <param name="endTokens">Pattern(s) to deternime when the response was received</param>
        /// <param name="commandTimeout">Amount of time to wait</param>
        /// <returns>The response string from the server</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public string Send(string data, string[] endTokens, int commandTimeout) 
        {
            bool endFound = false;
            string tLastReceivedData = "";
            string returnData = null;
            
            // Both events are reset before sending so that a signal from an earlier command cannot
            // end this wait early.
            dataSentEvent.Reset();
            dataReceivedEvent.Reset();
            lock(receiveLock)
            {
                lastReceivedData = "";
                awaitingReply = true;
            }
            
            AsyncSend(data);
            
            // wait for the data to be sent
            if (!dataSentEvent.WaitOne(commandTimeout, false))
                throw new ConnectionErrorException("Send: Sending Data Timed Out");
            
            DateTime timeout = DateTime.Now;
            timeout = timeout.AddMilliseconds(commandTimeout);
            
            while (endFound == false)
            {
                // Waits are measured against one deadline, so all the chunks of a reply share a
                // single commandTimeout budget rather than getting one each.
                int waitTime = (int)timeout.Subtract(DateTime.Now).TotalMilliseconds;
                
                if (waitTime <= 0)
                    break;
                
                bool eventReceived = dataReceivedEvent.WaitOne(waitTime, false);
                dataReceivedEvent.Reset();

                if (!eventReceived)
                    break;
                
                // Takes all the chunks received since the last take and clears the shared field.
                lock(receiveLock)
                {
                    tLastReceivedData = lastReceivedData;
                    lastReceivedData = "";
                }
                
                // The whole reply so far is scanned, so an end token split across two receives is
                // matched.
                int endIndex = ScanForEndTokens(returnData + tLastReceivedData, endTokens);
                if (endIndex >= 0)
                {
                    // Text after the token is dropped; returnData starts null, and null plus a
                    // string yields that string.
                    returnData = (returnData + tLastReceivedData).Substring(0, endIndex);
                    endFound = true;
                }
                else
                    returnData += tLastReceivedData;
                
                Thread.Sleep(0);
            }
            
            lock(receiveLock)
                awaitingReply = false;

            // TimeoutException carries the partial reply, which is null if nothing arrived at all.
            if (!endFound)
                throw new TimeoutException(hostAddress, hostPort, data, commandTimeout, returnData);
            
            return returnData;
        }

        /// <summary>
		/// Closes the connection
		/// </summary>
		public void Disconnect()
		{
			Close();
			
			// The status event fires only if a connection ever finished, and it reports the state
			// read after Close.
			if (onConnectionStatusChanged != null && wasConnected == true)
				onConnectionStatusChanged(this, new ConnectionStatusEventArgs(ConnectionState));
		}
		
		/// <summary>
		/// Sets the size of the term NAWS (Negotiate About Window Size)
		/// </summary>
		/// <param name="width">Columns</param>
		/// <param name="height">Rows</param>
		public void SetWindowSize(int width, int height)
		{
			optionProc.SetWindowSize(width, height);
		}

		/// <summary>
		/// Sets the window size
		/// </summary>
		/// <param name="windowSize">Size of view area</param>
		public void SetWindowSize(Size windowSize)
		{
			optionProc.SetWindowSize(windowSize);
		}

		/// <summary>
		/// Gets the size of the window
		/// </summary>
		/// <returns>Returns the view area size in a Size structure</returns>
		public Size GetWindowSize()
		{
			return optionProc.GetWindowSize();
		}
	
		/// <summary>
		/// Reconnect to the same address and port
		/// </summary>
		/// 
		public void Reconnect()
		{
			Disconnect();
			Connect(RemoteAddress, Port);
		}
		
		/// <summary>
		/// Logs data sent to the server
		/// </summary>
		/// <param name="data">The data to write to log file</param>
		private void LogDataSnd(string data)
		{
			LogData(data, DataDirection.Send);
		}
		
		/// <summary>
		/// Logs data received from the server
		/// </summary>
		/// <param name="data">The data to write to log file</param>
		private void LogDataRcv(string data)
		{
			LogData(data, DataDirection.Receive);
		}
		
		/// <summary>
		/// Logs the data to the specified log file
		/// </summary>
		/// <param name="data">The data to write to log file</param>
		/// <param name="dataDirection">The direction the data was sent</param>
		private void LogData(string data, DataDirection dataDirection)
		{
			lock(logLock)
			{
				if (loggingEnabled)
				{
					DateTime dt = DateTime.Now;
					string dirTag = dataDirection == DataDirection.Send ? " --->" : " <---";
					logFile.WriteLine("[" + dt.ToLongTimeString() + "]" + dirTag + data);
				}
			}
		}

		/// <summary>
		/// Keep alive timer called periodically to send a keep alive message
		/// to the server
		/// </summary>
		/// <param name="sender">Object generating event</param>
		/// <param name="e">Event Args</param>
		private void KeepAliveTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Sends IAC NOP, a telnet command that does nothing, to keep the link busy; the 30000
			// ms interval is set in the constructor.
			AsyncSend(optionProc.CreateOptionString(new OptionChars[] {OptionChars.IAC, OptionChars.NOP}));
		}

		/// <summary>
		/// Connect Callback
		/// </summary>
		/// <param name="ar">State]</param>
		private void ConnectCallback(IAsyncResult ar)
		{
            welcomeTextEvent.Reset();
			Socket tSocket = (Socket)ar.AsyncState;

			// A failed connect goes back to Disconnected, and a blocking Connect then throws; a
			// socket that a timed-out Connect has given up leaves a later connection alone.
			if (!tSocket.Connected)
			{
				tSocket.Close();
				if (telnetSocket != null && tSocket != telnetSocket)
					return;
				telnetSocket = null;
				SetConnectionState(ConnectionState.Disconnected);
				connectEvent.Set();
				return;
			}
			tSocket.BeginReceive(rcvBuffer, 0, rcvBuffer.Length, SocketFlags.None, rcvCallbackProc, tSocket);
            
            // A blocking connect holds this callback thread until the welcome token matches, using
            // what is left of connectTimeout minus 100 ms, so connectEvent is set only after that.
            if (connectingSynchronously)
            {
                // milliseconds since connectStart
                Int32 span = (Int32)((DateTime.Now.Subtract(connectStart)).Ticks / TimeSpan.TicksPerMillisecond);
                span = connectTimeout - span - 100;
                if (span > 0)
                    welcomeTextEvent.WaitOne(span, false);
            }

			// State becomes Connected only after the welcome wait, which lets ReceiveCallback
			// gather welcome text while it is still Connecting, and before connectEvent, so a
			// blocking Connect returns Connected.
            wasConnected = true;
			SetConnectionState(ConnectionState.Connected);
			connectEvent.Set();
		}

		/// <summary>
		/// Send Callback 
		/// </summary>
		/// <param name="ar">State</param>
		private void SendCallback(IAsyncResult ar)
		{
			try
			{
				if (this.ConnectionState != ConnectionState.Disconnected)
				{
					Socket tSocket = (Socket)ar.AsyncState;
					tSocket.EndSend(ar);
					dataSentEvent.Set();
				}
				else
				{
                    throw new SocketException();
				}
			}
			catch (SocketException ex)
			{
				// Nothing can catch an exception thrown on this pool thread, and the late callback
				// of a socket closed before a reconnect leaves the new connection alone.
				lock(this)
				{
					if (ar.AsyncState == telnetSocket)
					{
						try
						{
							ReportError("Send callback failed", ex);
						}
						catch (SystemException) {}
					}
				}
			}
			catch (ObjectDisposedException) {}
		}

		/// <summary>
		/// ReceiveCallback
		/// </summary>
		/// <param name="ar">State</param>
		private void ReceiveCallback(IAsyncResult ar)
		{
            Socket tSocket = (Socket)ar.AsyncState;
            if (this.ConnectionState != ConnectionState.Disconnected)
            {
                try
                {
                    int bytesRead = tSocket.EndReceive(ar);

                    if (bytesRead > 0) 
                    {
                        if (KeepAlive) 
                            keepAliveTimer.Stop();

                        // Telnet option bytes are taken out here, so receivedData holds only
                        // the payload text; a buffer made up only of options gives an empty
                        // string. Send may take lastReceivedData as soon as it is added to, so
                        // the rest of this callback reads the local copy, and logs it before
                        // Send is signalled.
                        string receivedData = optionProc.ExtractOptions(rcvBuffer, bytesRead);
                        lock(receiveLock)
                            if (awaitingReply)
                                lastReceivedData += receivedData;

                        if (loggingEnabled)
                            LogDataRcv(receivedData);
                        
                        // call received data events
                        if (receivedData != "" && this.onReceiveHandler != null)
                            foreach (ReceivedDataHandler handler in onReceiveHandler.GetInvocationList())
                                handler.BeginInvoke(this, new ReceivedDataEventArgs(receivedData), null, null);
                        
                        // let anyone waiting on new data know its here
                        dataReceivedEvent.Set();
                        
                        // process received and update options tables
                        if (optionNegotiationEnabled)
                            ProcessOptions();

                        // The welcome text builds up only while the state is still Connecting;
                        // once ConnectCallback marks the link Connected, later data no longer
                        // reaches serverWelcomeText.
                        if (receivedData != "")
                            if (bytesRead > 0 && this.ConnectionState == ConnectionState.Connecting)
                            {
                                serverWelcomeText += receivedData;
                                if (rgxWelcome.Match(serverWelcomeText).Success)
                                    welcomeTextEvent.Set();
                            }

                        if (KeepAlive) 
                            keepAliveTimer.Start();
                    }
                    else
                    {
                        // a zero-byte read: the server closed the connection
                        Close(tSocket);
                        return;
                    }

                    // so we can see cancel if we are shutting down
                    System.Threading.Thread.Sleep(0);
                    tSocket.BeginReceive(rcvBuffer, 0, rcvBuffer.Length, SocketFlags.None, rcvCallbackProc, tSocket);
                }
                catch (SocketException)
                {
                    Close(tSocket);
                }
                catch (ObjectDisposedException) {}
            }
		}

        /// <summary>
        /// Process option strings
        /// </summary>
		private void ProcessOptions()
		{
			if (onOptionNegotiationHandler != null)
			{
				string receivedOptions = optionProc.GetInBoundOptionString();
				if (receivedOptions != "")
					foreach (OptionNegotiationHandler handler in onOptionNegotiationHandler.GetInvocationList())
						handler.BeginInvoke(this, new OptionNegotiationEventArgs(OptionTransmission.Received, receivedOptions, optionProc.GetTranslatedInBoundOptions()), null, null);
			}

			string outBoundOptions = optionProc.GetOutBoundOptionString();
			if (outBoundOptions != "")
			{
				// The Sent notification runs synchronously on the receive thread, before the
				// options go out.
				if (onOptionNegotiationHandler != null)
					onOptionNegotiationHandler(this, new OptionNegotiationEventArgs(OptionTransmission.Sent, outBoundOptions, optionProc.GetTranslatedOutBoundOptions()));

                try
                {
                    AsyncSend(outBoundOptions);
                }
                catch (ConnectionErrorException)
                {
                    // when the connection closes while option negotiation is occuring, 
                    // sending the options can throw a ConnectionErrorException which we will swallow here
                }
                catch (SocketException)
                {
                    Close();
                }
			}

			// Option tables are cleared after each receive so that options are not reported or
			// sent twice.
			optionProc.ClearOptionTables();
		}

        /// <summary>
        /// Report error, and close connection
        /// </summary>
        /// <param name="msg">Msg to log</param>
        /// <param name="e">Exception that was hit</param>
		private void ReportError(string msg, SocketException e)
		{
			// The error is logged first, as Disconnect turns logging off; then the link is torn
			// down and the error is thrown back to the caller.
			if (loggingEnabled)
				LogDataSnd("ERROR: " + msg);

			Disconnect();

			// Every socket failure is rethrown as a SystemException that wraps the original
			// SocketException.
			throw (new SystemException(msg, e));
		}

		/// <summary>
		/// For command/response oriented servers, this scans
		/// after every received response for an end client-server
		/// communication token specified by endTokens.
		/// </summary>
		/// <param name="inputString"></param>
		/// <param name="endTokens"></param>
		private int ScanForEndTokens(string inputString, string[] endTokens)
		{		
			string tokenPattern = GenerateEndTokenPattern(endTokens);
		
			Regex rgxPattern = new Regex(tokenPattern);

			Match match = rgxPattern.Match(inputString);

			if (match.Success)
			{
				// Returns the index just past the match, so the token itself is kept in the reply.
				return match.Index + match.Result("$0").Length;
			}

			return -1;
		}

		/// <summary>
		/// Produces an OR'd REGEX to detect the various end-prompt
		/// patterns that are set by the caller.
		/// </summary>
		/// <param name="endTokens"></param>
		private string GenerateEndTokenPattern(string[] endTokens)
		{
			string returnValue = "";

			// Tokens are joined into a regex without escaping, so regex metacharacters in a token
			// keep their regex meaning; a null array throws, and an empty array throws on the
			// Remove below.
			foreach (string endToken in endTokens)
				returnValue += endToken + "|";

			// remove last |
			returnValue = returnValue.Remove(returnValue.Length-1, 1);

			returnValue = "(" + returnValue + ")";

			return returnValue;
		}
		
		/// <summary>
		/// Set the connection state
		/// </summary>
		/// <param name="newConnectionState">New connection state</param>
		private void SetConnectionState(ConnectionState newConnectionState)
		{
			if (connectionState != newConnectionState)
			{
				connectionState = newConnectionState;
				
				// Handlers run through BeginInvoke on pool threads, so they may see a later state
				// than the one passed and may run in any order.
				if (onConnectionStatusChanged != null)
					foreach (ConnectionStatusHandler handler in onConnectionStatusChanged.GetInvocationList())
						handler.BeginInvoke(this, new ConnectionStatusEventArgs(ConnectionState), null, null);
			}
		}

		/// <summary>
		/// Shutdown/close the connection if the socket is still the one in use, so that the late
		/// callback of a socket closed before a reconnect leaves the new connection alone.
		/// </summary>
		/// <param name="socket">The socket whose callback saw the connection end</param>
		private void Close(Socket socket)
		{
			lock(this)
			{
				if (socket == telnetSocket)
					Close();
			}
		}

		/// <summary>
		/// Shutdown/close the connection
		/// </summary>
		private void Close()
		{
			lock(this)
			{
				// The timer is only stopped, so keep-alive can be turned on again after a reconnect;
				// Dispose releases it.
				KeepAlive = false;
				keepAliveTimer.Stop();

				// Disconnecting and Disconnected skip the shutdown, so calling Close more than
				// once does no harm.
				if (this.ConnectionState == ConnectionState.Connected || this.ConnectionState == ConnectionState.Connecting)
				{
					SetConnectionState(ConnectionState.Disconnecting);

					try
					{
						telnetSocket.Shutdown(SocketShutdown.Both);
					}
					finally
					{
						// The socket is closed and set to null even if Shutdown throws, so the
						// state always ends as Disconnected.
						telnetSocket.Close();
						telnetSocket = null;
						
						SetConnectionState(ConnectionState.Disconnected);
					}
				
					// Logging stops on every close of a live link; EnableLogging has to be called
					// again after each connect.
					DisableLogging();
				}
			}
		}

		///////////////////////////////////////////////////////////////////
		// Event Declarations
		///////////////////////////////////////////////////////////////////

		/// <summary>
		/// Fires When Connection State Has Changed
		/// </summary>
		public delegate void ConnectionStatusHandler(object o, ConnectionStatusEventArgs e);

		/// <summary>
		/// This enum indicates the direction of data being logged.
		/// </summary>
		private enum DataDirection {Send, Receive};

		/// <summary>
		/// Fires When A Telnet Option is Recieved
		/// </summary>
		public delegate void OptionNegotiationHandler(object o, OptionNegotiationEventArgs e);

		/// <summary>
		/// Fired When Data is Received
		/// </summary>
		public delegate void ReceivedDataHandler(object o, ReceivedDataEventArgs e);
	}

	///////////////////////////////////////////////////////////////////
	// Class Declarations
	///////////////////////////////////////////////////////////////////

	/// <summary>
	/// Base class of the exceptions thrown by the telnet library.
	/// </summary>
	public class TelnetException : Exception
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public TelnetException()
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="message">What went wrong</param>
		public TelnetException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// The connection could not be made, or is not open for sending.
	/// </summary>
	public class ConnectionErrorException : TelnetException
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="message">What went wrong</param>
		public ConnectionErrorException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Connection was closed because of timeout while
	/// waiting for data from Server.
	/// </summary>
	public class TimeoutException : TelnetException
	{
		string hostAddress;
		int port;
		string command;
		int timeoutLength;
		string dataReceived;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="hostAddress"></param>
		/// <param name="port"></param>
		/// <param name="command"></param>
		/// <param name="timeoutLength"></param>
		/// <param name="dataReceived"></param>
		public TimeoutException(string hostAddress, int port, string command, int timeoutLength, string dataReceived)
		{
			this.hostAddress = hostAddress;
			this.port = port;
			this.command = command;
			this.timeoutLength = timeoutLength;
			this.dataReceived = dataReceived;
		}

		/// <summary>
		/// Address that was sent command
		/// </summary>
		public string HostAddress
		{
			get
			{
				return hostAddress;
			}
		}

		/// <summary>
		/// Port/socket that was sent command
		/// </summary>
		public int Port
		{
			get
			{
				return port;
			}
		}

		/// <summary>
		/// Command sent
		/// </summary>
		public string Command
		{
			get
			{
				return command;
			}
		}

		/// <summary>
		/// Length of time before response timed out
		/// </summary>
		public int TimeoutLength
		{
			get
			{
				return timeoutLength;
			}
		}

		/// <summary>
		/// Data received before time out
		/// </summary>
		public string DataRecieved
		{
			get
			{
				return dataReceived;
			}
		}
    }
}
