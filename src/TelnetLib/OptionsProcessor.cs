using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace Evletia.CommLib.TelnetLib
{
	/// <summary>
	/// Takes telnet commands out of received data and answers option negotiation for the
	/// Echo, Suppress Go Aheads and Window Size options; every other option is refused.
	/// The commands received and the answers to send are kept in the inbound and outbound
	/// option tables until they are cleared.
	/// </summary>
	internal class OptionsProcessor
	{
		private SupportsOptions clientOptions = SupportsOptions.Null;
		private SupportsOptions serverOptions = SupportsOptions.Null;
		private Size windowSize;
		private List<byte> inBoundOptions = new List<byte>();
		private List<byte> outBoundOptions = new List<byte>();

		// The command being read; it is kept across calls, so a command split between two
		// reads is taken out whole.
		private List<byte> command = new List<byte>();

		/// <summary>
		/// Gets/sets the options the client performs itself
		/// </summary>
		public SupportsOptions ClientOptions
		{
			get{return clientOptions;}
			set{clientOptions = value;}
		}

		/// <summary>
		/// Gets/sets the options the client lets the server perform
		/// </summary>
		public SupportsOptions ServerOptions
		{
			get{return serverOptions;}
			set{serverOptions = value;}
		}

		/// <summary>
		/// Sets the window size sent with NAWS
		/// </summary>
		/// <param name="width">Columns</param>
		/// <param name="height">Rows</param>
		public void SetWindowSize(int width, int height)
		{
			windowSize = new Size(width, height);
		}

		/// <summary>
		/// Sets the window size sent with NAWS
		/// </summary>
		/// <param name="windowSize">Columns and rows</param>
		public void SetWindowSize(Size windowSize)
		{
			this.windowSize = windowSize;
		}

		/// <summary>
		/// Gets the window size sent with NAWS
		/// </summary>
		/// <returns>Columns and rows</returns>
		public Size GetWindowSize()
		{
			return windowSize;
		}

		/// <summary>
		/// Takes the telnet commands out of received data. Each command is kept in the inbound
		/// table and its answer, if it needs one, is put in the outbound table.
		/// </summary>
		/// <param name="buffer">Received bytes</param>
		/// <param name="count">Number of bytes received</param>
		/// <returns>The data left, one char per byte</returns>
		public string ExtractOptions(byte[] buffer, int count)
		{
			StringBuilder data = new StringBuilder(count);

			for (int i = 0; i < count; i++)
			{
				if (command.Count == 0 && buffer[i] != (byte)OptionChars.IAC)
				{
					data.Append((char)buffer[i]);
					continue;
				}

				command.Add(buffer[i]);
				if (command.Count < 2)
					continue;

				byte verb = command[1];
				if (verb == (byte)OptionChars.IAC)
				{
					// IAC IAC stands for one 0xFF data byte
					data.Append((char)verb);
					command.Clear();
				}
				else if (verb == (byte)OptionChars.SB)
				{
					int last = command.Count - 1;
					if (last >= 4 && command[last - 1] == (byte)OptionChars.IAC && command[last] == (byte)OptionChars.SE)
						EndCommand();
				}
				else if (verb < (byte)OptionChars.WILL)
				{
					// two-byte commands (NOP, GA, ...) get no answer
					EndCommand();
				}
				else if (command.Count == 3)
				{
					Answer(verb, command[2]);
					EndCommand();
				}
			}

			return data.ToString();
		}

		/// <summary>
		/// Gets the commands received, one char per byte
		/// </summary>
		public string GetInBoundOptionString()
		{
			return ToText(inBoundOptions);
		}

		/// <summary>
		/// Gets the answers to send, one char per byte
		/// </summary>
		public string GetOutBoundOptionString()
		{
			return ToText(outBoundOptions);
		}

		/// <summary>
		/// Gets the commands received in words
		/// </summary>
		public string GetTranslatedInBoundOptions()
		{
			return Translate(inBoundOptions);
		}

		/// <summary>
		/// Gets the answers to send in words
		/// </summary>
		public string GetTranslatedOutBoundOptions()
		{
			return Translate(outBoundOptions);
		}

		/// <summary>
		/// Makes a string of option bytes, one char per byte
		/// </summary>
		/// <param name="options">The bytes to send</param>
		public string CreateOptionString(OptionChars[] options)
		{
			List<byte> bytes = new List<byte>();
			foreach (OptionChars option in options)
				bytes.Add((byte)option);
			return ToText(bytes);
		}

		/// <summary>
		/// Empties the inbound and outbound option tables
		/// </summary>
		public void ClearOptionTables()
		{
			inBoundOptions.Clear();
			outBoundOptions.Clear();
		}

		/// <summary>
		/// Moves the command read into the inbound table
		/// </summary>
		private void EndCommand()
		{
			inBoundOptions.AddRange(command);
			command.Clear();
		}

		/// <summary>
		/// Puts the answer to IAC DO/WILL option in the outbound table
		/// </summary>
		/// <param name="verb">DO, DONT, WILL or WONT</param>
		/// <param name="option">The option asked for</param>
		private void Answer(byte verb, byte option)
		{
			if (verb == (byte)OptionChars.DO)
			{
				bool supported = Supports(clientOptions, option);
				outBoundOptions.AddRange(new byte[] {(byte)OptionChars.IAC, (byte)(supported ? OptionChars.WILL : OptionChars.WONT), option});
				if (supported && option == (byte)TelnetOptions.WindowSize)
					outBoundOptions.AddRange(new byte[] {(byte)OptionChars.IAC, (byte)OptionChars.SB, (byte)OptionChars.NAWS,
						(byte)(windowSize.Width >> 8), (byte)windowSize.Width, (byte)(windowSize.Height >> 8), (byte)windowSize.Height,
						(byte)OptionChars.IAC, (byte)OptionChars.SE});
			}
			else if (verb == (byte)OptionChars.WILL)
			{
				outBoundOptions.AddRange(new byte[] {(byte)OptionChars.IAC, (byte)(Supports(serverOptions, option) ? OptionChars.DO : OptionChars.DONT), option});
			}
		}

		/// <summary>
		/// Checks whether all bits of the option's flag are set; only Echo, Suppress Go Aheads
		/// and Window Size are ever supported.
		/// </summary>
		/// <param name="options">Client or server options</param>
		/// <param name="option">The option byte</param>
		private static bool Supports(SupportsOptions options, byte option)
		{
			SupportsOptions flag;
			switch ((TelnetOptions)option)
			{
				case TelnetOptions.Echo:             flag = SupportsOptions.Echo; break;
				case TelnetOptions.SuppressGoAheads: flag = SupportsOptions.SuppressGoAheads; break;
				case TelnetOptions.WindowSize:       flag = SupportsOptions.WindowSize; break;
				default:                             return false;
			}
			return (options & flag) == flag;
		}

		/// <summary>
		/// One char per byte
		/// </summary>
		private static string ToText(List<byte> bytes)
		{
			char[] chars = new char[bytes.Count];
			for (int i = 0; i < bytes.Count; i++)
				chars[i] = (char)bytes[i];
			return new string(chars);
		}

		/// <summary>
		/// Names each byte of an option table: a command after IAC from OptionChars, an option
		/// after IAC DO/DONT/WILL/WONT/SB from TelnetOptions, else its number.
		/// </summary>
		private static string Translate(List<byte> table)
		{
			string[] words = new string[table.Count];
			for (int i = 0; i < table.Count; i++)
			{
				string name = null;
				if (table[i] == (byte)OptionChars.IAC || (i > 0 && table[i - 1] == (byte)OptionChars.IAC))
					name = Enum.GetName(typeof(OptionChars), table[i]);
				else if (i > 1 && table[i - 2] == (byte)OptionChars.IAC && table[i - 1] >= (byte)OptionChars.SB)
					name = Enum.GetName(typeof(TelnetOptions), (int)table[i]);
				words[i] = name ?? table[i].ToString();
			}
			return string.Join(" ", words);
		}
	}
}
