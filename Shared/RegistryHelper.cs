/*
 * Adds, removes and checks the current user's Run-key value that starts the entry program at
 * logon.
 */
using System.Reflection;
using Microsoft.Win32;

namespace ValteMex.Sftp.Shared
{
	/// <summary>
	/// The current user's Run key entry that starts the tray at logon.
	/// </summary>
	public sealed class RegistryHelper
	{
		private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
		private const string ValueName = "ValteMexSftpTray";

		public static void WriteRegistryKey()
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
			{
				// The path is quoted so that Windows reads a path containing spaces as one
				// program.
				key.SetValue(ValueName, "\"" + Assembly.GetEntryAssembly().Location + "\"");
			}
		}

		public static void RemoveRegistryKey()
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
			{
				// A missing Run key or a missing value is not an error; nothing is deleted then.
				key?.DeleteValue(ValueName, false);
			}
		}

		public static bool IsRegistryKeyPresent()
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
			{
				return key?.GetValue(ValueName) != null;
			}
		}
	}
}
