using System;

namespace Evletia.CommLib.TelnetLib
{
	/// <summary>
	/// Example: connects to a telnet server, sends each command, prints each reply and
	/// disconnects.
	/// Usage: TelnetExample.exe host port [--prompt PROMPT] command...
	/// </summary>
	internal class TelnetExample
	{
		private static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: TelnetExample.exe host port [--prompt PROMPT] command...");
				return 2;
			}

			// The prompt ends the welcome text and every reply; it is a regular expression.
			string prompt = "# ";
			int firstCommand = 2;
			if (args.Length > 3 && args[2] == "--prompt")
			{
				prompt = args[3];
				firstCommand = 4;
			}

			Telnet telnet = new Telnet();
			telnet.WelcomeTextEndToken = prompt;
			telnet.CommandEndTokens = new string[] {prompt};
			try
			{
				telnet.Connect(args[0], int.Parse(args[1]));
				for (int i = firstCommand; i < args.Length; i++)
					Console.WriteLine(telnet.Send(args[i] + "\r\n"));
				telnet.Disconnect();
				return 0;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
				return 1;
			}
		}
	}
}
