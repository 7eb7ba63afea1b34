using System.Configuration;

namespace ScpServerTray
{
	/// <summary>
	/// The tray's own per-user settings, kept in the user's configuration file.
	/// </summary>
	internal sealed class AppSettings : ApplicationSettingsBase
	{
		public static AppSettings Default { get; } = (AppSettings)Synchronized(new AppSettings());

		[UserScopedSetting]
		[DefaultSettingValue("True")]
		public bool CloseButtonMinimizes
		{
			get
			{
				return (bool)this["CloseButtonMinimizes"];
			}
			set
			{
				this["CloseButtonMinimizes"] = value;
			}
		}
	}
}
