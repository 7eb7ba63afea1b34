using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using ValteMex.Sftp.Shared;

namespace ScpServerTray
{
	/// <summary>
	/// Watches and starts the service. On Windows it asks the service control manager. Mono has
	/// none, so there the service is the service exe beside the tray, hosted by mono-service:
	/// it is installed when the exe is there, and running while the process whose ID is in the
	/// lock file lives.
	/// </summary>
	public class SftpServerController
	{
		private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

		private readonly string _serviceExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SftpConstants.SERVER_NAME + ".exe");

		private readonly string _lockFile = Path.Combine(Path.GetTempPath(), SftpConstants.SERVER_NAME + ".lock");

		public bool IsInstalled
		{
			get
			{
				if (OnMono)
				{
					return File.Exists(this._serviceExe);
				}
				return Array.Exists(ServiceController.GetServices(), s => s.ServiceName == SftpConstants.SERVER_NAME);
			}
		}

		public bool IsRunning
		{
			get
			{
				if (!OnMono)
				{
					using (ServiceController service = new ServiceController(SftpConstants.SERVER_NAME))
					{
						return service.Status == ServiceControllerStatus.Running;
					}
				}
				try
				{
					return int.TryParse(File.ReadAllText(this._lockFile).Trim(), out int pid) && !Process.GetProcessById(pid).HasExited;
				}
				catch (Exception e) when (e is IOException || e is ArgumentException)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Does nothing when the service is missing or already running; otherwise throws when the
		/// user may not start it.
		/// </summary>
		public void Start()
		{
			if (!this.IsInstalled || this.IsRunning)
			{
				return;
			}
			if (!OnMono)
			{
				using (ServiceController service = new ServiceController(SftpConstants.SERVER_NAME))
				{
					service.Start();
				}
				return;
			}
			ProcessStartInfo startInfo = new ProcessStartInfo("mono-service", "\"-l:" + this._lockFile + "\" \"-d:" + Path.GetDirectoryName(this._serviceExe) + "\" \"" + this._serviceExe + "\"");
			startInfo.UseShellExecute = false;
			Process.Start(startInfo).Dispose();
		}
	}
}
