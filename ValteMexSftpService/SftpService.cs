/*
 * Windows service shell that wires concrete collaborators into SftpServiceImpl and forwards
 * service start and stop to it.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using ValteMex.Logging;
using ValteMex.Sftp.Shared;

namespace ValteMex.Sftp.Service
{
	public sealed class SftpService : ServiceBase
	{
	    private static readonly Log log = new Log(typeof( SftpService ));

	    private readonly SftpServiceImpl implementation;

		private IContainer components;

		public SftpService()
		{
			InitializeComponent();
		    log.Debug( "Constructing SftpService instance..." );
			// Set after InitializeComponent, which assigns a placeholder name. It must match the
			// name the installer registers.
			ServiceName = SftpConstants.SERVER_NAME;
			var sftpConstants = new SftpConstantsWrapper();
			var fipsHelper = new FIPSHelper();
			// The FIPS helper is shared. The listener factory checks FIPS mode from the settings
			// it receives, and the implementation checks it again when it logs the start mode.
			implementation = new SftpServiceImpl(
			    (settings) => new Listener(
			        System.IO.Path.GetDirectoryName(SftpConstants.GetFullPathToSettings()),
			        fipsHelper.IsFipsEnabled( settings ) ),
			    sftpConstants,
			    new SettingsPermissionApplier(
			        new RegistryHelper(),
                    new FileAccessControl(),
			        new LoggerWrap<SettingsPermissionApplier>() ),
			    new SettingsProvider( sftpConstants,
			        new LoggerWrap<SettingsProvider>() ),
			    fipsHelper );
		}

		protected override void OnStart(string[] args)
		{
			implementation.Start();
		}

		protected override void OnStop()
		{
			implementation.Stop();
		}

		/// <summary>
		/// Blocks on a keypress between start and stop, so the console host keeps serving until a
		/// key is pressed.
		/// </summary>
		public void RunAsConsoleApp(string[] args)
		{
			OnStart(args);
			Console.WriteLine("Service started. Press any key to stop.");
			Console.ReadKey();
			Console.WriteLine("Service stopping.");
			OnStop();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
			ServiceName = "Service1";
		}
	}
}
