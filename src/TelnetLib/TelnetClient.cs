using System;

namespace Evletia.CommLib.TelnetLib
{
	/// <summary>
	/// This enum specifies the state of the connection.
	/// </summary>
	public enum ConnectionState {Connecting, Connected, Disconnecting, Disconnected} ;

	/// <summary>
	/// Telnet specification option values.
	/// </summary>
	enum TelnetOptions
	{
		// Character Echo Option
		Echo = 0x01,
			
		// Suppress GoAheads Option
		SuppressGoAheads = 0x03,

		// Window Size
		WindowSize = 0x1F,
			
		// Terminal Type
		TerminalType = 0x18
	}

	/// <summary>
	/// Telnet option specification values.
	/// </summary>
	enum OptionChars : byte
	{
		// Special Options: the RFC 854 command bytes that follow IAC (0xFF)
		DO = 0xFD,    // Positive Inquiry
		DONT = 0xFE,  // Negative Inquiry
		WILL = 0xFB,  // Positive Declaration
		WONT = 0xFC,  // Negative Declaration
		IAC = 0xFF,   // Special Identifier
		SB = 0xFA,    // Sub-negotiation
		SE = 0xF0,    // Sub-negotiation
		NOP = 0xF1,   // Do Nothing Command

		// Terminal Types
		IS = 0x00,
		SEND = 0x01,
		INFO = 0x02,
		VAR = 0x00,
		VALUE = 0x01,
		ESC = 0x02,
		USERVAR = 0x03,
			
		// Common Options
		NAWS = 0x1F,  // Negotiate about window size
		ECHO = 0x01,  // Echo
		SUPPRESSGOAHEAD = 0x03,  // Suppress should I send GO AHEAD command
		TERMINALTYPE = 0x18
	}

	/// <summary>
	/// Specifies what options the client or server supports.
	/// </summary>
	[Flags]
	public enum SupportsOptions
	{
		/// <summary>
		/// No options are supported.
		/// </summary>
		Null = 0,
		/// <summary>
		/// Echo options are supported.
		/// </summary>
		Echo = 1,
			
		/// <summary>
		/// Suppress Go Ahead options are supported.
		/// </summary>
		SuppressGoAheads = 2,

		/// <summary>
		/// Terminal type options are supported.
		/// </summary>
		TerminalType = 8,

		/// <summary>
		/// Windows size options are supported.
		/// </summary>
		WindowSize = 4
	}

	/// <summary>
	/// Indicates how an Option descibes a transmission.
	/// </summary>
	public enum OptionTransmission{Sent, Received}
}
