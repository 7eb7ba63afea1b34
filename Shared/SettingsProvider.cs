using System;

namespace ValteMex.Sftp.Shared
{
	/// <summary>
	/// Reads the service's settings from the file its constants name; a file that can't be parsed
	/// is logged and its FormatException rethrown.
	/// </summary>
	public sealed class SettingsProvider : ISettingsProvider
	{
		private readonly ISftpConstants sftpConstants;
		private readonly IScpServerLogger logger;

		public SettingsProvider(ISftpConstants sftpConstants, IScpServerLogger logger)
		{
			this.sftpConstants = sftpConstants ?? throw new ArgumentNullException(nameof(sftpConstants));
			this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		public SftpServerSettings ReadSettings()
		{
			string path = sftpConstants.GetFullPathToSettings();
			try
			{
				SftpServerSettings settings = SftpServerSettings.Read(path);
				logger.Info("Settings read from " + path + ".");
				return settings;
			}
			catch (FormatException ex)
			{
				logger.Error("Can't parse the settings file " + path + ".", ex);
				throw;
			}
		}
	}
}
