// Stand-in for the wodSSHD COM server component, which can't be had here. It speaks a line
// protocol of its own over TCP instead of SSH: one command a line, answered "OK ..." or "ERR ...".
//   LOGIN <login> <password>   raises LoginPassword
//   SFTP | SCP [<path>]        raises ServiceRequest, then ServiceStart when allowed
//   QUIT                       ends the connection
// A connection that ends raises StateChanged and Disconnected.
using System;
using System.Collections.Generic;
using System.IO;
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
					lock (clients)
					{
						clients.Add(client);
					}
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
			{
				// The listener was stopped.
			}
		}

		private void Serve(TcpClient client)
		{
			var user = new SSHUser { RemoteIP = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString() };
			var state = SSHStates.Connected;
			int services = 0;
			client.ReceiveTimeout = Timeout * 1000;
			Trace("Connection from " + user.RemoteIP);
			try
			{
				var stream = new BufferedStream(client.GetStream());
				Reply(stream, "OK " + ServerName);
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
						Raise(() => ServiceStart?.Invoke(user, index, type, command.ToLowerInvariant()));
						Reply(stream, "OK " + command.ToLowerInvariant() + " started");
					}
					else
					{
						Reply(stream, state == SSHStates.Connected ? "ERR not logged in" : "ERR unknown command");
					}
				}
				user.ExitDescription = "Client disconnected.";
			}
			catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
			{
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
