/*
 * Creates, deletes and checks a logon task through the schtasks command. Each call runs one hidden
 * schtasks process and waits for it to exit.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace ScpServerTray
{
	/// <summary>
	/// Starts the tray at logon through a scheduled task, created, deleted and queried with
	/// schtasks.
	/// </summary>
	public static class TaskSchedulerHelper
	{
		private const string TaskName = "ValteMexSftpTray";

		public static void ScheduleLoginTask()
		{
			// /F replaces an existing task of the same name, and the escaped inner quotes keep a
			// path with spaces as one command.
			Run("/Create /F /SC ONLOGON /TN " + TaskName + " /TR \"\\\"" + Application.ExecutablePath + "\\\"\"");
		}

		public static void UnscheduleLoginTask()
		{
			Run("/Delete /F /TN " + TaskName);
		}

		public static bool IsLoginTaskScheduled()
		{
			return Run("/Query /TN " + TaskName) == 0;
		}

		private static int Run(string arguments)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo("schtasks", arguments);
			startInfo.UseShellExecute = false;
			startInfo.CreateNoWindow = true;
			startInfo.RedirectStandardOutput = true;
			using (Process process = Process.Start(startInfo))
			{
				// Output is drained before waiting, so a full pipe can't block the child; the text
				// itself is dropped.
				process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}
	}
}
