using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Evletia.CommLib.TelnetLib.Tests
{
	/// <summary>
	/// Serves inetutils-telnetd, with /bin/sh as its login program, through tcpserver on a free
	/// loopback port for the tests of one class, and stops it after them.
	/// </summary>
	public class TelnetServerFixture : IDisposable
	{
		private Process server;

		/// <summary>
		/// Starts the server and waits until it takes connections.
		/// </summary>
		public TelnetServerFixture()
		{
			Port = FreePort();
			server = Process.Start(new ProcessStartInfo("tcpserver", "-H -R 127.0.0.1 " + Port + " /usr/sbin/telnetd -h -E /bin/sh") { UseShellExecute = false });
			for (int tries = 0; ; tries++)
			{
				try
				{
					using (new TcpClient("127.0.0.1", Port))
						return;
				}
				catch (SocketException) when (tries < 50)
				{
					Thread.Sleep(100);
				}
			}
		}

		/// <summary>
		/// Gets the port the server listens on.
		/// </summary>
		public int Port { get; private set; }

		/// <summary>
		/// Finds a loopback port that nothing listens on.
		/// </summary>
		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Waits until the condition holds, and fails the test if it does not in time.
		/// </summary>
		public static void WaitFor(Func<bool> condition, int milliseconds, string what)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(watch.ElapsedMilliseconds < milliseconds, "Timed out waiting for " + what);
				Thread.Sleep(20);
			}
		}

		/// <summary>
		/// Stops the server.
		/// </summary>
		public void Dispose()
		{
			server.Kill();
			server.WaitForExit();
		}
	}
}
