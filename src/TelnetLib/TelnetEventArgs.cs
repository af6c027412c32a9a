using System;

namespace Evletia.CommLib.TelnetLib
{
	/// <summary>
	/// Carries the data received from the server to OnReceive handlers.
	/// </summary>
	public class ReceivedDataEventArgs : EventArgs
	{
		private string data;

		/// <summary>
		/// Creates the event arguments for a chunk of received data.
		/// </summary>
		/// <param name="data">Received text, telnet commands taken out</param>
		public ReceivedDataEventArgs(string data)
		{
			this.data = data;
		}

		/// <summary>
		/// Gets the received text, telnet commands taken out.
		/// </summary>
		public string Data
		{
			get{return data;}
		}
	}

	/// <summary>
	/// Carries the new connection state to OnConnectionStatusChanged handlers.
	/// </summary>
	public class ConnectionStatusEventArgs : EventArgs
	{
		private ConnectionState connectionState;

		/// <summary>
		/// Creates the event arguments for a change of connection state.
		/// </summary>
		/// <param name="connectionState">The state of the connection</param>
		public ConnectionStatusEventArgs(ConnectionState connectionState)
		{
			this.connectionState = connectionState;
		}

		/// <summary>
		/// Gets the state of the connection.
		/// </summary>
		public ConnectionState ConnectionState
		{
			get{return connectionState;}
		}
	}

	/// <summary>
	/// Carries the telnet options received or sent to OnOptionNegotiation handlers.
	/// </summary>
	public class OptionNegotiationEventArgs : EventArgs
	{
		private OptionTransmission transmission;
		private string options;
		private string translatedOptions;

		/// <summary>
		/// Creates the event arguments for options received or sent.
		/// </summary>
		/// <param name="transmission">Whether the options were received or sent</param>
		/// <param name="options">The option bytes, one char per byte</param>
		/// <param name="translatedOptions">The options in words</param>
		public OptionNegotiationEventArgs(OptionTransmission transmission, string options, string translatedOptions)
		{
			this.transmission = transmission;
			this.options = options;
			this.translatedOptions = translatedOptions;
		}

		/// <summary>
		/// Gets whether the options were received or sent.
		/// </summary>
		public OptionTransmission Transmission
		{
			get{return transmission;}
		}

		/// <summary>
		/// Gets the option bytes, one char per byte.
		/// </summary>
		public string Options
		{
			get{return options;}
		}

		/// <summary>
		/// Gets the options in words, e.g. "IAC DO WindowSize".
		/// </summary>
		public string TranslatedOptions
		{
			get{return translatedOptions;}
		}
	}
}
