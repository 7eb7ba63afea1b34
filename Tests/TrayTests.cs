/*
 * Drives the tray's SettingsForm as a user would, reading its private controls by reflection and
 * pumping its messages with Until until the expected state appears. Each test writes known
 * settings with WriteSettings, opens a form with Open, which starts the service, and checks the
 * form's controls, its tray icon, the service's lock file or the settings file written on OK.
 * Message boxes are answered by a timer armed in Answer before the action that shows them. Dispose
 * kills any service recorded in the lock file and then restores the settings file saved when the
 * test instance was built.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ScpServerTray;
using ValteMex.Sftp.Shared;
using Xunit;

// The tray tests move the service exe away for a while, so no test runs beside them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValteMex.Sftp.Tests
{
	/// <summary>
	/// The tray's settings form under Xvfb, on the real settings file, which is put back at the
	/// end; the service that the form starts is stopped.
	/// </summary>
	public class TrayTests : IDisposable
	{
		/// <summary>
		/// The same file the tray and service use, so these tests overwrite the real settings.
		/// </summary>
		private static readonly string SettingsFile = SftpConstants.GetFullPathToSettings();

		/// <summary>
		/// The running service's process id is read from this lock file in the temp folder.
		/// </summary>
		private static readonly string LockFile = Path.Combine(Path.GetTempPath(), SftpConstants.SERVER_NAME + ".lock");

		/// <summary>
		/// Taken when each test's instance is built; null means there was no file, so Dispose
		/// deletes the one the test wrote.
		/// </summary>
		private readonly byte[] saved = File.Exists(SettingsFile) ? File.ReadAllBytes(SettingsFile) : null;

		/// <summary>
		/// The root folder written into the settings; Open watches for this path to know the form
		/// has loaded them.
		/// </summary>
		private readonly string root = ListenerTests.NewFolder();

		public TrayTests()
		{
			// The schtasks stand-in, for "run at logon".
			string tools = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/tools"));
			// Appended with the Unix separator, so the tools folder is searched after every
			// existing PATH entry.
			Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + ":" + tools);
		}

		public void Dispose()
		{
			// The service is stopped before the settings file is put back.
			StopService();
			if (saved == null)
			{
				File.Delete(SettingsFile);
			}
			else
			{
				File.WriteAllBytes(SettingsFile, saved);
			}
		}

		/// <summary>
		/// Reads a non-public instance field by name; a wrong name makes GetField return null and
		/// the call throw NullReferenceException.
		/// </summary>
		private static T Field<T>(SettingsForm form, string name) => (T)typeof(SettingsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

		private static Icon TrayIcon(SettingsForm form) => Field<NotifyIcon>(form, "trayIcon").Icon;

		/// <summary>Runs the form's messages, its poll timer's among them, until done holds.</summary>
		private static void Until(Func<bool> done)
		{
			// Polls every 50 ms for at most 30 s, with DoEvents running pending messages and timer
			// ticks; the final assert fails the test if done is still false.
			for (var watch = Stopwatch.StartNew(); !done() && watch.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(50))
			{
				Application.DoEvents();
			}
			Assert.True(done());
		}

		/// <summary>Clicks a button as a user does, on its tab.</summary>
		private static void Click(SettingsForm form, string name)
		{
			var button = Field<Button>(form, name);
			// Selects each enclosing tab, because PerformClick only clicks a button that can be
			// selected, and a button on a hidden tab cannot be.
			for (Control control = button; control != null; control = control.Parent)
			{
				if (control is TabPage tab)
				{
					Field<TabControl>(form, "tabControl1").SelectedTab = tab;
				}
			}
			button.PerformClick();
		}

		/// <summary>Answers the next message box as a user does, and gives its caption once it has been answered.</summary>
		private static Func<string> Answer(DialogResult result)
		{
			string caption = null;
			// A Windows Forms timer ticks on the UI thread, so it still runs while the modal
			// message box pumps messages.
			var timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += (sender, e) =>
			{
				// The box is found among the open forms by its class name.
				Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
				if (box != null)
				{
					// Disposed at once so only the next box is answered; setting DialogResult
					// closes the modal box, and the caption is kept for the caller.
					timer.Dispose();
					caption = box.Text;
					box.DialogResult = result;
				}
			};
			timer.Start();
			// Gives null until a box has been answered.
			return () => caption;
		}

		private static void StopService()
		{
			// An empty lock file or one without a number is left alone.
			if (File.Exists(LockFile) && int.TryParse(File.ReadAllText(LockFile).Trim(), out int pid))
			{
				// kill sends SIGTERM; waiting until /proc has no entry for the pid makes sure the
				// process has exited.
				Process.Start("kill", pid.ToString()).WaitForExit();
				Until(() => !Directory.Exists("/proc/" + pid));
				// A service killed before it has set up its signal handlers leaves the lock file.
				File.Delete(LockFile);
			}
		}

		private void WriteSettings(int port)
		{
			var users = new SftpUsers();
			users.Add("alice", "secret");
			// Alice's password and the two addresses are the values the form tests expect to see
			// loaded.
			SftpServerSettings.WriteSettings(new SftpServerSettings
			{
				AllowedOps = AllowedOperationFlags.Download | AllowedOperationFlags.ListDirectory,
				AllowScp = false,
				AllowFileOverwrite = true,
				BindingAddresses = new[] { "127.0.0.1", "10.0.0.0/8" },
				ClientAliveInterval = 30,
				PortNumber = (ushort)port,
				RootDirectory = root,
				Users = users
			});
		}

		/// <summary>Shows a new form, which starts the service, and waits until it has read the settings.</summary>
		private SettingsForm Open()
		{
			var form = new SettingsForm();
			form.Show();
			// The form loads the settings after it is shown, so the root text box is the sign that
			// loading has finished.
			Until(() => Field<TextBox>(form, "txtRootDir").Text == root);
			return form;
		}

		[Fact]
		public void TheFormStartsTheServiceBesideItAndTheIconShowsMissingStoppedOrRunning()
		{
			WriteSettings(ListenerTests.FreePort());
			// No earlier service may be running, or the first form would find it.
			StopService();
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SftpConstants.SERVER_NAME + ".exe");
			SettingsForm first;
			// With the exe gone, the form cannot start the service: it must show the error icon
			// and leave no lock file.
			File.Move(exe, exe + ".away");
			try
			{
				first = Open();
				Assert.Same(Field<Icon>(first, "_iconErr"), TrayIcon(first));
				Assert.False(File.Exists(LockFile));
			}
			finally
			{
				// Put back in finally so a failed assert does not leave later tests without the
				// service exe.
				File.Move(exe + ".away", exe);
			}
			using (first)
			{
				// Once the exe is back, the first form's poll is expected to switch to the stopped
				// icon without starting anything.
				Until(() => TrayIcon(first) == Field<Icon>(first, "_iconStopped"));
				using (var second = Open())
				{
					// The second form starts the service, and the process named in the lock file
					// must be running under mono-service.
					Until(() => TrayIcon(second) == Field<Icon>(second, "_iconRunning"));
					Assert.Contains("mono-service", File.ReadAllText("/proc/" + File.ReadAllText(LockFile).Trim() + "/cmdline"));
				}
			}
		}

		[Fact]
		public void TheFormLoadsTheSettingsFileAndOkWritesWhatWasChanged()
		{
			int port = ListenerTests.FreePort();
			WriteSettings(port);
			bool runOnLogin, closeMinimizes;
			using (var form = Open())
			{
				Assert.True(Field<CheckBox>(form, "cbFileDownload").Checked && Field<CheckBox>(form, "cbDirList").Checked);
				Assert.False(Field<CheckBox>(form, "cbFileUpload").Checked || Field<CheckBox>(form, "cbFileDelete").Checked);
				Assert.True(Field<CheckBox>(form, "cbFileAllowOverwrite").Checked);
				// AllowScp false in the file maps to the SFTP protocol entry.
				Assert.Equal("SFTP", Field<ComboBox>(form, "cmbProtocol").SelectedItem.ToString());
				// A custom address list selects the custom radio button.
				Assert.True(Field<RadioButton>(form, "rbIpCustom").Checked);
				Assert.Equal(new[] { "127.0.0.1", "10.0.0.0/8" }, Field<ListBox>(form, "lbxIpAddresses").Items.Cast<string>());
				Assert.Equal(port, (int)Field<NumericUpDown>(form, "nudPortNum").Value);
				Assert.Equal("30", Field<TextBox>(form, "txtClientAliveInterval").Text);
				Assert.Equal(new[] { "alice" }, Field<ListBox>(form, "lbxUsers").Items.Cast<string>());

				Field<CheckBox>(form, "cbFileUpload").Checked = true;
				// Index 1 is expected to mean SCP only, as the final asserts on AllowScp and
				// AllowSftp show.
				Field<ComboBox>(form, "cmbProtocol").SelectedIndex = 1;
				Field<NumericUpDown>(form, "nudPortNum").Value = port + 1;
				Field<TextBox>(form, "txtIpEntry").Text = "::1";
				Click(form, "btnIpAdd");
				// New clears the user fields; Update then adds bob with the typed password.
				Click(form, "btnUserNew");
				Field<TextBox>(form, "txtUsername").Text = "bob";
				Field<TextBox>(form, "txtPassword").Text = "pass";
				Click(form, "btnUserUpdate");
				// A new password for alice survives a Cancel in the prompt, and Apply saves it.
				Field<ListBox>(form, "lbxUsers").SelectedItem = "alice";
				Field<TextBox>(form, "txtPassword").Text = "changed";
				// Armed before the selection change, because the prompt is modal and blocks the
				// next line until it is answered.
				Answer(DialogResult.Cancel);
				Field<ListBox>(form, "lbxUsers").SelectedItem = "bob";
				Assert.Equal("changed", Field<TextBox>(form, "txtPassword").Text);
				Click(form, "btnUserUpdate");
				// Tray-only settings are flipped and kept, so they can be compared after the
				// reload below.
				runOnLogin = form.RunOnLogin = !form.RunOnLogin;
				closeMinimizes = form.CloseButtonMinimizes = !form.CloseButtonMinimizes;
				Click(form, "btnOK");
				Assert.Equal(DialogResult.OK, form.DialogResult);
			}
			// Read back only after the form is disposed, from the file OK wrote.
			var written = SftpServerSettings.ReadSettings();
			Assert.Equal(AllowedOperationFlags.Upload | AllowedOperationFlags.Download | AllowedOperationFlags.ListDirectory, written.AllowedOps);
			Assert.True(written.AllowScp && !written.AllowSftp && written.AllowFileOverwrite);
			Assert.Equal(port + 1, written.PortNumber);
			Assert.Equal(new[] { "127.0.0.1", "10.0.0.0/8", "::1" }, written.BindingAddresses);
			Assert.Equal(30, written.ClientAliveInterval);
			Assert.Equal(root, written.RootDirectory);
			Assert.True(written.Users.Validate("alice", "changed") && written.Users.Validate("bob", "pass"));
			// As on the next start, the tray's own setting is read again from the user's file.
			((ApplicationSettingsBase)typeof(SettingsForm).Assembly.GetType("ScpServerTray.AppSettings").GetProperty("Default").GetValue(null)).Reload();
			using (var again = Open())
			{
				Assert.Equal(runOnLogin, again.RunOnLogin);
				Assert.Equal(closeMinimizes, again.CloseButtonMinimizes);
			}
		}

		[Fact]
		public void OkRefusesAnEmptyRootFolderNoAddressOrABadIntervalAndLeavesTheFileAsItWas()
		{
			WriteSettings(ListenerTests.FreePort());
			// Kept so the end of the test can check that no failed OK changed a single byte.
			byte[] before = File.ReadAllBytes(SettingsFile);
			using (var form = Open())
			{
				var errors = Field<ErrorProvider>(form, "errProvider");
				Field<TextBox>(form, "txtRootDir").Text = "";
				Click(form, "btnOK");
				// The error for an empty root folder is shown beside the browse button.
				Assert.Equal("Please enter a full path.", errors.GetError(Field<Button>(form, "btnRootBrowse")));
				Field<TextBox>(form, "txtRootDir").Text = root;

				// Each bad entry must disable Add: an octet above 255, a prefix past 32 bits for
				// IPv4 or 128 for IPv6, and a host name.
				foreach (string bad in new[] { "300.1.2.3", "10.1.2.3/33", "::1/129", "host" })
				{
					Field<TextBox>(form, "txtIpEntry").Text = bad;
					Assert.False(Field<Button>(form, "btnIpAdd").Enabled, bad);
				}
				// An empty custom list is refused on OK, with the error shown on the custom radio
				// button.
				Click(form, "btnIpClear");
				Click(form, "btnOK");
				Assert.StartsWith("Please enter at least one IP address", errors.GetError(Field<RadioButton>(form, "rbIpCustom")));
				// One valid address is added back so only the interval is left to fail.
				Field<TextBox>(form, "txtIpEntry").Text = "10.1.2.3";
				Click(form, "btnIpAdd");

				// The test expects 40000 to fall outside the accepted range.
				Field<TextBox>(form, "txtClientAliveInterval").Text = "40000";
				Click(form, "btnOK");
				Assert.StartsWith("The value has to be", errors.GetError(Field<TextBox>(form, "txtClientAliveInterval")));
				// The form stays open, without an OK result, while any field is in error.
				Assert.NotEqual(DialogResult.OK, form.DialogResult);
			}
			Assert.Equal(before, File.ReadAllBytes(SettingsFile));
		}

		[Fact]
		public void CreateDirectoryMakesAMissingRootFolderAndSaysWhenItCannot()
		{
			WriteSettings(ListenerTests.FreePort());
			using (var form = Open())
			{
				var create = Field<ToolStripMenuItem>(form, "tsmiCreateDir");
				// A nested path is created in one click, including its missing parent.
				Field<TextBox>(form, "txtRootDir").Text = Path.Combine(root, "new", "sub");
				create.PerformClick();
				Assert.True(Directory.Exists(Path.Combine(root, "new", "sub")));

				// /sys does not allow new folders, so creating fails and an error box captioned
				// "Error" is expected.
				Field<TextBox>(form, "txtRootDir").Text = "/sys/sftp/sub";
				// Armed before the click, as the message box it answers is modal.
				var answered = Answer(DialogResult.OK);
				create.PerformClick();
				Assert.Equal("Error", answered());
			}
		}
	}
}
