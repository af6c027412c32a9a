/*
 * Runs Telnet against the shell served by the class fixture, which all tests in this class share.
 * ConnectShell sets the prompt "# " as both the welcome and the reply end token and connects with
 * the blocking call. Commands use shell arithmetic, so a reply holds the result only if the shell
 * ran the command, not just echoed its text back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using TelnetTimeoutException = Evletia.CommLib.TelnetLib.TimeoutException;

namespace Evletia.CommLib.TelnetLib.Tests
{
	/// <summary>
	/// The jobs of Telnet against the real inetutils-telnetd running /bin/sh.
	/// </summary>
	public class TelnetServerTests : IClassFixture<TelnetServerFixture>
	{
		private TelnetServerFixture server;

		public TelnetServerTests(TelnetServerFixture server)
		{
			this.server = server;
		}

		private Telnet ConnectShell(Telnet telnet)
		{
			telnet.WelcomeTextEndToken = "# ";
			telnet.CommandEndTokens = new string[] {"# "};
			telnet.Connect("127.0.0.1", server.Port);
			return telnet;
		}

		[Fact]
		public void BlockingConnectSendDisconnectAndReconnect()
		{
			Telnet telnet = ConnectShell(new Telnet());
			Assert.EndsWith("# ", telnet.ServerWelcomeText);
			Assert.True(telnet.IsConnected);
			Assert.Contains("42", telnet.Send("echo $((6*7))\r\n"));

			// No reply contains this token, so Send throws after one second and the exception
			// keeps the command it sent.
			TelnetTimeoutException timeout = Assert.Throws<TelnetTimeoutException>(() => telnet.Send("echo hi\r\n", new string[] {"never-sent"}, 1000));
			Assert.Equal("echo hi\r\n", timeout.Command);

			// sends that complete after their link is closed neither end the process nor close the next link
			for (int i = 0; i < 10; i++)
			{
				telnet.AsyncSend("echo\r\n");
				telnet.Reconnect();
			}
			telnet.Disconnect();
			Assert.Equal(ConnectionState.Disconnected, telnet.ConnectionState);
			Assert.Throws<ConnectionErrorException>(() => telnet.AsyncSend("echo\r\n"));

			// Reconnect with no arguments connects again even after a full Disconnect.
			telnet.Reconnect();
			Assert.Contains("back-7", telnet.Send("echo back-$((3+4))\r\n"));
			telnet.Disconnect();
		}

		[Fact]
		public void AsyncConnectByHostNameAndAsyncSend()
		{
			Telnet telnet = new Telnet();
			List<ConnectionState> states = new List<ConnectionState>();
			string received = "";
			telnet.OnConnectionStatusChanged += (o, e) => { lock (states) states.Add(e.ConnectionState); };
			telnet.OnReceive += (o, e) => { lock (states) received += e.Data; };

			// Connects by host name, so the name must resolve; one lock, on states, guards both
			// states and received.
			telnet.AsyncConnect("localhost", server.Port);
			// The shell prompt arriving through OnReceive shows the connection is in use.
			TelnetServerFixture.WaitFor(() => { lock (states) return received.EndsWith("# "); }, 10000, "the prompt");
			lock (states)
			{
				Assert.Contains(ConnectionState.Connecting, states);
				Assert.Contains(ConnectionState.Connected, states);
			}

			telnet.AsyncSend("echo async-$((2+3))\r\n");
			TelnetServerFixture.WaitFor(() => { lock (states) return received.Contains("async-5"); }, 10000, "the reply");
			telnet.Disconnect();
		}

		[Fact]
		public void WindowSizeIsNegotiated()
		{
			Telnet telnet = new Telnet();
			List<OptionTransmission> transmissions = new List<OptionTransmission>();
			telnet.OnOptionNegotiation += (o, e) => { lock (transmissions) transmissions.Add(e.Transmission); };
			telnet.SetWindowSize(100, 40);

			ConnectShell(telnet);
			// stty size prints rows then columns, so the shell's terminal got 40 rows and 100
			// columns through NAWS.
			Assert.Contains("40 100", telnet.Send("stty size\r\n"));
			// Both option events must fire, for the negotiation received and for the answers sent.
			TelnetServerFixture.WaitFor(() => { lock (transmissions) return transmissions.Contains(OptionTransmission.Received) && transmissions.Contains(OptionTransmission.Sent); }, 5000, "both option events");
			telnet.Disconnect();
		}

		[Fact]
		public void ServerClosingTheConnectionDisconnects()
		{
			Telnet telnet = ConnectShell(new Telnet());
			bool disconnectReported = false;
			telnet.OnConnectionStatusChanged += (o, e) => { if (e.ConnectionState == ConnectionState.Disconnected) disconnectReported = true; };

			// The shell exits, the server closes the link, and the client must notice this on its
			// own.
			telnet.AsyncSend("exit\r\n");
			TelnetServerFixture.WaitFor(() => disconnectReported, 5000, "the Disconnected event");
			Assert.False(telnet.IsConnected);
			Assert.Equal(ConnectionState.Disconnected, telnet.ConnectionState);
		}

		[Fact]
		public void SessionIsLogged()
		{
			string path = Path.GetTempFileName();
			Telnet telnet = ConnectShell(new Telnet());

			telnet.EnableLogging(path, LogFileMode.Overwrite);
			string firstReply = telnet.Send("echo first-$((1+1))\r\n");
			telnet.DisableLogging();
			Assert.False(telnet.IsLogging());

			// Append keeps the first session's entries, which the asserts below check.
			telnet.EnableLogging(path, LogFileMode.Append);
			Assert.True(telnet.IsLogging());
			string secondReply = telnet.Send("echo second-$((1+2))\r\n");
			telnet.Disconnect();

			string log = File.ReadAllText(path);
			File.Delete(path);
			// Sent text is logged after " --->", received text after " <---".
			Assert.Contains(" --->echo first-$((1+1))", log);
			Assert.Contains(" --->echo second-$((1+2))", log);
			// each entry's text runs up to the newline before the next entry
			string received = string.Concat(Regex.Matches(log, @"\] <---(.*?)\n(?=\[|$)", RegexOptions.Singleline).Cast<Match>().Select(entry => entry.Groups[1].Value));
			Assert.Contains("first-2", firstReply);
			// A reply can span several received entries, so the entries' texts are joined before
			// looking for it.
			Assert.Contains(firstReply, received);
			Assert.Contains(secondReply, received);
		}
	}
}
