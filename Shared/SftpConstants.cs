using System;
using System.IO;

namespace ValteMex.Sftp.Shared
{
	/// <summary>
	/// Names shared by the service and the tray: the service name and the settings file, whose
	/// folder also holds the host key files.
	/// </summary>
	public static class SftpConstants
	{
		public const string SERVER_NAME = "ValteMexSftpService";

		public static string GetFullPathToSettings()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				"ValteMex", "Sftp", "SftpSettings.xml");
		}
	}

	public interface ISftpConstants
	{
		TimeSpan SettingsReloadWait { get; }

		string GetFullPathToSettings();

		string PrivateKeyFilenameRsa { get; }

		string PrivateKeyFilenameDsa { get; }

		string PrivateKeyFilenameEcdsa { get; }

		string SettingsFilename { get; }
	}

	/// <summary>
	/// ISftpConstants over SftpConstants; the key file names are those the Listener writes.
	/// </summary>
	public sealed class SftpConstantsWrapper : ISftpConstants
	{
		public TimeSpan SettingsReloadWait => TimeSpan.FromSeconds(2);

		public string GetFullPathToSettings() => SftpConstants.GetFullPathToSettings();

		public string PrivateKeyFilenameRsa => "sftp.rsa";

		public string PrivateKeyFilenameDsa => "sftp.dsa";

		public string PrivateKeyFilenameEcdsa => "sftp.ecdsa";

		public string SettingsFilename => Path.GetFileName(GetFullPathToSettings());
	}
}
