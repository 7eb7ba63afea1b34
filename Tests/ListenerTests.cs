/*
 * Runs the Listener against real loopback sockets and drives it with a line-based text protocol.
 * Each test builds settings and calls Reconfigure, then opens connections and checks the first
 * word of each answer or the files left on disk. Dispose in a finally stops listening even when an
 * assertion fails. Session and Client speak the protocol, Disk snapshots a folder and Answers
 * probes a port. The last test goes through the service instead, which writes and watches the
 * settings and key files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Xml;
using ValteMex.Sftp.Service;
using ValteMex.Sftp.Shared;
using Xunit;

namespace ValteMex.Sftp.Tests
{
	public class ListenerTests
	{
		// Host keys are generated once and reused by every test run.
		private static readonly string KeyFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ValteMexSftpTests")).FullName;

		/// <summary>
		/// Binds port 0 so the OS picks an unused port, reads that port back, and releases it for
		/// the listener to bind.
		/// </summary>
		internal static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		/// <summary>
		/// Each call makes a fresh SftpUsers with one login, so tests that change Users don't
		/// affect each other. RootDirectory is the shared key folder unless a test replaces it with
		/// a folder of its own.
		/// </summary>
		private static SftpServerSettings Settings(int port)
		{
			var users = new SftpUsers();
			users.Add("alice", "secret");
			return new SftpServerSettings { PortNumber = (ushort)port, BindingAddresses = new[] { "127.0.0.1" }, RootDirectory = KeyFolder, Users = users };
		}

		/// <summary>One connection: the greeting, then the answer to each command.</summary>
		private static string[] Session(int port, params string[] commands)
		{
			// The 5-second ReceiveTimeout makes a missing answer fail the test with an IOException
			// instead of hanging.
			using (var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 })
			{
				var stream = client.GetStream();
				var reader = new StreamReader(stream);
				var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
				// The greeting line is read and dropped so that the answers line up with the
				// commands.
				reader.ReadLine();
				var answers = new System.Collections.Generic.List<string>();
				foreach (string command in commands)
				{
					writer.WriteLine(command);
					// Only the first space-separated word, such as OK or ERR, is kept, and exactly
					// one answer line is read per command.
					answers.Add(reader.ReadLine().Split(' ')[0]);
				}
				return answers.ToArray();
			}
		}

		/// <summary>A logged-in SFTP session on 127.0.0.1.</summary>
		private sealed class Client : IDisposable
		{
			private readonly TcpClient tcp;
			private readonly NetworkStream stream;
			public readonly string Greeting;

			/// <summary>
			/// Logs in as the Settings user and asks for SFTP; both answers are read and dropped.
			/// </summary>
			public Client(int port)
			{
				tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
				stream = tcp.GetStream();
				// The greeting is kept for the test that compares it before and after a key
				// reload.
				Greeting = Line();
				Send("LOGIN alice secret");
				Send("SFTP");
			}

			/// <summary>Sends a command, followed by the bytes of an upload, and returns the answer.</summary>
			public string Send(string command, string upload = "")
			{
				// The command and the upload go out in one write; with an empty upload, only the
				// command line is sent.
				byte[] bytes = Encoding.UTF8.GetBytes(command + "\n" + upload);
				stream.Write(bytes, 0, bytes.Length);
				return Line();
			}

			/// <summary>
			/// PUT carries the byte count before the path. Length counts chars, which equals bytes
			/// only for ASCII content such as the tests use.
			/// </summary>
			public string Put(string path, string content) => Send("PUT " + content.Length + " " + path, content);

			public string Line()
			{
				var bytes = new List<byte>();
				// Reads byte by byte rather than through a StreamReader, so no bytes after the
				// newline are buffered away from Read.
				for (int b; (b = stream.ReadByte()) != '\n'; bytes.Add((byte)b))
				{
					// ReadByte gives -1 when the server closes; without this check the loop would
					// add bytes forever.
					if (b < 0) throw new EndOfStreamException();
				}
				return Encoding.UTF8.GetString(bytes.ToArray());
			}

			public string Read(int count)
			{
				var data = new byte[count];
				// Stream.Read may return fewer bytes than asked for, so the loop runs until count
				// bytes arrive; a read of zero means the connection closed.
				for (int read = 0, n; read < count; read += n)
				{
					if ((n = stream.Read(data, read, count - read)) == 0) throw new EndOfStreamException();
				}
				return Encoding.UTF8.GetString(data);
			}

			public void Dispose() => tcp.Close();
		}

		/// <summary>
		/// Gives each test a unique folder under temp, so file checks start from an empty root.
		/// </summary>
		internal static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		/// <summary>Every file and folder under the root, with the files' contents.</summary>
		private static string Disk(string root) => string.Join("|", Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories)
			.OrderBy(p => p).Select(p => p.Substring(root.Length) + (File.Exists(p) ? "=" + File.ReadAllText(p) : "")));

		/// <summary>
		/// Returns true when a TCP connect succeeds and false when it is refused. The client is
		/// created for the address's family so that IPv6 addresses can be probed too.
		/// </summary>
		private static bool Answers(IPAddress address, int port)
		{
			try
			{
				using (var client = new TcpClient(address.AddressFamily))
				{
					client.Connect(address, port);
					return true;
				}
			}
			catch (SocketException)
			{
				return false;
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
				// Each Session is a new connection, so a failed login in one doesn't carry over to
				// the next.
				Assert.Equal(new[] { "OK" }, Session(port, "LOGIN alice secret"));
				Assert.Equal(new[] { "ERR" }, Session(port, "LOGIN alice wrong"));
				Assert.Equal(new[] { "ERR" }, Session(port, "LOGIN bob any"));

				// With anonymous login on, an unlisted name with any password is accepted.
				settings.AllowAnonymousLogin = true;
				listener.Reconfigure(settings);
				Assert.Equal(new[] { "OK" }, Session(port, "LOGIN bob any"));

				settings.AllowAnonymousLogin = false;
				// With no user list and anonymous login off, every login is refused, including the
				// one that worked before.
				settings.Users = null;
				listener.Reconfigure(settings);
				Assert.Equal(new[] { "ERR" }, Session(port, "LOGIN alice secret"));
			}
			finally
			{
				listener.Dispose();
			}
			// After Dispose the port no longer accepts connections, so connecting throws.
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
				// With SFTP off, the request fails both before login and after it.
				Assert.Equal(new[] { "ERR", "OK", "ERR" }, Session(port, "SFTP", "LOGIN alice secret", "SFTP"));
				// A second service request on a session is refused even when the first one was
				// granted.
				Assert.Equal(new[] { "OK", "OK", "ERR" }, Session(port, "LOGIN alice secret", "SCP /", "SCP /"));

				settings.AllowSftp = true;
				settings.AllowScp = false;
				listener.Reconfigure(settings);
				// A refused SCP request doesn't use up the session, so SFTP is still granted after
				// it.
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
			// OnReconfigureError reports each address that could not be bound, and the test
			// collects them.
			listener.OnReconfigureError += (ex, address) => failed.Add(address);
			var taken = new TcpListener(IPAddress.Loopback, 0);
			try
			{
				listener.Reconfigure(settings);
				int second = FreePort();
				settings.PortNumber = (ushort)second;
				listener.Reconfigure(settings);
				Assert.Equal(new[] { "OK" }, Session(second, "LOGIN alice secret"));
				// The old port is closed once Reconfigure moves to the new one.
				Assert.Throws<SocketException>(() => Session(first));
				Assert.Empty(failed);

				taken.Start();
				settings.PortNumber = (ushort)((IPEndPoint)taken.LocalEndpoint).Port;
				listener.Reconfigure(settings);
				Assert.Equal(new[] { IPAddress.Loopback }, failed);

				// Moving back to a free port after a failed bind works again, so the failure left
				// the listener usable.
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

		[Fact]
		public void EachFileOperationRunsOnlyWithItsPermission()
		{
			int port = FreePort();
			var settings = Settings(port);
			string root = settings.RootDirectory = NewFolder();
			var listener = new Listener(KeyFolder, false);
			try
			{
				listener.Reconfigure(settings);
				using (var client = new Client(port))
				{
					// An upload answers OK with its byte count, which is 5 for hello; GET answers
					// with the same count line and then the raw bytes.
					Assert.Equal("OK 5", client.Put("a.txt", "hello"));
					Assert.Equal("OK 5", client.Send("GET a.txt"));
					Assert.Equal("hello", client.Read(5));
					Assert.StartsWith("OK", client.Send("MKDIR docs"));
					Assert.StartsWith("OK", client.Send("REN a.txt docs/b.txt"));
					// Disk lists paths relative to the root, sorted, with files shown as
					// path=content, so this shows the rename moved the file into docs.
					Assert.Equal("/docs|/docs/b.txt=hello", Disk(root));
					// LIST answers OK with the number of entries and then one line for each;
					// folder names end with a slash.
					Assert.Equal("OK 1", client.Send("LIST"));
					Assert.Equal("docs/", client.Line());
					Assert.Equal("OK 1", client.Send("LIST docs"));
					Assert.Equal("b.txt", client.Line());
					Assert.StartsWith("OK", client.Send("DEL docs/b.txt"));
					Assert.StartsWith("OK", client.Send("RMDIR docs"));
					Assert.Equal("", Disk(root));
				}

				var requests = new Dictionary<AllowedOperationFlags, string>
				{
					[AllowedOperationFlags.Upload] = "PUT 1 new.txt",
					[AllowedOperationFlags.Download] = "GET a.txt",
					[AllowedOperationFlags.Delete] = "DEL a.txt",
					[AllowedOperationFlags.Rename] = "REN a.txt c.txt",
					[AllowedOperationFlags.ListDirectory] = "LIST",
					[AllowedOperationFlags.CreateDirectory] = "MKDIR new",
					[AllowedOperationFlags.RemoveDirectory] = "RMDIR empty",
				};
				// a.txt and an empty folder give the Download, Delete, Rename and RemoveDirectory
				// requests something to act on, so a refusal is visible.
				File.WriteAllText(Path.Combine(root, "a.txt"), "kept");
				Directory.CreateDirectory(Path.Combine(root, "empty"));
				string disk = Disk(root);
				foreach (var request in requests)
				{
					// Aggregate ORs all seven flags and then one is cleared. For Upload the mask
					// is 127 & ~1 = 126, which allows everything but that operation.
					settings.AllowedOps = requests.Keys.Aggregate((all, op) => all | op) & ~request.Key;
					listener.Reconfigure(settings);
					using (var client = new Client(port))
					{
						// The extra x is the body of PUT 1. It is sent after the other commands
						// too, and the connection is closed right after.
						Assert.StartsWith("ERR", client.Send(request.Value, "x"));
					}
					// The disk must match the snapshot taken before the loop, so a refused command
					// changed nothing.
					Assert.Equal(disk, Disk(root));
				}
			}
			finally
			{
				listener.Dispose();
			}
		}

		[Fact]
		public void UploadOverAFileNeedsOverwriteAndAutoRenameKeepsTheOldOne()
		{
			int port = FreePort();
			var settings = Settings(port);
			string root = settings.RootDirectory = NewFolder();
			File.WriteAllText(Path.Combine(root, "a.txt"), "old");
			var listener = new Listener(KeyFolder, false);
			try
			{
				listener.Reconfigure(settings);
				using (var client = new Client(port))
				{
					// Default settings refuse to write over an existing file and leave the old
					// content.
					Assert.StartsWith("ERR", client.Put("a.txt", "new"));
				}
				Assert.Equal("/a.txt=old", Disk(root));

				settings.AllowFileOverwrite = true;
				listener.Reconfigure(settings);
				using (var client = new Client(port))
				{
					Assert.StartsWith("OK", client.Put("a.txt", "new"));
				}
				Assert.Equal("/a.txt=new", Disk(root));

				// With auto-rename on, the new upload takes the name and the previous file is kept
				// under a name matching a_*.txt.
				settings.AutoRenameOnOverwrite = true;
				listener.Reconfigure(settings);
				using (var client = new Client(port))
				{
					Assert.StartsWith("OK", client.Put("a.txt", "newer"));
				}
				Assert.Equal("newer", File.ReadAllText(Path.Combine(root, "a.txt")));
				// Assert.Single checks that exactly one renamed copy exists and returns its path.
				string renamed = Assert.Single(Directory.GetFiles(root, "a_*.txt"));
				Assert.Equal("new", File.ReadAllText(renamed));
			}
			finally
			{
				listener.Dispose();
			}
		}

		[Fact]
		public void PathsOutsideTheRootOrThroughALinkAreRefused()
		{
			int port = FreePort();
			var settings = Settings(port);
			string outside = NewFolder();
			// The root sits inside another folder, so a path with ../ from the root reaches real
			// files.
			string root = settings.RootDirectory = Directory.CreateDirectory(Path.Combine(outside, "root")).FullName;
			Directory.CreateDirectory(Path.Combine(outside, "sub"));
			File.WriteAllText(Path.Combine(outside, "sub", "secret.txt"), "secret");
			File.WriteAllText(Path.Combine(root, "a.txt"), "a");
			// Uses the ln tool to put a symbolic link inside the root that points to the folder
			// above it, through which sub/secret.txt can be reached.
			System.Diagnostics.Process.Start("ln", "-s " + outside + " " + Path.Combine(root, "link")).WaitForExit();
			var listener = new Listener(KeyFolder, false);
			try
			{
				listener.Reconfigure(settings);
				using (var client = new Client(port))
				{
					// Relative escapes, absolute paths and a listing of the parent are all
					// refused.
					Assert.StartsWith("ERR", client.Send("GET ../sub/secret.txt"));
					Assert.StartsWith("ERR", client.Send("GET " + Path.Combine(outside, "sub", "secret.txt")));
					Assert.StartsWith("ERR", client.Send("LIST .."));
					Assert.StartsWith("ERR", client.Put("../new.txt", "x"));
					// With junctions not allowed, reads and renames through the link are refused.
					Assert.StartsWith("ERR", client.Send("GET link/sub/secret.txt"));
					Assert.StartsWith("ERR", client.Send("REN a.txt link/moved.txt"));
				}
				// Refused writes must leave no file outside the root.
				Assert.False(File.Exists(Path.Combine(outside, "new.txt")));
				Assert.False(File.Exists(Path.Combine(outside, "moved.txt")));

				settings.AllowDirectoryJunctions = true;
				listener.Reconfigure(settings);
				using (var client = new Client(port))
				{
					// Once links are allowed, the file behind the link is read; 6 is the byte
					// count of secret.
					Assert.Equal("OK 6", client.Send("GET link/sub/secret.txt"));
				}
			}
			finally
			{
				listener.Dispose();
			}
		}

		[Fact]
		public void ListedSubnetsBindTheirLocalAddressesAndLoopbackAndTheWildcardBindsAll()
		{
			int port = FreePort();
			var settings = Settings(port);
			// Picks a non-loopback IPv4 address of this host; First throws when the host has none.
			IPAddress local = Dns.GetHostEntry(string.Empty).AddressList
				.First(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
			var listener = new Listener(KeyFolder, false);
			try
			{
				listener.Reconfigure(settings);
				Assert.True(Answers(IPAddress.Loopback, port));
				Assert.False(Answers(local, port));

				// A /24 subnet binds the local addresses inside it, and the checks below expect
				// IPv4 and IPv6 loopback to be bound as well.
				settings.BindingAddresses = new[] { local + "/24" };
				listener.Reconfigure(settings);
				Assert.True(Answers(local, port));
				Assert.True(Answers(IPAddress.Loopback, port));
				Assert.True(Answers(IPAddress.IPv6Loopback, port));

				settings.BindingAddresses = new[] { "0.0.0.0" };
				listener.Reconfigure(settings);
				Assert.True(Answers(local, port));
				Assert.True(Answers(IPAddress.Loopback, port));
			}
			finally
			{
				listener.Dispose();
			}
		}

		[Fact]
		public void TheServiceMakesKeysLoadsThemAgainAndReloadsChangedKeysAndSettings()
		{
			string folder = NewFolder();
			// RSA and DSA keys from earlier runs are copied in when present. ECDSA is never
			// copied, so the check after Start shows the service creating it.
			foreach (string key in new[] { "sftp.rsa", "sftp.dsa" }.Where(k => File.Exists(Path.Combine(KeyFolder, k))))
			{
				File.Copy(Path.Combine(KeyFolder, key), Path.Combine(folder, key));
			}
			// The settings path is set inside the test folder, next to the keys.
			var constants = new SharedTests.TempConstants { Path = Path.Combine(folder, "SftpSettings.xml") };
			var logger = new SharedTests.ListLogger();
			// The factory ignores its argument and builds a Listener on the same folder that holds
			// the keys.
			var service = new SftpServiceImpl(s => new Listener(folder, false), constants,
				new SettingsPermissionApplier(new RegistryHelper(), new FileAccessControl(), logger),
				new SettingsProvider(constants, logger), new FIPSHelper());
			// Each event sets a flag that the test waits on, with a 20-second limit, because the
			// reloads are seen only through these events.
			var keysReloaded = new ManualResetEventSlim();
			var settingsReloaded = new ManualResetEventSlim();
			var keyReloadFailed = new ManualResetEventSlim();
			service.KeyReloadFinished += s => keysReloaded.Set();
			service.OnKeyReloadError += (s, ex) => keyReloadFailed.Set();
			service.SettingsReloadFinished += s => settingsReloaded.Set();
			void Write(SftpServerSettings settings)
			{
				using (var writer = XmlWriter.Create(constants.Path))
				{
					new DataContractSerializer(typeof(SftpServerSettings)).WriteObject(writer, settings);
				}
			}

			int first = FreePort();
			Write(Settings(first));
			service.Start();
			try
			{
				Assert.True(File.Exists(Path.Combine(folder, "sftp.ecdsa")));
				string created = new Client(first).Greeting;

				// A half-written key fails to load; the next good key is still seen.
				File.WriteAllText(Path.Combine(folder, "sftp.ecdsa"), "-----BEGIN");
				// Waiting for the error first makes sure the bad key was seen before the good key
				// replaces it.
				Assert.True(keyReloadFailed.Wait(20000));
				// A fresh 384-bit ECDSA key is generated and saved over the bad file.
				var keys = new wodSSHDComLIB.SSHKeys();
				keys.Generate(wodSSHDComLIB.SSHKeyTypes.SKT_EC_DSA, 384);
				keys.Save(wodSSHDComLIB.SSHKeyTypes.SKT_EC_DSA, Path.Combine(folder, "sftp.ecdsa"));
				Assert.True(keysReloaded.Wait(20000));
				string reloaded = new Client(first).Greeting;
				// A different greeting after the reload shows that the listener now uses the new
				// key.
				Assert.NotEqual(created, reloaded);

				int second = FreePort();
				var changed = Settings(second);
				changed.Users.Add("bob", "pw");
				changed.AllowSftp = false;
				Write(changed);
				Assert.True(settingsReloaded.Wait(20000));
				// The new settings move the port and add bob, and with SFTP off only SCP is
				// granted.
				Assert.Equal(new[] { "OK", "ERR", "OK" }, Session(second, "LOGIN bob pw", "SFTP", "SCP /"));
				// The first port stopped answering once the settings moved to the second.
				Assert.False(Answers(IPAddress.Loopback, first));

				service.Stop();
				service.Start();
				// After the restart the greeting matches the reloaded key on the second port, so
				// both the key and the settings are loaded again.
				Assert.Equal(reloaded, new Client(second).Greeting);
			}
			finally
			{
				// This Stop also runs after the Stop and Start above, so it shuts down the
				// restarted service.
				service.Stop();
			}
		}
	}
}
