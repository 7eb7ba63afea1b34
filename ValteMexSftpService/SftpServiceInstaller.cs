/*
 * Registers the service with the service control manager during installation. It runs under
 * LocalSystem, starts manually, and uses SftpConstants.SERVER_NAME, the same name SftpService
 * gives itself.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using ValteMex.Sftp.Shared;

namespace ValteMex.Sftp.Service
{
	[RunInstaller(true)]
	public class SftpServiceInstaller : Installer
	{
		private IContainer components;
		private ServiceProcessInstaller SftpServiceProcessInstaller;
		private ServiceInstaller SftpServiceInstallerObject;

	    public SftpServiceInstaller()
	    {
	        InitializeComponent();
	        // Assigned after InitializeComponent so it replaces the placeholder name set there.
	        SftpServiceInstallerObject.ServiceName = SftpConstants.SERVER_NAME;
	        SftpServiceInstallerObject.Description = "Provides SFTP and SCP services.";
	        SftpServiceInstallerObject.DisplayName = "ValteMex SFTP/SCP Server";
	        SftpServiceInstallerObject.StartType = ServiceStartMode.Manual;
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
			SftpServiceProcessInstaller = new ServiceProcessInstaller();
			SftpServiceInstallerObject = new ServiceInstaller();
			SftpServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
			SftpServiceProcessInstaller.Password = null;
			SftpServiceProcessInstaller.Username = null;
			SftpServiceInstallerObject.ServiceName = "Service1";
			Installers.AddRange(new Installer[] { SftpServiceProcessInstaller, SftpServiceInstallerObject });
		}
	}
}
