using System.Drawing;
using System.Resources;

namespace ScpServerTray.Properties
{
	/// <summary>
	/// The tray's status icons and menu images from Resources.resx.
	/// </summary>
	internal static class Resources
	{
		private static readonly ResourceManager ResourceManager = new ResourceManager("ScpServerTray.Properties.Resources", typeof(Resources).Assembly);

		internal static Icon sftpserver_running => (Icon)ResourceManager.GetObject("sftpserver_running");

		internal static Icon sftpserver_stopped => (Icon)ResourceManager.GetObject("sftpserver_stopped");

		internal static Icon Error_Icon => (Icon)ResourceManager.GetObject("Error_Icon");

		internal static Bitmap Start => (Bitmap)ResourceManager.GetObject("Start");

		internal static Bitmap Stop => (Bitmap)ResourceManager.GetObject("Stop");
	}
}
