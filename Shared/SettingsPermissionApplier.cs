using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ValteMex.Sftp.Shared
{
	/// <summary>
	/// Lets local users modify the settings file the service created, so the tray can save it.
	/// Where the platform has no file ACLs, this is logged and the service goes on.
	/// </summary>
	public sealed class SettingsPermissionApplier : ISettingsPermissionApplier
	{
		private readonly FileAccessControl fileAccessControl;
		private readonly IScpServerLogger logger;

		public SettingsPermissionApplier(RegistryHelper registryHelper, FileAccessControl fileAccessControl, IScpServerLogger logger)
		{
			this.fileAccessControl = fileAccessControl ?? throw new ArgumentNullException(nameof(fileAccessControl));
			this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		public void Apply(string settingsFilePath)
		{
			try
			{
				fileAccessControl.AllowUsersToModify(settingsFilePath);
				logger.Info("Permissions applied to " + settingsFilePath + ".");
			}
			catch (Exception ex) when (ex is PlatformNotSupportedException || ex is NotImplementedException)
			{
				logger.Error("File permissions are not supported here; " + settingsFilePath + " is left as it is.", ex);
			}
		}
	}

	public sealed class FileAccessControl
	{
		public void AllowUsersToModify(string path)
		{
			FileSecurity security = File.GetAccessControl(path);
			security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
				FileSystemRights.Modify, AccessControlType.Allow));
			File.SetAccessControl(path, security);
		}
	}
}
