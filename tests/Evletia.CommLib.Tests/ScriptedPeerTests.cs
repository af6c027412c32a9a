/*
 * Plays the server side of a telnet link on a loopback TcpListener socket, writing raw telnet
 * bytes and checking the exact bytes the client answers with. ConnectPeer returns the accepted
 * socket once the client reports it is connected, and Write and Read move exact byte counts over
 * it. Event handlers run on the client's own threads, so they update shared state under a lock,
 * and the tests poll that state through TelnetServerFixture.WaitFor.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Evletia.CommLib.TelnetLib.Tests
{
	/// <summary>
	/// Telnet against a peer scripted in the test, for what telnetd does not do on demand.
	/// </summary>
	public class ScriptedPeerTests
	{
		private const byte IAC = 255, DONT = 254, DO = 253, WONT = 252, WILL = 251, SB = 250, NOP = 241, SE = 240;
		private const byte Echo = 1, SuppressGoAheads = 3, TerminalType = 24, WindowSize = 31;

		private static TcpClient ConnectPeer(Telnet telnet)
		{
			// Port 0 lets the system choose a free port; stopping the listener later leaves the
			// accepted socket open.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			telnet.AsyncConnect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
			TcpClient peer = listener.AcceptTcpClient();
			listener.Stop();
			// A read that gets nothing for five seconds throws instead of hanging the test.
			peer.ReceiveTimeout = 5000;
			TelnetServerFixture.WaitFor(() => telnet.IsConnected, 5000, "the connection");
			return peer;
		}

		private static void Write(TcpClient peer, params byte[] bytes)
		{
			peer.GetStream().Write(bytes, 0, bytes.Length);
		}

		private static byte[] Read(TcpClient peer, int count)
		{
			byte[] bytes = new byte[count];
			// A stream read may return fewer bytes than asked, so this loops; zero bytes means the
			// client closed the connection.
			for (int read = 0; read < count; )
			{
				int got = peer.GetStream().Read(bytes, read, count - read);
				Assert.True(got > 0, "the client closed the connection");
				read += got;
			}
			return bytes;
		}

		[Fact]
		public void OptionsAreAnsweredAndTakenOutOfTheData()
		{
			Telnet telnet = new Telnet();
			telnet.SetWindowSize(100, 40);
			object gate = new object();
			string received = "";
			List<string> sent = new List<string>();
			telnet.OnReceive += (o, e) => { lock (gate) received += e.Data; };
			telnet.OnOptionNegotiation += (o, e) => { if (e.Transmission == OptionTransmission.Sent) lock (gate) sent.Add(e.TranslatedOptions); };

			using (TcpClient peer = ConnectPeer(telnet))
			{
				Write(peer, IAC, DO, Echo, IAC, WILL, SuppressGoAheads, IAC, WILL, Echo, IAC, DO, WindowSize, (byte)'a', IAC, IAC, (byte)'b');
				// Echo is refused both ways, SuppressGoAheads and WindowSize are accepted, and
				// NAWS sends 100 columns and 40 rows as the big-endian pairs 0 100 and 0 40.
				byte[] expected = {IAC, WONT, Echo, IAC, DO, SuppressGoAheads, IAC, DONT, Echo, IAC, WILL, WindowSize, IAC, SB, WindowSize, 0, 100, 0, 40, IAC, SE};
				Assert.Equal(expected, Read(peer, expected.Length));

				// The escaped IAC IAC must reach OnReceive as one 0xFF char between 'a' and 'b'.
				TelnetServerFixture.WaitFor(() => { lock (gate) return received == "a\u00FFb"; }, 5000, "the data");
				Assert.False(peer.GetStream().DataAvailable);
				lock (gate)
					Assert.Equal("IAC WONT Echo IAC DO SuppressGoAheads IAC DONT Echo IAC WILL WindowSize IAC SB WindowSize 0 100 0 40 IAC SE", string.Join(" ", sent));
			}
			telnet.Disconnect();
		}

		[Fact]
		public void TerminalTypeIsRefusedAndSplitCommandsStayWhole()
		{
			Telnet telnet = new Telnet();
			// The TerminalType flag shares no bit with Echo, which the client does not support here.
			telnet.ClientOptions = SupportsOptions.TerminalType;
			// With no server options, WILL SuppressGoAheads is answered with DONT.
			telnet.ServerOptions = SupportsOptions.Null;
			object gate = new object();
			string received = "";
			telnet.OnReceive += (o, e) => { lock (gate) received += e.Data; };

			using (TcpClient peer = ConnectPeer(telnet))
			{
				// The subnegotiation and the NOP get no answer, DO TerminalType is refused
				// although its flag is set, and the write ends in a lone IAC.
				Write(peer, IAC, DO, TerminalType, IAC, SB, TerminalType, 1, IAC, SE, IAC, NOP, (byte)'x', IAC);
				// Lets the client read the first write alone, so IAC WILL SuppressGoAheads spans
				// two reads.
				Thread.Sleep(200);
				Write(peer, WILL, SuppressGoAheads, IAC, DO, Echo, (byte)'y');
				byte[] expected = {IAC, WONT, TerminalType, IAC, DONT, SuppressGoAheads, IAC, WONT, Echo};
				Assert.Equal(expected, Read(peer, expected.Length));

				TelnetServerFixture.WaitFor(() => { lock (gate) return received == "xy"; }, 5000, "the data");
				Assert.False(peer.GetStream().DataAvailable);
			}
			telnet.Disconnect();
		}

		[Fact]
		public void KeepAliveSendsNopAfterIdle()
		{
			Telnet telnet = new Telnet();
			telnet.KeepAlive = true;

			using (TcpClient peer = ConnectPeer(telnet))
			{
				peer.ReceiveTimeout = 40000;
				telnet.AsyncSend("x");
				Assert.Equal(new byte[] {(byte)'x'}, Read(peer, 1));
				// Timing starts once 'x' is read, so it measures the idle time before the NOP,
				// which must fall between 25 and 40 seconds.
				Stopwatch idle = Stopwatch.StartNew();
				Assert.Equal(new byte[] {IAC, NOP}, Read(peer, 2));
				Assert.InRange(idle.ElapsedMilliseconds, 25000, 40000);
			}
			telnet.Disconnect();
		}

		[Fact]
		public async Task SendReturnsWhenTheServerNegotiatesWhileItWaits()
		{
			Telnet telnet = new Telnet();

			using (TcpClient peer = ConnectPeer(telnet))
			{
				Task script = Task.Run(() =>
				{
					Assert.Equal(Encoding.ASCII.GetBytes("cmd\r\n"), Read(peer, 5));
					// The negotiation comes before the reply, while Send still waits for its end
					// token.
					Write(peer, IAC, WILL, Echo);
					Thread.Sleep(300);
					Write(peer, Encoding.ASCII.GetBytes("ok\r\n> "));
				});
				Stopwatch watch = Stopwatch.StartNew();
				Assert.Equal("ok\r\n> ", telnet.Send("cmd\r\n", new string[] {"> "}, 5000));
				// Send must return soon after the reply, not at its 5000 ms timeout.
				Assert.InRange(watch.ElapsedMilliseconds, 0, 2000);
				Assert.Equal(new byte[] {IAC, DONT, Echo}, Read(peer, 3));
				// Rethrows any assertion that failed inside the script.
				await script;
			}
			telnet.Disconnect();
		}

		[Fact]
		public async Task ReplyIsLoggedBeforeSendReturnsIt()
		{
			string path = Path.GetTempFileName();
			Telnet telnet = new Telnet();
			// A slow handler of the options sent holds the receive thread after Send has its reply.
			telnet.OnOptionNegotiation += (o, e) => { if (e.Transmission == OptionTransmission.Sent) Thread.Sleep(300); };

			using (TcpClient peer = ConnectPeer(telnet))
			{
				telnet.EnableLogging(path, LogFileMode.Overwrite);
				Task script = Task.Run(() =>
				{
					Read(peer, 5);
					// Reply and negotiation go in one write, so the slow handler can still be
					// running when Send returns.
					Write(peer, (byte)'o', (byte)'k', (byte)'>', IAC, WILL, SuppressGoAheads);
				});
				Assert.Equal("ok>", telnet.Send("cmd\r\n", new string[] {">"}, 5000));
				// Logging stops right after Send returns, so the log holds the reply only if it
				// was written before Send gave it back.
				telnet.DisableLogging();
				await script;
			}
			telnet.Disconnect();

			string log = File.ReadAllText(path);
			File.Delete(path);
			Assert.Contains(" <---ok>", log);
		}

		[Fact]
		public async Task SendTakesAReplyThatArrivesInTwoReads()
		{
			Telnet telnet = new Telnet();

			using (TcpClient peer = ConnectPeer(telnet))
			{
				Task script = Task.Run(() =>
				{
					Read(peer, 5);
					// The reply comes in three writes 100 ms apart: 22 x's and a line end, then
					// 'a', then the prompt.
					Write(peer, Encoding.ASCII.GetBytes(new string('x', 22) + "\r\n"));
					Thread.Sleep(100);
					Write(peer, Encoding.ASCII.GetBytes("a"));
					Thread.Sleep(100);
					Write(peer, Encoding.ASCII.GetBytes("# "));
					Read(peer, 5);
					Write(peer, Encoding.ASCII.GetBytes("ok\r\n#"));
					Thread.Sleep(300);
					Write(peer, Encoding.ASCII.GetBytes(" "));
				});
				// The first token backtracks for about a second on the first chunk, so the next two
				// chunks arrive while Send is still scanning the first.
				string reply = telnet.Send("cmd\r\n", new string[] {"(x+x+)+y", "# "}, 10000);
				// The reply is all three chunks, up to and including the prompt.
				Assert.Equal(new string('x', 22) + "\r\na# ", reply);
				// the end token itself is split between two reads
				Assert.Equal("ok\r\n# ", telnet.Send("cmd\r\n", new string[] {"# "}, 5000));
				await script;
			}
			telnet.Disconnect();
		}

		[Fact]
		public void FailedConnectNeverBecomesConnected()
		{
			// Nothing listens on this port, so connecting to it is refused.
			int port = TelnetServerFixture.FreePort();
			Telnet telnet = new Telnet();
			telnet.ConnectTimeout = 5000;
			List<ConnectionState> states = new List<ConnectionState>();
			telnet.OnConnectionStatusChanged += (o, e) => { lock (states) states.Add(e.ConnectionState); };

			Assert.Throws<ConnectionErrorException>(() => telnet.Connect("127.0.0.1", port));
			Assert.Equal(ConnectionState.Disconnected, telnet.ConnectionState);

			telnet.AsyncConnect("127.0.0.1", port);
			// The asynchronous attempt reports its changes through the event; four are awaited and
			// none of them may be Connected.
			TelnetServerFixture.WaitFor(() => { lock (states) return states.Count >= 4; }, 5000, "the state changes");
			Assert.Equal(ConnectionState.Disconnected, telnet.ConnectionState);
			lock (states)
				Assert.DoesNotContain(ConnectionState.Connected, states);

			// A listener with a full backlog drops the next connect, so that Connect times out.
			TcpListener full = new TcpListener(IPAddress.Loopback, 0);
			full.Start(1);
			List<TcpClient> queued = new List<TcpClient>();
			// Clients are added until one's connect does not finish within 500 ms, so the queue
			// takes no more.
			do
				queued.Add(new TcpClient());
			while (queued[queued.Count - 1].ConnectAsync("127.0.0.1", ((IPEndPoint)full.LocalEndpoint).Port).Wait(500));
			telnet.ConnectTimeout = 1000;
			Assert.Equal("Connect: Timed out!", Assert.Throws<ConnectionErrorException>(() => telnet.Connect("127.0.0.1", ((IPEndPoint)full.LocalEndpoint).Port)).Message);
			Assert.Equal(ConnectionState.Disconnected, telnet.ConnectionState);
			// The same Telnet object still connects to a live peer after the timeout.
			using (ConnectPeer(telnet))
				telnet.Disconnect();
			queued.ForEach(client => client.Close());
			full.Stop();
		}
	}
}
