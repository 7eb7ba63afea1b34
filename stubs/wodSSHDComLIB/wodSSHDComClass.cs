// Stand-in for the wodSSHD COM server component, which can't be had here. It speaks a line
// protocol of its own over TCP instead of SSH: one command a line, answered "OK ..." or "ERR ...".
//   LOGIN <login> <password>   raises LoginPassword
//   SFTP | SCP [<path>]        raises ServiceRequest, then ServiceStart when allowed
//   QUIT                       ends the connection
// Once a service has started, file commands take paths relative to the user's HomeDir; each
// raises its event with the client's path and the full path, and acts only when allowed, on the
// path the handler gave back:
//   PUT <length> <path>        then <length> bytes: SftpUploadFile, SftpProgress, SftpTransferComplete
//   GET <path>                 answered "OK <length>" and the bytes: SftpDownloadFile
//   DEL <path>, REN <path> <new path>, MKDIR <path>, RMDIR <path>
//   LIST [<path>]              answered "OK <count>" and one entry a line, folders ending in "/"
// A connection that ends raises StateChanged and Disconnected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace wodSSHDComLIB
{
	public class wodSSHDComClass
	{
		private readonly List<TcpClient> clients = new List<TcpClient>();
		private TcpListener listener;

		public int Authentication { get; set; }
		public string BannerText { get; set; } = "";
		public string BindIP { get; set; } = "0.0.0.0";
		public int BufferSize { get; set; } = 65536;
		public string DebugFile { get; set; } = "";
		public string Encryption { get; set; } = "";
		public string EncryptionList { get; set; } = "";
		public bool FIPS { get; set; }
		public string HMacList { get; set; } = "";
		public int KeepAlives { get; set; }
		public string KeyExchangeList { get; set; } = "";
		public SSHKeys Keys { get; } = new SSHKeys();
		public string Language { get; set; } = "en";
		public int MaxLoginAttempts { get; set; } = 3;
		public bool MonitorTransfers { get; set; } = true;
		public string MyHostname => Dns.GetHostName();
		public string MyIP => listener?.LocalEndpoint.ToString() ?? BindIP;
		public int Port { get; set; } = 22;
		public string Protocol { get; set; } = "line";
		public string ServerName { get; set; } = "wodSSHD stand-in";
		public string Shell { get; set; } = "";
		public string Status => listener == null ? "Stopped" : "Listening";
		public string TerminalEmulation { get; set; } = "";
		public int Timeout { get; set; }
		public bool UseIPv6 { get; set; }
		public string Version => GetType().Assembly.GetName().Version.ToString();

		public event LoginPasswordHandler LoginPassword;
		public event ServiceRequestHandler ServiceRequest;
		public event ServiceStartHandler ServiceStart;
		public event StateChangedHandler StateChanged;
		public event DisconnectedHandler Disconnected;
		public event FileRequestHandler SftpUploadFile;
		public event FileRequestHandler SftpDownloadFile;
		public event FileRequestHandler SftpDeleteFile;
		public event FileRequestHandler SftpMakeDir;
		public event FileRequestHandler SftpRemoveDir;
		public event FileRequestHandler SftpListDir;
		public event RenameHandler SftpRename;
		public event ProgressHandler SftpProgress;
		public event TransferCompleteHandler SftpTransferComplete;

		public void Start(int port)
		{
			Port = port;
			var tcp = new TcpListener(IPAddress.Parse(BindIP), port);
			if (UseIPv6)
			{
				tcp.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
			}
			tcp.Start();
			listener = tcp;
			Trace("Listening on " + tcp.LocalEndpoint);
			new Thread(() => Accept(tcp)) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			var tcp = listener;
			listener = null;
			tcp?.Stop();
			lock (clients)
			{
				clients.ForEach(c => c.Close());
				clients.Clear();
			}
			Trace("Stopped");
		}

		private void Accept(TcpListener tcp)
		{
			try
			{
				while (true)
				{
					var client = tcp.AcceptTcpClient();
					SSHUser user;
					try
					{
						// Set before the connection is listed, as Stop may close it from then on.
						client.ReceiveTimeout = Timeout * 1000;
						user = new SSHUser { RemoteIP = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString() };
					}
					catch (SocketException)
					{
						client.Close();
						continue;
					}
					lock (clients)
					{
						clients.Add(client);
					}
					new Thread(() => Serve(client, user)) { IsBackground = true }.Start();
				}
			}
			catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
			{
				// The listener was stopped.
			}
		}

		private void Serve(TcpClient client, SSHUser user)
		{
			var state = SSHStates.Connected;
			int services = 0;
			bool started = false;
			Trace("Connection from " + user.RemoteIP);
			try
			{
				var stream = client.GetStream();
				Reply(stream, "OK " + ServerName + " " + Keys);
				string line;
				while ((line = ReadLine(stream)) != null)
				{
					string[] parts = line.Split(new[] { ' ' }, 3);
					Trace(user.RemoteIP + " > " + parts[0]);
					string command = parts[0].ToUpperInvariant();
					string argument = line.Length > parts[0].Length ? line.Substring(parts[0].Length + 1) : "";
					if (command == "QUIT")
					{
						Reply(stream, "OK bye");
						break;
					}
					if (command == "LOGIN" && parts.Length == 3 && state == SSHStates.Connected)
					{
						var action = SSHActions.NotRequested;
						Raise(() => LoginPassword?.Invoke(user, parts[1], parts[2], ref action));
						if (action != SSHActions.Allow)
						{
							Reply(stream, "ERR login refused");
							continue;
						}
						user.Login = parts[1];
						ChangeState(user, ref state, SSHStates.LoggedIn);
						Reply(stream, "OK logged in");
					}
					else if ((command == "SFTP" || command == "SCP") && state == SSHStates.LoggedIn)
					{
						var type = command == "SFTP" ? SSHServiceTypes.SubSystem : SSHServiceTypes.SCP;
						string path = command == "SFTP" ? "sftp" : argument;
						var action = SSHActions.NotRequested;
						int index = services++;
						Raise(() => ServiceRequest?.Invoke(user, index, ref type, ref path, ref action));
						if (action != SSHActions.Allow)
						{
							Reply(stream, "ERR service refused");
							continue;
						}
						started = true;
						Raise(() => ServiceStart?.Invoke(user, index, type, command.ToLowerInvariant()));
						Reply(stream, "OK " + command.ToLowerInvariant() + " started");
					}
					else if (!started || !FileCommand(user, command, argument, stream))
					{
						Reply(stream, state == SSHStates.Connected ? "ERR not logged in" : "ERR unknown command");
					}
				}
				user.ExitDescription = "Client disconnected.";
			}
			catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
			{
				// Stop may close the connection at any point, even before it is served.
				user.ExitReason = 1;
				user.ExitDescription = ex.Message;
			}
			finally
			{
				client.Close();
				lock (clients)
				{
					clients.Remove(client);
				}
				ChangeState(user, ref state, SSHStates.Disconnected);
				Raise(() => Disconnected?.Invoke(user));
				Trace("Disconnected " + user.RemoteIP + ": " + user.ExitDescription);
			}
		}

		/// <summary>Carries out a file command; false when the command is not one.</summary>
		private bool FileCommand(SSHUser user, string command, string argument, Stream stream)
		{
			string[] args = argument.Split(new[] { ' ' }, 2);
			byte[] data = null;
			if (command == "PUT")
			{
				if (args.Length != 2 || !int.TryParse(args[0], out int length) || length < 0)
				{
					Reply(stream, "ERR usage: PUT <length> <path>");
					return true;
				}
				// The bytes are read before the request, so a refusal leaves the connection in step.
				data = new byte[length];
				for (int read = 0, n; read < length; read += n)
				{
					if ((n = stream.Read(data, read, length - read)) == 0)
					{
						throw new EndOfStreamException();
					}
				}
				argument = args[1];
			}
			FileRequestHandler request;
			switch (command)
			{
				case "PUT": request = SftpUploadFile; break;
				case "GET": request = SftpDownloadFile; break;
				case "DEL": request = SftpDeleteFile; break;
				case "MKDIR": request = SftpMakeDir; break;
				case "RMDIR": request = SftpRemoveDir; break;
				case "LIST": request = SftpListDir; argument = argument.Length == 0 ? "." : argument; break;
				case "REN": request = null; break;
				default: return false;
			}
			try
			{
				string path = command == "REN" ? args[0] : argument;
				string resolved = Resolve(user, path);
				string newName = args.Length == 2 ? args[1] : "";
				var action = SSHActions.NotRequested;
				if (request == null)
				{
					Raise(() => SftpRename?.Invoke(user, path, ref resolved, ref newName, ref action));
				}
				else
				{
					Raise(() => request(user, path, ref resolved, ref action));
				}
				if (action != SSHActions.Allow)
				{
					Reply(stream, "ERR " + command.ToLowerInvariant() + " refused");
					return true;
				}
				switch (command)
				{
					case "PUT":
						using (var file = File.Create(resolved))
						{
							Transfer(user, new MemoryStream(data), file, data.Length);
						}
						user.BytesUpload += data.Length;
						Reply(stream, "OK " + data.Length);
						break;
					case "GET":
						data = File.ReadAllBytes(resolved);
						Reply(stream, "OK " + data.Length);
						Transfer(user, new MemoryStream(data), stream, data.Length);
						stream.Flush();
						user.BytesDownload += data.Length;
						break;
					case "DEL":
						if (!File.Exists(resolved))
						{
							throw new FileNotFoundException("No such file.", path);
						}
						File.Delete(resolved);
						Reply(stream, "OK deleted");
						break;
					case "REN":
						// The new name is resolved as the Listener checks it: relative to HomeDir.
						Directory.Move(resolved, Path.Combine(user.HomeDir, newName.TrimStart('/')));
						Reply(stream, "OK renamed");
						break;
					case "MKDIR":
						Directory.CreateDirectory(resolved);
						Reply(stream, "OK created");
						break;
					case "RMDIR":
						Directory.Delete(resolved);
						Reply(stream, "OK removed");
						break;
					default:
						var entries = new DirectoryInfo(resolved).GetFileSystemInfos().OrderBy(e => e.Name).ToList();
						Reply(stream, "OK " + entries.Count);
						entries.ForEach(e => Reply(stream, e.Name + (e is DirectoryInfo ? "/" : "")));
						break;
				}
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
			{
				// A failed network write fails here again and ends the connection.
				Reply(stream, "ERR " + ex.Message);
			}
			return true;
		}

		/// <summary>
		/// The full path of a client's path, as handed to the events. An existing folder ends in a
		/// separator, as a drive root does, so that the root folder itself can be listed.
		/// </summary>
		private static string Resolve(SSHUser user, string path)
		{
			string full = Path.GetFullPath(Path.Combine(user.HomeDir, path));
			return Directory.Exists(full) ? full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar : full;
		}

		/// <summary>Copies a transfer in BufferSize pieces, raising SftpProgress after each.</summary>
		private void Transfer(SSHUser user, Stream from, Stream to, long total)
		{
			bool successful = false;
			try
			{
				var buffer = new byte[BufferSize];
				long position = 0;
				int n;
				while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
				{
					to.Write(buffer, 0, n);
					position += n;
					Raise(() => SftpProgress?.Invoke(user, (int)position, (int)(position >> 32), (int)total, (int)(total >> 32)));
				}
				successful = true;
			}
			finally
			{
				Raise(() => SftpTransferComplete?.Invoke(user, successful));
			}
		}

		private void ChangeState(SSHUser user, ref SSHStates state, SSHStates newState)
		{
			var oldState = state;
			state = newState;
			Raise(() => StateChanged?.Invoke(user, newState, oldState));
		}

		/// <summary>A handler that throws leaves the request refused, as the component would.</summary>
		private void Raise(Action raise)
		{
			try
			{
				raise();
			}
			catch (Exception ex)
			{
				Trace("Event handler failed: " + ex.Message);
			}
		}

		private static string ReadLine(Stream stream)
		{
			var bytes = new List<byte>();
			int b;
			while ((b = stream.ReadByte()) != '\n')
			{
				if (b < 0)
				{
					return bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
				}
				bytes.Add((byte)b);
			}
			return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
		}

		private static void Reply(Stream stream, string line)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush();
		}

		private void Trace(string message)
		{
			if (string.IsNullOrEmpty(DebugFile))
			{
				return;
			}
			lock (this)
			{
				File.AppendAllText(DebugFile, DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
			}
		}
	}
}
