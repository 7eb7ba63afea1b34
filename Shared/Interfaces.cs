using System;

namespace ValteMex.Sftp.Shared
{
	/// <summary>
	/// The SSH listener the service runs; Reconfigure applies new settings, ReloadPrivateKey the
	/// host key files.
	/// </summary>
	public interface IListener : IDisposable
	{
		void Reconfigure(SftpServerSettings settings);

		void ReloadPrivateKey();
	}

	public interface IScpServerLogger
	{
		void Error(string msg, Exception exception);

		void Info(string msg);
	}

	public interface ISettingsProvider
	{
		/// <summary>
		/// Throws FormatException when the settings file can't be parsed.
		/// </summary>
		SftpServerSettings ReadSettings();
	}

	public interface ISettingsPermissionApplier
	{
		void Apply(string settingsFilePath);
	}

	public interface IFipsHelper
	{
		bool IsFipsEnabled(SftpServerSettings settings);
	}
}
