using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ValteMex.Sftp.Service;
using ValteMex.Sftp.Shared;
using Xunit;

namespace ValteMex.Sftp.Tests
{
	public class ListenerTests
	{
		// Host keys are generated once and reused by every test run.
		private static readonly string KeyFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ValteMexSftpTests")).FullName;

		private static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		private static SftpServerSettings Settings(int port)
		{
			var users = new SftpUsers();
			users.Add("alice", "secret");
			return new SftpServerSettings { PortNumber = (ushort)port, BindingAddresses = new[] { "127.0.0.1" }, RootDirectory = KeyFolder, Users = users };
		}

		/// <summary>One connection: the greeting, then the answer to each command.</summary>
		private static string[] Session(int port, params string[] commands)
		{
			using (var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 })
			{
				var stream = client.GetStream();
				var reader = new StreamReader(stream);
				var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
				reader.ReadLine();
				var answers = new System.Collections.Generic.List<string>();
				foreach (string command in commands)
				{
					writer.WriteLine(command);
					answers.Add(reader.ReadLine().Split(' ')[0]);
				}
				return answers.ToArray();
			}
		}

		[Fact]
		public void LoginNeedsAGoodPasswordUnlessAnonymousIsAllowed()
		{
			int port = FreePort();
			var settings = Settings(port);
			var listener = new Listener(KeyFolder, false);
			try
			{
				listener.Reconfigure(settings);
				Assert.Equal(new[] { "OK" }, Session(port, "LOGIN alice secret"));
				Assert.Equal(new[] { "ERR" }, Session(port, "LOGIN alice wrong"));
				Assert.Equal(new[] { "ERR" }, Session(port, "LOGIN bob any"));

				settings.AllowAnonymousLogin = true;
				listener.Reconfigure(settings);
				Assert.Equal(new[] { "OK" }, Session(port, "LOGIN bob any"));

				settings.AllowAnonymousLogin = false;
				settings.Users = null;
				listener.Reconfigure(settings);
				Assert.Equal(new[] { "ERR" }, Session(port, "LOGIN alice secret"));
			}
			finally
			{
				listener.Dispose();
			}
			Assert.Throws<SocketException>(() => Session(port));
		}

		[Fact]
		public void ServiceRequestFollowsAllowSftpAndAllowScpWithOneChannelASession()
		{
			int port = FreePort();
			var settings = Settings(port);
			settings.AllowSftp = false;
			var listener = new Listener(KeyFolder, false);
			try
			{
				listener.Reconfigure(settings);
				Assert.Equal(new[] { "ERR", "OK", "ERR" }, Session(port, "SFTP", "LOGIN alice secret", "SFTP"));
				Assert.Equal(new[] { "OK", "OK", "ERR" }, Session(port, "LOGIN alice secret", "SCP /", "SCP /"));

				settings.AllowSftp = true;
				settings.AllowScp = false;
				listener.Reconfigure(settings);
				Assert.Equal(new[] { "OK", "ERR", "OK" }, Session(port, "LOGIN alice secret", "SCP /", "SFTP"));
			}
			finally
			{
				listener.Dispose();
			}
		}

		[Fact]
		public void ReconfigureMovesToANewPortAndReportsAnAddressThatFails()
		{
			int first = FreePort();
			var settings = Settings(first);
			var listener = new Listener(KeyFolder, false);
			var failed = new System.Collections.Generic.List<IPAddress>();
			listener.OnReconfigureError += (ex, address) => failed.Add(address);
			var taken = new TcpListener(IPAddress.Loopback, 0);
			try
			{
				listener.Reconfigure(settings);
				int second = FreePort();
				settings.PortNumber = (ushort)second;
				listener.Reconfigure(settings);
				Assert.Equal(new[] { "OK" }, Session(second, "LOGIN alice secret"));
				Assert.Throws<SocketException>(() => Session(first));
				Assert.Empty(failed);

				taken.Start();
				settings.PortNumber = (ushort)((IPEndPoint)taken.LocalEndpoint).Port;
				listener.Reconfigure(settings);
				Assert.Equal(new[] { IPAddress.Loopback }, failed);

				settings.PortNumber = (ushort)second;
				listener.Reconfigure(settings);
				Assert.Equal(new[] { "OK" }, Session(second, "LOGIN alice secret"));
			}
			finally
			{
				taken.Stop();
				listener.Dispose();
			}
		}
	}
}
