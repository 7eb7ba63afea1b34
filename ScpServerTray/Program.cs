using System;
using System.Windows.Forms;

namespace ScpServerTray
{
	internal static class Program
	{
		/// <summary>
		/// Runs the settings form, which shows the tray icon and starts the service. Closing the
		/// form ends the application only when the close button is set to exit.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new SettingsForm());
		}
	}
}
