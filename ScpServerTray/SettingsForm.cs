/*
 * Lets a user edit the transfer service's settings in a tabbed dialog and tracks the service from
 * a notification-area icon. On first show, the form reads stored settings into its controls
 * through the Settings setter. Edits stay in the controls and in a working user set until OK
 * validates everything, builds a fresh settings object, writes it and applies the run-at-logon
 * choice. Construction starts the service, and a two-second timer keeps the tray icon in step with
 * whether the service is installed and running. When the user closes the form, it is hidden unless
 * the stored preference says the application should exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using ScpServerTray.Properties;
using ValteMex.Sftp.Shared;

namespace ScpServerTray
{
	public class SettingsForm : Form
	{
		/// <summary>
		/// Values for the protocol combo. The constructor adds them in the order Both, SCP, SFTP,
		/// and OK maps the selected value back to the two allow flags.
		/// </summary>
		private enum TransferProtocol
		{
			Both,
			SFTP,
			SCP
		}

		/// <summary>
		/// Holds a single value, which the constructor and the Settings setter both select.
		/// </summary>
		private enum SSHVersion
		{
			SSH2 = 2
		}

		/// <summary>
		/// Last settings saved by OK. The Settings setter fills the controls without storing its
		/// value here, so the getter returns null until OK succeeds.
		/// </summary>
		private SftpServerSettings _settings;

		/// <summary>
		/// Working user set edited on the Users tab. The Settings setter replaces it, and OK saves
		/// it, or saves null when it is empty.
		/// </summary>
		private SftpUsers _users = new SftpUsers();

		/// <summary>
		/// True while a single existing user is loaded into the detail fields. It keeps Apply's
		/// state fixed and decides whether leaving the edit prompts to save a typed password.
		/// </summary>
		private bool _userEditingExisting;

		private SftpServerController _controller;

		private Icon _iconErr;

		private Icon _iconStopped;

		private Icon _iconRunning;

		/// <summary>
		/// Read once in the constructor from the stored preference and used by OnFormClosing.
		/// Toggling the close radio buttons does not change it anywhere in this class.
		/// </summary>
		private bool _appExitsOnClose;

		private IContainer components;

		private TabControl tabControl1;

		private TabPage tpBindings;

		private Button btnOK;

		private Button btnCancel;

		private Label label1;

		private NumericUpDown nudPortNum;

		private Label label2;

		private GroupBox grpIpConfig;

		private Button btnIpClear;

		private Button btnIpRemove;

		private TextBox txtIpEntry;

		private ListBox lbxIpAddresses;

		private Button btnIpAdd;

		private RadioButton rbIpBindAll;

		private GroupBox grpIpCustomBinding;

		private RadioButton rbIpCustom;

		private ToolTip toolTip;

		private TabPage tpGeneral;

		private Label label4;

		private TextBox txtRootDir;

		private Button btnRootBrowse;

		private Button btnDirNoExist;

		private ContextMenuStrip cmsCreateDir;

		private ToolStripMenuItem tsmiCreateDir;

		private GroupBox groupBox1;

		private GroupBox groupBox2;

		private ComboBox cmbProtocol;

		private Label label3;

		private GroupBox groupBox3;

		private CheckBox cbDirDelete;

		private CheckBox cbDirCreate;

		private CheckBox cbDirList;

		private CheckBox cbFileRename;

		private CheckBox cbFileDelete;

		private CheckBox cbFileDownload;

		private CheckBox cbFileUpload;

		private Label label5;

		private GroupBox grpFileOverwrite;

		private CheckBox cbFileAutoRename;

		private CheckBox cbFileAllowOverwrite;

		private Label label6;

		private TabPage tpUsers;

		private GroupBox grpUserDetails;

		private GroupBox grpUserList;

		private Button btnUsersClear;

		private Button btnUsersRemSelected;

		private ListBox lbxUsers;

		private TextBox txtPassword;

		private Label label8;

		private Label label7;

		private TextBox txtUsername;

		private Button btnUserUpdate;

		private Label label9;

		private Button btnUserNew;

		private Button btnUserCancel;

		private ErrorProvider errProvider;

		private TabPage tpStartup;

		private GroupBox groupBox4;

		private RadioButton rbCloseExit;

		private RadioButton rbCloseMinimize;

		private CheckBox cbRunOnLogin;

		private Label label10;

		private ComboBox cmbSshVersion;

		private TextBox txtClientAliveInterval;

		private Label label11;

		private CheckBox cbAllowAnonymousLogin;

		private ContextMenuStrip cmsTray;

		private ToolStripMenuItem openValteMexSFTPSCPServerToolStripMenuItem;

		private ToolStripSeparator toolStripSeparator4;

		private ToolStripMenuItem tsmiStartFromTray;

		private ToolStripMenuItem tsmiStopFromTray;

		private ToolStripSeparator toolStripSeparator3;

		private ToolStripMenuItem openRootFolderToolStripMenuItem;

		private ToolStripSeparator toolStripSeparator5;

		private ToolStripMenuItem exitToolStripMenuItem1;

		private NotifyIcon trayIcon;

		private Timer tmServicePoll;

		private ToolStripMenuItem helpToolStripMenuItem;

		private ToolStripMenuItem aboutToolStripMenuItem;

		/// <summary>
		/// The getter and setter are not symmetric: the setter only copies the value into the
		/// controls and the working user set, while the getter returns what OK last saved.
		/// </summary>
		public SftpServerSettings Settings
		{
			get
			{
				return this._settings;
			}
			set
			{
				// Each permission checkbox mirrors one flag bit of AllowedOps.
				this.cbDirCreate.Checked = (value.AllowedOps & AllowedOperationFlags.CreateDirectory) != 0;
				this.cbDirDelete.Checked = (value.AllowedOps & AllowedOperationFlags.RemoveDirectory) != 0;
				this.cbDirList.Checked = (value.AllowedOps & AllowedOperationFlags.ListDirectory) != 0;
				this.cbFileDelete.Checked = (value.AllowedOps & AllowedOperationFlags.Delete) != 0;
				this.cbFileDownload.Checked = (value.AllowedOps & AllowedOperationFlags.Download) != 0;
				this.cbFileRename.Checked = (value.AllowedOps & AllowedOperationFlags.Rename) != 0;
				this.cbFileUpload.Checked = (value.AllowedOps & AllowedOperationFlags.Upload) != 0;
				this.cbFileAutoRename.Checked = value.AutoRenameOnOverwrite;
				this.cbFileAllowOverwrite.Checked = value.AllowFileOverwrite;
				// Maps the two allow flags to one combo value: SCP and SFTP both on gives Both,
				// SCP alone gives SCP, and SCP off gives SFTP whatever AllowSftp holds.
				TransferProtocol protocol;
				if (value.AllowScp)
				{
					protocol = value.AllowSftp ? TransferProtocol.Both : TransferProtocol.SCP;
				}
				else
				{
					protocol = TransferProtocol.SFTP;
				}
				this.cmbProtocol.SelectedItem = protocol;
				this.cmbSshVersion.SelectedItem = SSHVersion.SSH2;
				this.txtClientAliveInterval.Text = value.ClientAliveInterval.ToString();
				this.lbxIpAddresses.Items.Clear();
				bool bindsAnyIPv4 = false;
				bool bindsAnyIPv6 = false;
				foreach (string address in value.BindingAddresses)
				{
					// Entries that fail to parse, and IPv6 entries on a host without IPv6, are
					// left out of the list box, so a later OK in custom mode saves only what
					// remains.
					if (!ParseNet(address, out var addr, out _))
					{
						continue;
					}
					if (addr.AddressFamily == AddressFamily.InterNetworkV6 && !Socket.OSSupportsIPv6)
					{
						continue;
					}
					if (addr.Equals(IPAddress.Any))
					{
						bindsAnyIPv4 = true;
					}
					if (addr.Equals(IPAddress.IPv6Any))
					{
						bindsAnyIPv6 = true;
					}
					this.lbxIpAddresses.Items.Add(address);
				}
				if (bindsAnyIPv4 && (!Socket.OSSupportsIPv6 || bindsAnyIPv6))
				{
					this.rbIpBindAll.Checked = true;
				}
				else
				{
					this.rbIpCustom.Checked = true;
				}
				// A stored port outside the control's 1 to 65535 range makes this assignment
				// throw.
				this.nudPortNum.Value = value.PortNumber;
				this.txtRootDir.Text = value.RootDirectory;
				this._users = value.Users ?? new SftpUsers();
				this.lbxUsers.Items.Clear();
				if (this._users != null)
				{
					foreach (string username in this._users.GetUsernames())
					{
						this.lbxUsers.Items.Add(username);
						// Clear is enabled once any name is listed; an empty set leaves its state
						// unchanged.
						this.btnUsersClear.Enabled = true;
					}
				}
				this.cbAllowAnonymousLogin.Checked = value.AllowAnonymousLogin;
				// The checkbox's CheckedChanged handler also runs when the assignment above
				// changes its value, which disables both user groups.
				if (value.AllowAnonymousLogin)
				{
					this.grpUserList.Enabled = false;
				}
			}
		}

		/// <summary>
		/// Mirrors the checkbox only. OK writes the choice to the registry or the task scheduler,
		/// and Shown reads it back.
		/// </summary>
		public bool RunOnLogin
		{
			get
			{
				return this.cbRunOnLogin.Checked;
			}
			set
			{
				this.cbRunOnLogin.Checked = value;
			}
		}

		/// <summary>
		/// Mirrors the close radio buttons; _appExitsOnClose is not derived from this property.
		/// </summary>
		public bool CloseButtonMinimizes
		{
			set
			{
				if (value)
				{
					this.rbCloseMinimize.Checked = true;
				}
				else
				{
					this.rbCloseExit.Checked = true;
				}
			}
			get
			{
				return this.rbCloseMinimize.Checked;
			}
		}

		/// <summary>
		/// Starts the service as soon as the form is constructed, before it is shown, then fills
		/// the protocol and SSH combos and sets their default selections.
		/// </summary>
		public SettingsForm()
		{
			this.InitializeComponent();
			this._controller = new SftpServerController();
			this._appExitsOnClose = !AppSettings.Default.CloseButtonMinimizes;
			this.Start();
			this._iconRunning = Resources.sftpserver_running;
			this._iconStopped = Resources.sftpserver_stopped;
			this._iconErr = Resources.Error_Icon;
			this.cmbProtocol.Items.Add(TransferProtocol.Both);
			this.cmbProtocol.Items.Add(TransferProtocol.SCP);
			this.cmbProtocol.Items.Add(TransferProtocol.SFTP);
			this.cmbProtocol.SelectedItem = TransferProtocol.Both;
			this.cmbSshVersion.Items.Add(SSHVersion.SSH2);
			this.cmbSshVersion.SelectedItem = SSHVersion.SSH2;
		}

		/// <summary>
		/// Validates as the user types, so Add is enabled only for an entry that ParseNet accepts
		/// and the host can bind. An empty or blank box clears any error instead of flagging it.
		/// </summary>
		private void txtIpEntry_TextChanged(object sender, EventArgs e)
		{
			if (string.IsNullOrEmpty(this.txtIpEntry.Text.Trim()))
			{
				this.btnIpAdd.Enabled = false;
				this.errProvider.SetError(this.txtIpEntry, string.Empty);
				return;
			}
			if (!ParseNet(this.txtIpEntry.Text, out var addr, out _))
			{
				this.btnIpAdd.Enabled = false;
				this.errProvider.SetError(this.txtIpEntry, "Please enter a valid IP address or IP address plus subnet mask in CIDR notation.");
			}
			else if (addr.AddressFamily == AddressFamily.InterNetworkV6 && !Socket.OSSupportsIPv6)
			{
				this.btnIpAdd.Enabled = false;
				this.errProvider.SetError(this.txtIpEntry, "IPv6 not installed; please enter a valid IPv4 address or IPv4 address plus subnet mask in CIDR notation.");
			}
			else
			{
				this.btnIpAdd.Enabled = true;
				this.errProvider.SetError(this.txtIpEntry, string.Empty);
			}
		}

		private static bool ParseNet(string net, out IPAddress addr, out ushort mask)
		{
			addr = null;
			mask = 0;
			if (net == null)
			{
				return false;
			}
			net = net.Trim();
			if (net.Length == 0)
			{
				return false;
			}
			if (net.Contains("/"))
			{
				string[] parts = net.Split('/');
				if (parts.Length != 2)
				{
					return false;
				}
				if (!IPAddress.TryParse(parts[0], out addr))
				{
					return false;
				}
				if (!ushort.TryParse(parts[1], out mask))
				{
					return false;
				}
				switch (addr.AddressFamily)
				{
				default:
					return false;
				case AddressFamily.InterNetwork:
					if (mask > 32)
					{
						return false;
					}
					break;
				case AddressFamily.InterNetworkV6:
					if (mask > 128)
					{
						return false;
					}
					break;
				}
				return true;
			}
			if (!IPAddress.TryParse(net, out addr))
			{
				return false;
			}
			switch (addr.AddressFamily)
			{
			default:
				return false;
			case AddressFamily.InterNetwork:
				mask = 32;
				break;
			case AddressFamily.InterNetworkV6:
				mask = 128;
				break;
			}
			return true;
		}

		private void btnIpAdd_Click(object sender, EventArgs e)
		{
			if (!ParseNet(this.txtIpEntry.Text, out var addr, out var mask))
			{
				return;
			}
			foreach (string item in this.lbxIpAddresses.Items)
			{
				if (ParseNet(item, out var listedAddr, out var listedMask) && listedAddr.Equals(addr) && mask == listedMask)
				{
					this.lbxIpAddresses.SelectedItem = item;
					return;
				}
			}
			switch (addr.AddressFamily)
			{
			case AddressFamily.InterNetwork:
				if (mask == 32)
				{
					this.lbxIpAddresses.Items.Add(addr.ToString());
				}
				else
				{
					this.lbxIpAddresses.Items.Add(addr.ToString() + "/" + mask);
				}
				break;
			case AddressFamily.InterNetworkV6:
				if (mask == 128)
				{
					this.lbxIpAddresses.Items.Add(addr.ToString());
				}
				else
				{
					this.lbxIpAddresses.Items.Add(addr.ToString() + "/" + mask);
				}
				break;
			}
			this.txtIpEntry.Clear();
			// Adding an entry also clears the empty-list error that OK may have set on the custom
			// radio button.
			this.errProvider.SetError(this.rbIpCustom, string.Empty);
			this.errProvider.SetError(this.txtIpEntry, string.Empty);
		}

		private void radioBindingTypeChangedHandler(object sender, EventArgs e)
		{
			// Wired to both radio buttons, so the custom address group is enabled exactly when
			// bind-all is unchecked.
			this.grpIpCustomBinding.Enabled = !this.rbIpBindAll.Checked;
		}

		private void btnIpRemove_Click(object sender, EventArgs e)
		{
			// Selected items are copied first, because removing from Items changes SelectedItems
			// while it is being enumerated.
			foreach (object item in new ArrayList(this.lbxIpAddresses.SelectedItems))
			{
				this.lbxIpAddresses.Items.Remove(item);
			}
		}

		private void btnIpClear_Click(object sender, EventArgs e)
		{
			this.lbxIpAddresses.Items.Clear();
		}

		private void txtIpEntry_KeyDown(object sender, KeyEventArgs e)
		{
			// KeyData matches only an unmodified Enter. The key is marked handled, and the Add
			// click runs only when Add is enabled, that is, when the entry is valid.
			if (e.KeyData == Keys.Return)
			{
				e.Handled = true;
				if (this.btnIpAdd.Enabled)
				{
					this.btnIpAdd_Click(this.btnIpAdd, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// When the form should not exit on close, user-initiated closes (including the Cancel
		/// button) are cancelled and the form is hidden. Shutdown, Application.Exit and Task
		/// Manager fall through to a real close, and when _appExitsOnClose is true every close
		/// proceeds.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (!this._appExitsOnClose)
			{
				switch (e.CloseReason)
				{
				case CloseReason.WindowsShutDown:
				case CloseReason.ApplicationExitCall:
				case CloseReason.TaskManagerClosing:
					break;
				case CloseReason.None:
				case CloseReason.MdiFormClosing:
				case CloseReason.UserClosing:
				case CloseReason.FormOwnerClosing:
					e.Cancel = true;
					Hide();
					return;
				}
			}
			base.OnFormClosing(e);
		}

		/// <summary>
		/// Shows the create-directory button only for a path that has no invalid characters, is
		/// rooted, sits on a present logical drive, is already in full normalized form and does not
		/// exist. For example, "C:\srv\..\data" normalizes to "C:\data", differs from the text, and
		/// so hides the button.
		/// </summary>
		private void txtRootDir_TextChanged(object sender, EventArgs e)
		{
			string rootDir = this.txtRootDir.Text.Trim();
			if (rootDir.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
			{
				this.errProvider.SetError(this.btnRootBrowse, "Illegal characters in path.");
				this.btnDirNoExist.Visible = false;
			}
			else
			{
				try
				{
					if (!Path.IsPathRooted(rootDir))
					{
						this.btnDirNoExist.Visible = false;
						return;
					}
					if (!this.IsValidDrive(this.txtRootDir.Text.Trim()))
					{
						this.btnDirNoExist.Visible = false;
						return;
					}
					if (!Path.GetFullPath(this.txtRootDir.Text.Trim()).Equals(this.txtRootDir.Text.Trim()))
					{
						this.btnDirNoExist.Visible = false;
						return;
					}
				}
				catch
				{
					this.btnDirNoExist.Visible = false;
					this.errProvider.SetError(this.btnRootBrowse, "Illegal characters in path.");
					return;
				}
				this.errProvider.SetError(this.btnRootBrowse, string.Empty);
				if (!Directory.Exists(this.txtRootDir.Text.Trim()))
				{
					this.btnDirNoExist.Visible = true;
				}
				else
				{
					this.btnDirNoExist.Visible = false;
				}
			}
		}

		/// <summary>
		/// Repeats the full-path checks and refuses CD, network and no-root drives before creating
		/// anything.
		/// </summary>
		private void tsmiCreateDir_Click(object sender, EventArgs e)
		{
			if (!Path.IsPathRooted(this.txtRootDir.Text.Trim()) || !Path.GetFullPath(this.txtRootDir.Text.Trim()).Equals(this.txtRootDir.Text.Trim()))
			{
				return;
			}
			if (new List<DriveType> { DriveType.CDRom, DriveType.Network, DriveType.NoRootDirectory }.Contains(new DriveInfo(Path.GetPathRoot(this.txtRootDir.Text.Trim())).DriveType))
			{
				return;
			}
			// Builds missing folders from the top down. For "D:\a\b\c" with only "D:\" present,
			// the first pass climbs to "D:\a", whose parent exists, and creates it. The next pass
			// creates "D:\a\b", and the last finds the parent present, creates "D:\a\b\c" and
			// leaves the loop.
			// A folder that cannot be created, for lack of rights for example, is reported.
			string directory = this.txtRootDir.Text.Trim().TrimEnd(Path.DirectorySeparatorChar);
			try
			{
				while (!Directory.Exists(directory))
				{
					DirectoryInfo parent = Directory.GetParent(directory);
					if (parent.Exists)
					{
						Directory.CreateDirectory(directory);
						break;
					}
					while (!parent.Parent.Exists)
					{
						parent = parent.Parent;
					}
					parent.Create();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Cannot create directory.\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			// Re-runs validation so the create button hides once the folder exists.
			this.txtRootDir_TextChanged(null, null);
		}

		private void btnDirNoExist_Click(object sender, EventArgs e)
		{
			// Opens the create menu just below the button's bottom-left corner, converting that
			// point to screen coordinates.
			Point point = new Point(0, this.btnDirNoExist.Height);
			point = this.btnDirNoExist.PointToScreen(point);
			this.cmsCreateDir.Show(point);
		}

		private void btnRootBrowse_Click(object sender, EventArgs e)
		{
			FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
			folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
			folderBrowserDialog.ShowNewFolderButton = true;
			folderBrowserDialog.Description = "Choose a directory to serve as the root for the SFTP/SCP server.";
			string rootDir = this.txtRootDir.Text.Trim();
			// Only a rooted path is used as the starting selection; a relative or empty entry
			// leaves the dialog at its root folder.
			if (Path.IsPathRooted(rootDir))
			{
				folderBrowserDialog.SelectedPath = rootDir;
			}
			if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
			{
				this.txtRootDir.Text = folderBrowserDialog.SelectedPath;
			}
		}

		private void cbFileUpload_CheckedChanged(object sender, EventArgs e)
		{
			// Overwrite options only matter for uploads, so their group follows the upload
			// checkbox, just as auto-rename follows allow-overwrite.
			this.grpFileOverwrite.Enabled = this.cbFileUpload.Checked;
		}

		private void cbFileAllowOverwrite_CheckedChanged(object sender, EventArgs e)
		{
			this.cbFileAutoRename.Enabled = this.cbFileAllowOverwrite.Checked;
		}

		private void txtUsername_TextChanged(object sender, EventArgs e)
		{
			// While an existing user is loaded, Apply keeps its state; otherwise Apply needs a
			// non-blank name.
			if (!this._userEditingExisting)
			{
				this.btnUserUpdate.Enabled = this.txtUsername.Text.Trim().Length > 0;
			}
		}

		/// <summary>
		/// The prompt runs first, and a true result means the user cancelled and the previous user
		/// was reselected. Exactly one selection loads that user for a password change. No
		/// selection, or several, clears the fields, and Remove stays enabled for any selection.
		/// </summary>
		private void lbxUsers_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.PromptLeaveExistingUserEdit())
			{
				return;
			}
			if (this.lbxUsers.SelectedIndices.Count == 1)
			{
				this._userEditingExisting = true;
				this.txtUsername.Enabled = false;
				this.txtUsername.Text = (this.lbxUsers.SelectedItem ?? string.Empty).ToString();
				this.txtPassword.Clear();
				this.grpUserDetails.Enabled = true;
				this.btnUsersRemSelected.Enabled = true;
				return;
			}
			this.txtUsername.Clear();
			this.txtPassword.Clear();
			this.grpUserDetails.Enabled = false;
			this.btnUsersRemSelected.Enabled = this.lbxUsers.SelectedItems.Count > 0;
		}

		private void btnUserUpdate_Click(object sender, EventArgs e)
		{
			// The flag is cleared first so that clearing the selection at the end, which raises
			// SelectedIndexChanged, does not prompt about the edit just applied.
			this._userEditingExisting = false;
			// The trimmed name and the raw password go to Add whether the name is new or already
			// listed; the list box gains a row only for a name it lacks.
			this._users.Add(this.txtUsername.Text.Trim(), this.txtPassword.Text);
			if (!this.lbxUsers.Items.Contains(this.txtUsername.Text.Trim()))
			{
				this.lbxUsers.Items.Add(this.txtUsername.Text.Trim());
				this.btnUsersClear.Enabled = true;
			}
			this.grpUserDetails.Enabled = false;
			this.txtUsername.Clear();
			this.txtPassword.Clear();
			this.grpUserList.Enabled = true;
			this.lbxUsers.SelectedItem = null;
		}

		/// <summary>
		/// Disabling the user list keeps the selection fixed while a new name is typed; Apply or
		/// Discard re-enables it.
		/// </summary>
		private void btnUserNew_Click(object sender, EventArgs e)
		{
			if (this.PromptLeaveExistingUserEdit())
			{
				return;
			}
			this.grpUserDetails.Enabled = true;
			this.grpUserList.Enabled = false;
			this.txtUsername.Clear();
			this.txtUsername.Enabled = true;
			this.txtUsername.Focus();
		}

		/// <summary>
		/// Returns true when the caller should stop because the user chose Cancel. It prompts only
		/// when an existing user is loaded and a password has been typed. Yes saves that password
		/// and No drops it.
		/// </summary>
		private bool PromptLeaveExistingUserEdit()
		{
			DialogResult answer = DialogResult.None;
			try
			{
				if (this._userEditingExisting && this.txtPassword.Text.Length > 0)
				{
					answer = MessageBox.Show(this, "Save changes to user \"" + this.txtUsername.Text + "\"?", "Save changes?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Asterisk);
					if (answer == DialogResult.Cancel)
					{
						// The handler is detached while the user is reselected, so the change does
						// not re-enter lbxUsers_SelectedIndexChanged and prompt again.
						this.lbxUsers.SelectedIndexChanged -= lbxUsers_SelectedIndexChanged;
						this.lbxUsers.SelectedItem = this.txtUsername.Text.Trim();
						this.lbxUsers.SelectedIndexChanged += lbxUsers_SelectedIndexChanged;
						return true;
					}
					if (answer == DialogResult.Yes)
					{
						this._users.Add(this.txtUsername.Text, this.txtPassword.Text);
					}
				}
				return false;
			}
			finally
			{
				// Runs on every path but Cancel, which keeps the edit, so the editing flag is reset
				// and both boxes are emptied.
				if (answer != DialogResult.Cancel)
				{
					this._userEditingExisting = false;
					this.txtUsername.Clear();
					this.txtPassword.Clear();
				}
			}
		}

		private void btnUsersClear_Click(object sender, EventArgs e)
		{
			this._users.Clear();
			this.lbxUsers.Items.Clear();
		}

		private void btnUsersRemSelected_Click(object sender, EventArgs e)
		{
			// Copied first for the same reason as the address list; each name is removed from the
			// working set and the list box together.
			foreach (object item in new ArrayList(this.lbxUsers.SelectedItems))
			{
				this._users.Remove(item.ToString());
				this.lbxUsers.Items.Remove(item);
			}
		}

		private void txtPassword_Enter(object sender, EventArgs e)
		{
			// OK is disabled while the password box has focus and re-enabled by the Leave handler
			// when focus moves away.
			this.btnOK.Enabled = false;
		}

		private void txtPassword_Leave(object sender, EventArgs e)
		{
			this.btnOK.Enabled = true;
		}

		private void txtPassword_KeyDown(object sender, KeyEventArgs e)
		{
			// Enter in the password box applies the user edit when Apply is enabled; KeyData
			// matches only an unmodified Enter.
			if (e.KeyData == Keys.Return)
			{
				e.Handled = true;
				if (this.btnUserUpdate.Enabled)
				{
					this.btnUserUpdate_Click(this.btnUserUpdate, EventArgs.Empty);
				}
			}
		}

		private void btnUserCancel_Click(object sender, EventArgs e)
		{
			// Clears the editing flag before clearing the selection, so the resulting
			// SelectedIndexChanged does not prompt.
			this._userEditingExisting = false;
			this.txtUsername.Clear();
			this.txtPassword.Clear();
			this.grpUserList.Enabled = true;
			this.lbxUsers.SelectedItem = null;
			this.grpUserDetails.Enabled = false;
		}

		private void txtPassword_TextChanged(object sender, EventArgs e)
		{
			// While an existing user is loaded, a typed password enables Apply.
			if (this._userEditingExisting)
			{
				this.btnUserUpdate.Enabled = this.txtPassword.Text.Length > 0;
			}
		}

		private void txtUsername_KeyDown(object sender, KeyEventArgs e)
		{
			// Unlike the other two Enter handlers, this one tests KeyCode, so Enter with a
			// modifier key also applies.
			if (e.KeyCode == Keys.Return)
			{
				e.Handled = true;
				if (this.btnUserUpdate.Enabled)
				{
					this.btnUserUpdate_Click(this.btnUserUpdate, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Checks run in order and stop at the first failure, switching to the tab that holds the
		/// bad field. Nothing is written until every check passes.
		/// </summary>
		private void btnOK_Click(object sender, EventArgs e)
		{
			try
			{
				if (this.txtRootDir.Text.Trim().IndexOfAny(Path.GetInvalidPathChars()) >= 0)
				{
					this.errProvider.SetError(this.btnRootBrowse, "Illegal characters in path.");
					this.btnDirNoExist.Visible = false;
					this.tabControl1.SelectTab(this.tpGeneral);
					return;
				}
				// The text must be rooted and equal to its own full path, so "data" or
				// "C:\srv\..\data" is rejected as not a full path.
				if (!Path.IsPathRooted(this.txtRootDir.Text.Trim()) || !Path.GetFullPath(this.txtRootDir.Text.Trim()).Equals(this.txtRootDir.Text.Trim()))
				{
					this.errProvider.SetError(this.btnRootBrowse, "Please enter a full path.");
					this.tabControl1.SelectTab(this.tpGeneral);
					return;
				}
				if (!this.IsValidDrive(this.txtRootDir.Text.Trim()))
				{
					this.errProvider.SetError(this.btnRootBrowse, "Please choose a drive that exists on the local machine.");
					this.tabControl1.SelectTab(this.tpGeneral);
					return;
				}
				if (new List<DriveType> { DriveType.CDRom, DriveType.Network, DriveType.NoRootDirectory }.Contains(new DriveInfo(Path.GetPathRoot(this.txtRootDir.Text.Trim())).DriveType))
				{
					this.errProvider.SetError(this.btnRootBrowse, "Please choose a drive that is read/write and local to this machine.");
					this.tabControl1.SelectTab(this.tpGeneral);
					return;
				}
				// A missing folder gets no error text; the create button is shown instead so the
				// user can create it.
				if (!Directory.Exists(this.txtRootDir.Text.Trim()))
				{
					this.errProvider.SetError(this.btnRootBrowse, string.Empty);
					this.tabControl1.SelectTab(this.tpGeneral);
					this.btnDirNoExist.Visible = true;
					return;
				}
				this.errProvider.SetError(this.btnRootBrowse, string.Empty);
			}
			catch
			{
				// Exceptions from GetFullPath or DriveInfo land here and are reported as illegal
				// characters.
				this.errProvider.SetError(this.btnRootBrowse, "Illegal characters in path.");
				this.btnDirNoExist.Visible = false;
				this.tabControl1.SelectTab(this.tpGeneral);
				return;
			}
			// The interval must fit a short and be non-negative: "300" passes, "-5" parses but
			// fails, and "40000" or "abc" fail to parse.
			if (!short.TryParse(this.txtClientAliveInterval.Text, out var clientAliveInterval) || clientAliveInterval < 0)
			{
				this.errProvider.SetError(this.txtClientAliveInterval, "The value has to be between 0 and " + short.MaxValue);
				this.tabControl1.SelectTab(this.tpBindings);
				return;
			}
			SftpServerSettings sftpServerSettings = new SftpServerSettings();
			// Permissions start from none, and each checked box ORs in its bit.
			sftpServerSettings.AllowedOps = 0;
			sftpServerSettings.AllowedOps |= (this.cbDirCreate.Checked ? AllowedOperationFlags.CreateDirectory : 0);
			sftpServerSettings.AllowedOps |= (this.cbDirDelete.Checked ? AllowedOperationFlags.RemoveDirectory : 0);
			sftpServerSettings.AllowedOps |= (this.cbDirList.Checked ? AllowedOperationFlags.ListDirectory : 0);
			sftpServerSettings.AllowedOps |= (this.cbFileDelete.Checked ? AllowedOperationFlags.Delete : 0);
			sftpServerSettings.AllowedOps |= (this.cbFileDownload.Checked ? AllowedOperationFlags.Download : 0);
			sftpServerSettings.AllowedOps |= (this.cbFileRename.Checked ? AllowedOperationFlags.Rename : 0);
			sftpServerSettings.AllowedOps |= (this.cbFileUpload.Checked ? AllowedOperationFlags.Upload : 0);
			sftpServerSettings.AllowFileOverwrite = this.cbFileAllowOverwrite.Checked;
			sftpServerSettings.AutoRenameOnOverwrite = this.cbFileAutoRename.Checked;
			// A selection that is not a TransferProtocol, including none, enables both protocols.
			if (this.cmbProtocol.SelectedItem is TransferProtocol)
			{
				switch ((TransferProtocol)this.cmbProtocol.SelectedItem)
				{
				case TransferProtocol.Both:
					sftpServerSettings.AllowSftp = sftpServerSettings.AllowScp = true;
					break;
				case TransferProtocol.SFTP:
					sftpServerSettings.AllowScp = false;
					sftpServerSettings.AllowSftp = true;
					break;
				case TransferProtocol.SCP:
					sftpServerSettings.AllowSftp = false;
					sftpServerSettings.AllowScp = true;
					break;
				}
			}
			else
			{
				sftpServerSettings.AllowScp = sftpServerSettings.AllowSftp = true;
			}
			sftpServerSettings.ClientAliveInterval = clientAliveInterval;
			if (this.rbIpBindAll.Checked)
			{
				if (Socket.OSSupportsIPv6)
				{
					sftpServerSettings.BindingAddresses = new[] { "0.0.0.0", "::" };
				}
				else
				{
					sftpServerSettings.BindingAddresses = new[] { "0.0.0.0" };
				}
			}
			else
			{
				// Custom binding needs at least one entry. The error is shown on the custom radio
				// button and is cleared when an entry is added.
				if (this.lbxIpAddresses.Items.Count == 0)
				{
					this.tabControl1.SelectTab(this.tpBindings);
					this.errProvider.SetError(this.rbIpCustom, "Please enter at least one IP address, or select \"Bind to all local IP addresses\".");
					return;
				}
				List<string> addresses = new List<string>();
				foreach (object item in this.lbxIpAddresses.Items)
				{
					addresses.Add(item.ToString());
				}
				// If ValidateAddresses rejects the list, the form returns to the addresses tab
				// without saving.
				if (!SftpServerSettings.ValidateAddresses(addresses.ToArray()))
				{
					this.tabControl1.SelectTab(this.tpBindings);
					return;
				}
				sftpServerSettings.BindingAddresses = addresses.ToArray();
			}
			// The up-down control's 1 to 65535 range ensures the cast fits a ushort.
			sftpServerSettings.PortNumber = (ushort)this.nudPortNum.Value;
			sftpServerSettings.RootDirectory = this.txtRootDir.Text.Trim();
			// An empty user set is saved as null; the Settings setter turns null back into an
			// empty set.
			sftpServerSettings.Users = this._users.Count == 0 ? null : this._users;
			sftpServerSettings.AllowAnonymousLogin = this.cbAllowAnonymousLogin.Checked;
			// Settings are written before the logon choice is applied, so a failure there cannot
			// undo the save.
			this._settings = sftpServerSettings;
			SftpServerSettings.WriteSettings(sftpServerSettings);
			AppSettings.Default.CloseButtonMinimizes = this.CloseButtonMinimizes;
			AppSettings.Default.Save();
			base.DialogResult = DialogResult.OK;
			this.Hide();
			try
			{
				// Before Windows major version 6 the logon start is kept in the registry; from 6
				// on it uses a scheduled logon task. Any exception is reported, after the form
				// has already been hidden.
				if (Environment.OSVersion.Version.Major < 6)
				{
					if (this.RunOnLogin)
					{
						RegistryHelper.WriteRegistryKey();
					}
					else
					{
						RegistryHelper.RemoveRegistryKey();
					}
				}
				else if (this.RunOnLogin)
				{
					TaskSchedulerHelper.ScheduleLoginTask();
				}
				else
				{
					TaskSchedulerHelper.UnscheduleLoginTask();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("Cannot change the start at logon.\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		/// <summary>
		/// Accepts a path only when its root matches a logical drive, ignoring case: "c:\data" has
		/// the root "c:\" and matches "C:\". A UNC root such as "\\host\share" is not in the drive
		/// list and fails, and any exception gives false.
		/// </summary>
		private bool IsValidDrive(string path)
		{
			try
			{
				Dictionary<string, bool> drives = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
				foreach (string drive in Environment.GetLogicalDrives())
				{
					drives.Add(drive, true);
				}
				if (drives.ContainsKey(Path.GetPathRoot(path)))
				{
					return true;
				}
			}
			catch
			{
				return false;
			}
			return false;
		}

		private void cbAllowAnonymousLogin_CheckedChanged(object sender, EventArgs e)
		{
			// Checking disables both user groups. Unchecking re-enables only the list, so the
			// details group stays off until a user is picked or New is pressed.
			if (this.cbAllowAnonymousLogin.Checked)
			{
				this.grpUserList.Enabled = false;
				this.grpUserDetails.Enabled = false;
			}
			else
			{
				this.grpUserList.Enabled = true;
			}
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			// Close goes through OnFormClosing, so with minimize-on-close the form is only hidden
			// and its controls keep their edits.
			base.Close();
		}

		private void openValteMexSFTPSCPServerToolStripMenuItem_Click(object sender, EventArgs e)
		{
			this.RestoreFromMinimizedOrTray();
		}

		private void tsmiStartFromTray_Click(object sender, EventArgs e)
		{
		}

		private void tsmiStopFromTray_Click(object sender, EventArgs e)
		{
		}

		private void exitToolStripMenuItem1_Click(object sender, EventArgs e)
		{
			// Exit raises ApplicationExitCall, which OnFormClosing lets through even when user
			// closes only hide the form.
			Application.Exit();
		}

		private void openRootFolderToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Opens Explorer on the root text as currently typed, not on the last saved value.
			Process.Start("explorer.exe", this.txtRootDir.Text);
		}

		/// <summary>
		/// Shown fires only the first time the form is displayed, so the logon state and stored
		/// settings load once. Later shows from the tray keep whatever the controls hold.
		/// </summary>
		private void SettingsForm_Shown(object sender, EventArgs e)
		{
			if (Environment.OSVersion.Version.Major < 6)
			{
				this.RunOnLogin = RegistryHelper.IsRegistryKeyPresent();
			}
			else
			{
				this.RunOnLogin = TaskSchedulerHelper.IsLoginTaskScheduled();
			}
			this.Settings = SftpServerSettings.ReadSettings();
			this.CloseButtonMinimizes = AppSettings.Default.CloseButtonMinimizes;
			this.ResetServiceStatus();
		}

		/// <summary>
		/// Chooses one of three icons: the error icon when the service is not installed, otherwise
		/// the running or stopped icon. The icon is assigned only when it differs from the current
		/// one.
		/// </summary>
		private void ResetServiceStatus()
		{
			if (this._controller.IsInstalled)
			{
				if (this._controller.IsRunning)
				{
					if (this.trayIcon.Icon != this._iconRunning)
					{
						this.trayIcon.Icon = this._iconRunning;
					}
				}
				else if (this.trayIcon.Icon != this._iconStopped)
				{
					this.trayIcon.Icon = this._iconStopped;
				}
			}
			else if (this.trayIcon.Icon != this._iconErr)
			{
				this.trayIcon.Icon = this._iconErr;
			}
		}

		/// <summary>
		/// A start failure is reported in a message box rather than thrown, and the icon is
		/// refreshed either way.
		/// </summary>
		private void Start()
		{
			try
			{
				this._controller.Start();
			}
			catch (Exception)
			{
				MessageBox.Show(this, "Cannot start service.\nYou probably don't have enough privileges to perform the operation.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			this.ResetServiceStatus();
		}

		/// <summary>
		/// Runs every 2000 ms, as set in InitializeComponent.
		/// </summary>
		private void tmServicePoll_Tick(object sender, EventArgs e)
		{
			this.ResetServiceStatus();
		}

		private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			new AboutForm().ShowDialog(this);
		}

		private void helpToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Builds a file URL to Help\SCPServer.htm in the folder of the entry executable. If
			// starting it throws, a fallback web page is opened instead.
			string helpUrl = "file://" + Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + Path.DirectorySeparatorChar + "Help" + Path.DirectorySeparatorChar;
			helpUrl += "SCPServer.htm";
			try
			{
				Process.Start(helpUrl);
			}
			catch (Exception)
			{
				Process.Start("http://www.fabrikam.example/");
			}
		}

		private void trayIcon_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			this.RestoreFromMinimizedOrTray();
		}

		private void RestoreFromMinimizedOrTray()
		{
			// Show followed by Activate brings the hidden form back and to the front.
			Show();
			Activate();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Creates the controls, wires every event handler and sets the defaults the rest of the
		/// form relies on: port 22 within 1 to 65535, bind-all checked with the custom group
		/// disabled, and user details disabled. It also checks minimize-on-close, hides the start
		/// and stop tray items, and enables the poll timer at 2000 ms.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(SettingsForm));
			this.tabControl1 = new TabControl();
			this.tpGeneral = new TabPage();
			this.groupBox3 = new GroupBox();
			this.cbFileUpload = new CheckBox();
			this.label6 = new Label();
			this.grpFileOverwrite = new GroupBox();
			this.cbFileAutoRename = new CheckBox();
			this.cbFileAllowOverwrite = new CheckBox();
			this.label5 = new Label();
			this.cbDirDelete = new CheckBox();
			this.cbDirCreate = new CheckBox();
			this.cbDirList = new CheckBox();
			this.cbFileRename = new CheckBox();
			this.cbFileDelete = new CheckBox();
			this.cbFileDownload = new CheckBox();
			this.groupBox2 = new GroupBox();
			this.label10 = new Label();
			this.cmbSshVersion = new ComboBox();
			this.label3 = new Label();
			this.cmbProtocol = new ComboBox();
			this.groupBox1 = new GroupBox();
			this.btnDirNoExist = new Button();
			this.txtRootDir = new TextBox();
			this.btnRootBrowse = new Button();
			this.label4 = new Label();
			this.tpBindings = new TabPage();
			this.txtClientAliveInterval = new TextBox();
			this.label11 = new Label();
			this.grpIpConfig = new GroupBox();
			this.rbIpCustom = new RadioButton();
			this.grpIpCustomBinding = new GroupBox();
			this.lbxIpAddresses = new ListBox();
			this.txtIpEntry = new TextBox();
			this.btnIpAdd = new Button();
			this.btnIpRemove = new Button();
			this.btnIpClear = new Button();
			this.rbIpBindAll = new RadioButton();
			this.label2 = new Label();
			this.label1 = new Label();
			this.nudPortNum = new NumericUpDown();
			this.tpUsers = new TabPage();
			this.cbAllowAnonymousLogin = new CheckBox();
			this.label9 = new Label();
			this.grpUserList = new GroupBox();
			this.btnUserNew = new Button();
			this.btnUsersClear = new Button();
			this.btnUsersRemSelected = new Button();
			this.lbxUsers = new ListBox();
			this.grpUserDetails = new GroupBox();
			this.btnUserCancel = new Button();
			this.btnUserUpdate = new Button();
			this.txtPassword = new TextBox();
			this.label8 = new Label();
			this.label7 = new Label();
			this.txtUsername = new TextBox();
			this.tpStartup = new TabPage();
			this.groupBox4 = new GroupBox();
			this.rbCloseExit = new RadioButton();
			this.rbCloseMinimize = new RadioButton();
			this.cbRunOnLogin = new CheckBox();
			this.btnOK = new Button();
			this.btnCancel = new Button();
			this.toolTip = new ToolTip(this.components);
			this.cmsCreateDir = new ContextMenuStrip(this.components);
			this.tsmiCreateDir = new ToolStripMenuItem();
			this.errProvider = new ErrorProvider(this.components);
			this.cmsTray = new ContextMenuStrip(this.components);
			this.openValteMexSFTPSCPServerToolStripMenuItem = new ToolStripMenuItem();
			this.toolStripSeparator4 = new ToolStripSeparator();
			this.tsmiStartFromTray = new ToolStripMenuItem();
			this.tsmiStopFromTray = new ToolStripMenuItem();
			this.toolStripSeparator3 = new ToolStripSeparator();
			this.openRootFolderToolStripMenuItem = new ToolStripMenuItem();
			this.toolStripSeparator5 = new ToolStripSeparator();
			this.exitToolStripMenuItem1 = new ToolStripMenuItem();
			this.trayIcon = new NotifyIcon(this.components);
			this.tmServicePoll = new Timer(this.components);
			this.aboutToolStripMenuItem = new ToolStripMenuItem();
			this.helpToolStripMenuItem = new ToolStripMenuItem();
			this.tabControl1.SuspendLayout();
			this.tpGeneral.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.grpFileOverwrite.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.tpBindings.SuspendLayout();
			this.grpIpConfig.SuspendLayout();
			this.grpIpCustomBinding.SuspendLayout();
			((ISupportInitialize)this.nudPortNum).BeginInit();
			this.tpUsers.SuspendLayout();
			this.grpUserList.SuspendLayout();
			this.grpUserDetails.SuspendLayout();
			this.tpStartup.SuspendLayout();
			this.groupBox4.SuspendLayout();
			this.cmsCreateDir.SuspendLayout();
			((ISupportInitialize)this.errProvider).BeginInit();
			this.cmsTray.SuspendLayout();
			base.SuspendLayout();
			this.tabControl1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.tabControl1.Controls.Add(this.tpGeneral);
			this.tabControl1.Controls.Add(this.tpBindings);
			this.tabControl1.Controls.Add(this.tpUsers);
			this.tabControl1.Controls.Add(this.tpStartup);
			this.tabControl1.Location = new Point(18, 18);
			this.tabControl1.Margin = new Padding(4, 5, 4, 5);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new Size(952, 531);
			this.tabControl1.TabIndex = 0;
			this.tpGeneral.Controls.Add(this.groupBox3);
			this.tpGeneral.Controls.Add(this.groupBox2);
			this.tpGeneral.Controls.Add(this.groupBox1);
			this.tpGeneral.Location = new Point(4, 29);
			this.tpGeneral.Margin = new Padding(4, 5, 4, 5);
			this.tpGeneral.Name = "tpGeneral";
			this.tpGeneral.Size = new Size(944, 498);
			this.tpGeneral.TabIndex = 1;
			this.tpGeneral.Text = "General";
			this.tpGeneral.UseVisualStyleBackColor = true;
			this.groupBox3.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.groupBox3.Controls.Add(this.cbFileUpload);
			this.groupBox3.Controls.Add(this.label6);
			this.groupBox3.Controls.Add(this.grpFileOverwrite);
			this.groupBox3.Controls.Add(this.label5);
			this.groupBox3.Controls.Add(this.cbDirDelete);
			this.groupBox3.Controls.Add(this.cbDirCreate);
			this.groupBox3.Controls.Add(this.cbDirList);
			this.groupBox3.Controls.Add(this.cbFileRename);
			this.groupBox3.Controls.Add(this.cbFileDelete);
			this.groupBox3.Controls.Add(this.cbFileDownload);
			this.groupBox3.Location = new Point(4, 277);
			this.groupBox3.Margin = new Padding(4, 5, 4, 5);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Padding = new Padding(4, 5, 4, 5);
			this.groupBox3.Size = new Size(932, 206);
			this.groupBox3.TabIndex = 7;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Permitted File Transfer Operations";
			this.cbFileUpload.AutoSize = true;
			this.cbFileUpload.Location = new Point(16, 26);
			this.cbFileUpload.Margin = new Padding(4, 5, 4, 5);
			this.cbFileUpload.Name = "cbFileUpload";
			this.cbFileUpload.Size = new Size(115, 24);
			this.cbFileUpload.TabIndex = 0;
			this.cbFileUpload.Text = "Upload File";
			this.cbFileUpload.UseVisualStyleBackColor = true;
			this.cbFileUpload.CheckedChanged += this.cbFileUpload_CheckedChanged;
			this.label6.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.label6.AutoSize = true;
			this.label6.Location = new Point(753, 177);
			this.label6.Margin = new Padding(4, 0, 4, 0);
			this.label6.Name = "label6";
			this.label6.Size = new Size(166, 20);
			this.label6.TabIndex = 8;
			this.label6.Text = "* Only applies to SFTP";
			this.grpFileOverwrite.Controls.Add(this.cbFileAutoRename);
			this.grpFileOverwrite.Controls.Add(this.cbFileAllowOverwrite);
			this.grpFileOverwrite.Enabled = false;
			this.grpFileOverwrite.Location = new Point(9, 29);
			this.grpFileOverwrite.Margin = new Padding(4, 5, 4, 5);
			this.grpFileOverwrite.Name = "grpFileOverwrite";
			this.grpFileOverwrite.Padding = new Padding(4, 5, 4, 5);
			this.grpFileOverwrite.Size = new Size(408, 83);
			this.grpFileOverwrite.TabIndex = 0;
			this.grpFileOverwrite.TabStop = false;
			this.cbFileAutoRename.AutoSize = true;
			this.cbFileAutoRename.Enabled = false;
			this.cbFileAutoRename.Location = new Point(27, 51);
			this.cbFileAutoRename.Margin = new Padding(4, 5, 4, 5);
			this.cbFileAutoRename.Name = "cbFileAutoRename";
			this.cbFileAutoRename.Size = new Size(365, 24);
			this.cbFileAutoRename.TabIndex = 1;
			this.cbFileAutoRename.Text = "Automatically rename existing files on overwrite";
			this.cbFileAutoRename.UseVisualStyleBackColor = true;
			this.cbFileAllowOverwrite.AutoSize = true;
			this.cbFileAllowOverwrite.Location = new Point(27, 23);
			this.cbFileAllowOverwrite.Margin = new Padding(4, 5, 4, 5);
			this.cbFileAllowOverwrite.Name = "cbFileAllowOverwrite";
			this.cbFileAllowOverwrite.Size = new Size(274, 24);
			this.cbFileAllowOverwrite.TabIndex = 0;
			this.cbFileAllowOverwrite.Text = "Allow existing file to be overwritten";
			this.cbFileAllowOverwrite.UseVisualStyleBackColor = true;
			this.cbFileAllowOverwrite.CheckedChanged += this.cbFileAllowOverwrite_CheckedChanged;
			this.label5.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.label5.AutoSize = true;
			this.label5.Location = new Point(420, 34);
			this.label5.Margin = new Padding(4, 0, 4, 0);
			this.label5.Name = "label5";
			this.label5.Size = new Size(496, 20);
			this.label5.TabIndex = 7;
			this.label5.Text = "Select the file transfer operations that the SFTP/SCP server will allow.";
			this.cbDirDelete.AutoSize = true;
			this.cbDirDelete.Location = new Point(212, 171);
			this.cbDirDelete.Margin = new Padding(4, 5, 4, 5);
			this.cbDirDelete.Name = "cbDirDelete";
			this.cbDirDelete.Size = new Size(159, 24);
			this.cbDirDelete.TabIndex = 6;
			this.cbDirDelete.Text = "Delete Directory *";
			this.cbDirDelete.UseVisualStyleBackColor = true;
			this.cbDirCreate.AutoSize = true;
			this.cbDirCreate.Location = new Point(212, 143);
			this.cbDirCreate.Margin = new Padding(4, 5, 4, 5);
			this.cbDirCreate.Name = "cbDirCreate";
			this.cbDirCreate.Size = new Size(150, 24);
			this.cbDirCreate.TabIndex = 5;
			this.cbDirCreate.Text = "Create Directory";
			this.cbDirCreate.UseVisualStyleBackColor = true;
			this.cbDirList.AutoSize = true;
			this.cbDirList.Location = new Point(212, 115);
			this.cbDirList.Margin = new Padding(4, 5, 4, 5);
			this.cbDirList.Name = "cbDirList";
			this.cbDirList.Size = new Size(206, 24);
			this.cbDirList.TabIndex = 4;
			this.cbDirList.Text = "List Directory Contents *";
			this.cbDirList.UseVisualStyleBackColor = true;
			this.cbFileRename.AutoSize = true;
			this.cbFileRename.Location = new Point(16, 171);
			this.cbFileRename.Margin = new Padding(4, 5, 4, 5);
			this.cbFileRename.Name = "cbFileRename";
			this.cbFileRename.Size = new Size(135, 24);
			this.cbFileRename.TabIndex = 3;
			this.cbFileRename.Text = "Rename File *";
			this.cbFileRename.UseVisualStyleBackColor = true;
			this.cbFileDelete.AutoSize = true;
			this.cbFileDelete.Location = new Point(16, 143);
			this.cbFileDelete.Margin = new Padding(4, 5, 4, 5);
			this.cbFileDelete.Name = "cbFileDelete";
			this.cbFileDelete.Size = new Size(121, 24);
			this.cbFileDelete.TabIndex = 2;
			this.cbFileDelete.Text = "Delete File *";
			this.cbFileDelete.UseVisualStyleBackColor = true;
			this.cbFileDownload.AutoSize = true;
			this.cbFileDownload.Location = new Point(16, 115);
			this.cbFileDownload.Margin = new Padding(4, 5, 4, 5);
			this.cbFileDownload.Name = "cbFileDownload";
			this.cbFileDownload.Size = new Size(135, 24);
			this.cbFileDownload.TabIndex = 1;
			this.cbFileDownload.Text = "Download File";
			this.cbFileDownload.UseVisualStyleBackColor = true;
			this.groupBox2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.groupBox2.Controls.Add(this.label10);
			this.groupBox2.Controls.Add(this.cmbSshVersion);
			this.groupBox2.Controls.Add(this.label3);
			this.groupBox2.Controls.Add(this.cmbProtocol);
			this.groupBox2.Location = new Point(4, 120);
			this.groupBox2.Margin = new Padding(4, 5, 4, 5);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Padding = new Padding(4, 5, 4, 5);
			this.groupBox2.Size = new Size(932, 146);
			this.groupBox2.TabIndex = 6;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Allowed Protocols";
			this.label10.AutoSize = true;
			this.label10.Location = new Point(207, 95);
			this.label10.Margin = new Padding(4, 0, 4, 0);
			this.label10.Name = "label10";
			this.label10.Size = new Size(323, 20);
			this.label10.TabIndex = 3;
			this.label10.Text = "Choose the SSH protocol version(s) to allow.";
			this.cmbSshVersion.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cmbSshVersion.FormattingEnabled = true;
			this.cmbSshVersion.Location = new Point(16, 91);
			this.cmbSshVersion.Margin = new Padding(4, 5, 4, 5);
			this.cmbSshVersion.Name = "cmbSshVersion";
			this.cmbSshVersion.Size = new Size(180, 28);
			this.cmbSshVersion.TabIndex = 2;
			this.label3.AutoSize = true;
			this.label3.Location = new Point(207, 26);
			this.label3.Margin = new Padding(4, 0, 4, 0);
			this.label3.Name = "label3";
			this.label3.Size = new Size(475, 40);
			this.label3.TabIndex = 1;
			this.label3.Text = "Choose the file transfer protocol(s) to allow:\r\nSecure Copy (SCP), Secure File Transfer Protocol (SFTP), or both.";
			this.cmbProtocol.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cmbProtocol.FormattingEnabled = true;
			this.cmbProtocol.Location = new Point(16, 29);
			this.cmbProtocol.Margin = new Padding(4, 5, 4, 5);
			this.cmbProtocol.Name = "cmbProtocol";
			this.cmbProtocol.Size = new Size(180, 28);
			this.cmbProtocol.TabIndex = 0;
			this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.groupBox1.Controls.Add(this.btnDirNoExist);
			this.groupBox1.Controls.Add(this.txtRootDir);
			this.groupBox1.Controls.Add(this.btnRootBrowse);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Location = new Point(4, 5);
			this.groupBox1.Margin = new Padding(4, 5, 4, 5);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Padding = new Padding(4, 5, 4, 5);
			this.groupBox1.Size = new Size(932, 106);
			this.groupBox1.TabIndex = 5;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Root Directory";
			this.btnDirNoExist.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.btnDirNoExist.FlatAppearance.BorderSize = 0;
			this.btnDirNoExist.FlatStyle = FlatStyle.Flat;
			this.btnDirNoExist.Image = (Image)resources.GetObject("btnDirNoExist.Image");
			this.btnDirNoExist.Location = new Point(729, 29);
			this.btnDirNoExist.Margin = new Padding(4, 5, 4, 5);
			this.btnDirNoExist.Name = "btnDirNoExist";
			this.btnDirNoExist.Size = new Size(58, 35);
			this.btnDirNoExist.TabIndex = 4;
			this.btnDirNoExist.UseVisualStyleBackColor = true;
			this.btnDirNoExist.Visible = false;
			this.btnDirNoExist.Click += this.btnDirNoExist_Click;
			this.txtRootDir.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.txtRootDir.Location = new Point(16, 32);
			this.txtRootDir.Margin = new Padding(4, 5, 4, 5);
			this.txtRootDir.Name = "txtRootDir";
			this.txtRootDir.Size = new Size(604, 26);
			this.txtRootDir.TabIndex = 1;
			this.txtRootDir.TextChanged += this.txtRootDir_TextChanged;
			this.btnRootBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.btnRootBrowse.Location = new Point(632, 32);
			this.btnRootBrowse.Margin = new Padding(4, 5, 4, 5);
			this.btnRootBrowse.Name = "btnRootBrowse";
			this.btnRootBrowse.Size = new Size(88, 31);
			this.btnRootBrowse.TabIndex = 3;
			this.btnRootBrowse.Text = "Browse...";
			this.btnRootBrowse.UseVisualStyleBackColor = true;
			this.btnRootBrowse.Click += this.btnRootBrowse_Click;
			this.label4.AutoSize = true;
			this.label4.Location = new Point(12, 68);
			this.label4.Margin = new Padding(4, 0, 4, 0);
			this.label4.Name = "label4";
			this.label4.Size = new Size(576, 20);
			this.label4.TabIndex = 2;
			this.label4.Text = "Enter the local filesystem directory that the SFTP/SCP server will use as root (\"/\").";
			this.tpBindings.Controls.Add(this.txtClientAliveInterval);
			this.tpBindings.Controls.Add(this.label11);
			this.tpBindings.Controls.Add(this.grpIpConfig);
			this.tpBindings.Controls.Add(this.label2);
			this.tpBindings.Controls.Add(this.label1);
			this.tpBindings.Controls.Add(this.nudPortNum);
			this.tpBindings.Location = new Point(4, 29);
			this.tpBindings.Margin = new Padding(4, 5, 4, 5);
			this.tpBindings.Name = "tpBindings";
			this.tpBindings.Padding = new Padding(4, 5, 4, 5);
			this.tpBindings.Size = new Size(944, 498);
			this.tpBindings.TabIndex = 0;
			this.tpBindings.Text = "TCP/IP Settings";
			this.tpBindings.UseVisualStyleBackColor = true;
			this.txtClientAliveInterval.Location = new Point(237, 435);
			this.txtClientAliveInterval.Margin = new Padding(4, 5, 4, 5);
			this.txtClientAliveInterval.Name = "txtClientAliveInterval";
			this.txtClientAliveInterval.Size = new Size(94, 26);
			this.txtClientAliveInterval.TabIndex = 5;
			this.label11.AutoSize = true;
			this.label11.Location = new Point(10, 440);
			this.label11.Margin = new Padding(4, 0, 4, 0);
			this.label11.Name = "label11";
			this.label11.Size = new Size(213, 20);
			this.label11.TabIndex = 4;
			this.label11.Text = "Keep Alive Interval (seconds)";
			this.grpIpConfig.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.grpIpConfig.Controls.Add(this.rbIpCustom);
			this.grpIpConfig.Controls.Add(this.grpIpCustomBinding);
			this.grpIpConfig.Controls.Add(this.rbIpBindAll);
			this.grpIpConfig.Location = new Point(15, 58);
			this.grpIpConfig.Margin = new Padding(4, 5, 4, 5);
			this.grpIpConfig.Name = "grpIpConfig";
			this.grpIpConfig.Padding = new Padding(4, 5, 4, 5);
			this.grpIpConfig.Size = new Size(916, 358);
			this.grpIpConfig.TabIndex = 3;
			this.grpIpConfig.TabStop = false;
			this.grpIpConfig.Text = "IP Address Configuration";
			this.rbIpCustom.AutoSize = true;
			this.rbIpCustom.Location = new Point(33, 62);
			this.rbIpCustom.Margin = new Padding(4, 5, 4, 5);
			this.rbIpCustom.Name = "rbIpCustom";
			this.rbIpCustom.Size = new Size(254, 24);
			this.rbIpCustom.TabIndex = 8;
			this.rbIpCustom.TabStop = true;
			this.rbIpCustom.Text = "Use custom IP address binding";
			this.rbIpCustom.UseVisualStyleBackColor = true;
			this.rbIpCustom.CheckedChanged += this.radioBindingTypeChangedHandler;
			this.grpIpCustomBinding.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.grpIpCustomBinding.Controls.Add(this.lbxIpAddresses);
			this.grpIpCustomBinding.Controls.Add(this.txtIpEntry);
			this.grpIpCustomBinding.Controls.Add(this.btnIpAdd);
			this.grpIpCustomBinding.Controls.Add(this.btnIpRemove);
			this.grpIpCustomBinding.Controls.Add(this.btnIpClear);
			this.grpIpCustomBinding.Enabled = false;
			this.grpIpCustomBinding.Location = new Point(24, 65);
			this.grpIpCustomBinding.Margin = new Padding(4, 5, 4, 5);
			this.grpIpCustomBinding.Name = "grpIpCustomBinding";
			this.grpIpCustomBinding.Padding = new Padding(4, 5, 4, 5);
			this.grpIpCustomBinding.Size = new Size(884, 285);
			this.grpIpCustomBinding.TabIndex = 6;
			this.grpIpCustomBinding.TabStop = false;
			this.grpIpCustomBinding.Text = "groupBox1";
			this.lbxIpAddresses.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.lbxIpAddresses.FormattingEnabled = true;
			this.lbxIpAddresses.ItemHeight = 20;
			this.lbxIpAddresses.Location = new Point(9, 29);
			this.lbxIpAddresses.Margin = new Padding(4, 5, 4, 5);
			this.lbxIpAddresses.Name = "lbxIpAddresses";
			this.lbxIpAddresses.Size = new Size(742, 204);
			this.lbxIpAddresses.TabIndex = 1;
			this.txtIpEntry.AcceptsReturn = true;
			this.txtIpEntry.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.errProvider.SetIconAlignment(this.txtIpEntry, ErrorIconAlignment.MiddleLeft);
			this.txtIpEntry.Location = new Point(33, 245);
			this.txtIpEntry.Margin = new Padding(4, 5, 4, 5);
			this.txtIpEntry.Name = "txtIpEntry";
			this.txtIpEntry.Size = new Size(718, 26);
			this.txtIpEntry.TabIndex = 2;
			this.txtIpEntry.TextChanged += this.txtIpEntry_TextChanged;
			this.txtIpEntry.KeyDown += this.txtIpEntry_KeyDown;
			this.btnIpAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.btnIpAdd.Location = new Point(762, 245);
			this.btnIpAdd.Margin = new Padding(4, 5, 4, 5);
			this.btnIpAdd.Name = "btnIpAdd";
			this.btnIpAdd.Size = new Size(112, 31);
			this.btnIpAdd.TabIndex = 5;
			this.btnIpAdd.Text = "Add";
			this.btnIpAdd.UseVisualStyleBackColor = true;
			this.btnIpAdd.Click += this.btnIpAdd_Click;
			this.btnIpRemove.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.btnIpRemove.Location = new Point(762, 31);
			this.btnIpRemove.Margin = new Padding(4, 5, 4, 5);
			this.btnIpRemove.Name = "btnIpRemove";
			this.btnIpRemove.Size = new Size(112, 35);
			this.btnIpRemove.TabIndex = 3;
			this.btnIpRemove.Text = "Remove";
			this.btnIpRemove.UseVisualStyleBackColor = true;
			this.btnIpRemove.Click += this.btnIpRemove_Click;
			this.btnIpClear.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.btnIpClear.Location = new Point(762, 75);
			this.btnIpClear.Margin = new Padding(4, 5, 4, 5);
			this.btnIpClear.Name = "btnIpClear";
			this.btnIpClear.Size = new Size(112, 31);
			this.btnIpClear.TabIndex = 4;
			this.btnIpClear.Text = "Clear";
			this.btnIpClear.UseVisualStyleBackColor = true;
			this.btnIpClear.Click += this.btnIpClear_Click;
			this.rbIpBindAll.AutoSize = true;
			this.rbIpBindAll.Checked = true;
			this.rbIpBindAll.Location = new Point(33, 29);
			this.rbIpBindAll.Margin = new Padding(4, 5, 4, 5);
			this.rbIpBindAll.Name = "rbIpBindAll";
			this.rbIpBindAll.Size = new Size(236, 24);
			this.rbIpBindAll.TabIndex = 7;
			this.rbIpBindAll.TabStop = true;
			this.rbIpBindAll.Text = "Bind to all local IP addresses";
			this.rbIpBindAll.UseVisualStyleBackColor = true;
			this.rbIpBindAll.CheckedChanged += this.radioBindingTypeChangedHandler;
			this.label2.AutoSize = true;
			this.label2.Location = new Point(216, 25);
			this.label2.Margin = new Padding(4, 0, 4, 0);
			this.label2.Name = "label2";
			this.label2.Size = new Size(641, 20);
			this.label2.TabIndex = 2;
			this.label2.Text = "Specifies the TCP port number that the SFTP/SCP server will use to listen for connections.";
			this.label1.AutoSize = true;
			this.label1.Location = new Point(10, 25);
			this.label1.Margin = new Padding(4, 0, 4, 0);
			this.label1.Name = "label1";
			this.label1.Size = new Size(72, 20);
			this.label1.TabIndex = 1;
			this.label1.Text = "TCP Port";
			this.nudPortNum.Location = new Point(94, 18);
			this.nudPortNum.Margin = new Padding(4, 5, 4, 5);
			this.nudPortNum.Maximum = new decimal(new int[4] { 65535, 0, 0, 0 });
			this.nudPortNum.Minimum = new decimal(new int[4] { 1, 0, 0, 0 });
			this.nudPortNum.Name = "nudPortNum";
			this.nudPortNum.Size = new Size(112, 26);
			this.nudPortNum.TabIndex = 0;
			this.nudPortNum.Value = new decimal(new int[4] { 22, 0, 0, 0 });
			this.tpUsers.Controls.Add(this.cbAllowAnonymousLogin);
			this.tpUsers.Controls.Add(this.label9);
			this.tpUsers.Controls.Add(this.grpUserList);
			this.tpUsers.Controls.Add(this.grpUserDetails);
			this.tpUsers.Location = new Point(4, 29);
			this.tpUsers.Margin = new Padding(4, 5, 4, 5);
			this.tpUsers.Name = "tpUsers";
			this.tpUsers.Size = new Size(944, 498);
			this.tpUsers.TabIndex = 2;
			this.tpUsers.Text = "Users";
			this.tpUsers.UseVisualStyleBackColor = true;
			this.cbAllowAnonymousLogin.AutoSize = true;
			this.cbAllowAnonymousLogin.Location = new Point(22, 54);
			this.cbAllowAnonymousLogin.Margin = new Padding(4, 5, 4, 5);
			this.cbAllowAnonymousLogin.Name = "cbAllowAnonymousLogin";
			this.cbAllowAnonymousLogin.Size = new Size(195, 24);
			this.cbAllowAnonymousLogin.TabIndex = 4;
			this.cbAllowAnonymousLogin.Text = "Allow anonymous login";
			this.cbAllowAnonymousLogin.UseVisualStyleBackColor = true;
			this.cbAllowAnonymousLogin.CheckedChanged += this.cbAllowAnonymousLogin_CheckedChanged;
			this.label9.AutoSize = true;
			this.label9.Location = new Point(18, 17);
			this.label9.Margin = new Padding(4, 0, 4, 0);
			this.label9.Name = "label9";
			this.label9.Size = new Size(449, 20);
			this.label9.TabIndex = 3;
			this.label9.Text = "Configure user authentication details for the SFTP/SCP server.";
			this.grpUserList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.grpUserList.Controls.Add(this.btnUserNew);
			this.grpUserList.Controls.Add(this.btnUsersClear);
			this.grpUserList.Controls.Add(this.btnUsersRemSelected);
			this.grpUserList.Controls.Add(this.lbxUsers);
			this.grpUserList.Location = new Point(4, 89);
			this.grpUserList.Margin = new Padding(4, 5, 4, 5);
			this.grpUserList.Name = "grpUserList";
			this.grpUserList.Padding = new Padding(4, 5, 4, 5);
			this.grpUserList.Size = new Size(932, 237);
			this.grpUserList.TabIndex = 1;
			this.grpUserList.TabStop = false;
			this.grpUserList.Text = "Currently Configured Users";
			this.btnUserNew.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.btnUserNew.Location = new Point(810, 197);
			this.btnUserNew.Margin = new Padding(4, 5, 4, 5);
			this.btnUserNew.Name = "btnUserNew";
			this.btnUserNew.Size = new Size(112, 31);
			this.btnUserNew.TabIndex = 3;
			this.btnUserNew.Text = "New User";
			this.btnUserNew.UseVisualStyleBackColor = true;
			this.btnUserNew.Click += this.btnUserNew_Click;
			this.btnUsersClear.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.btnUsersClear.Enabled = false;
			this.btnUsersClear.Location = new Point(810, 62);
			this.btnUsersClear.Margin = new Padding(4, 5, 4, 5);
			this.btnUsersClear.Name = "btnUsersClear";
			this.btnUsersClear.Size = new Size(112, 31);
			this.btnUsersClear.TabIndex = 2;
			this.btnUsersClear.Text = "Clear";
			this.btnUsersClear.UseVisualStyleBackColor = true;
			this.btnUsersClear.Click += this.btnUsersClear_Click;
			this.btnUsersRemSelected.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.btnUsersRemSelected.Enabled = false;
			this.btnUsersRemSelected.Location = new Point(810, 22);
			this.btnUsersRemSelected.Margin = new Padding(4, 5, 4, 5);
			this.btnUsersRemSelected.Name = "btnUsersRemSelected";
			this.btnUsersRemSelected.Size = new Size(112, 31);
			this.btnUsersRemSelected.TabIndex = 1;
			this.btnUsersRemSelected.Text = "Remove";
			this.btnUsersRemSelected.UseVisualStyleBackColor = true;
			this.btnUsersRemSelected.Click += this.btnUsersRemSelected_Click;
			this.lbxUsers.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.lbxUsers.FormattingEnabled = true;
			this.lbxUsers.ItemHeight = 20;
			this.lbxUsers.Location = new Point(15, 22);
			this.lbxUsers.Margin = new Padding(4, 5, 4, 5);
			this.lbxUsers.Name = "lbxUsers";
			this.lbxUsers.SelectionMode = SelectionMode.MultiExtended;
			this.lbxUsers.Size = new Size(790, 204);
			this.lbxUsers.TabIndex = 0;
			this.lbxUsers.SelectedIndexChanged += this.lbxUsers_SelectedIndexChanged;
			this.grpUserDetails.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.grpUserDetails.Controls.Add(this.btnUserCancel);
			this.grpUserDetails.Controls.Add(this.btnUserUpdate);
			this.grpUserDetails.Controls.Add(this.txtPassword);
			this.grpUserDetails.Controls.Add(this.label8);
			this.grpUserDetails.Controls.Add(this.label7);
			this.grpUserDetails.Controls.Add(this.txtUsername);
			this.grpUserDetails.Enabled = false;
			this.grpUserDetails.Location = new Point(4, 335);
			this.grpUserDetails.Margin = new Padding(4, 5, 4, 5);
			this.grpUserDetails.Name = "grpUserDetails";
			this.grpUserDetails.Padding = new Padding(4, 5, 4, 5);
			this.grpUserDetails.Size = new Size(932, 112);
			this.grpUserDetails.TabIndex = 2;
			this.grpUserDetails.TabStop = false;
			this.grpUserDetails.Text = "User Details";
			this.btnUserCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.btnUserCancel.Location = new Point(768, 69);
			this.btnUserCancel.Margin = new Padding(4, 5, 4, 5);
			this.btnUserCancel.Name = "btnUserCancel";
			this.btnUserCancel.Size = new Size(154, 32);
			this.btnUserCancel.TabIndex = 7;
			this.btnUserCancel.Text = "Discard Changes";
			this.btnUserCancel.UseVisualStyleBackColor = true;
			this.btnUserCancel.Click += this.btnUserCancel_Click;
			this.btnUserUpdate.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.btnUserUpdate.Location = new Point(768, 32);
			this.btnUserUpdate.Margin = new Padding(4, 5, 4, 5);
			this.btnUserUpdate.Name = "btnUserUpdate";
			this.btnUserUpdate.Size = new Size(154, 32);
			this.btnUserUpdate.TabIndex = 6;
			this.btnUserUpdate.Text = "Apply Changes";
			this.btnUserUpdate.UseVisualStyleBackColor = true;
			this.btnUserUpdate.Click += this.btnUserUpdate_Click;
			this.txtPassword.AcceptsReturn = true;
			this.txtPassword.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.txtPassword.Location = new Point(106, 69);
			this.txtPassword.Margin = new Padding(4, 5, 4, 5);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '•';
			this.txtPassword.Size = new Size(650, 26);
			this.txtPassword.TabIndex = 4;
			this.txtPassword.TextChanged += this.txtPassword_TextChanged;
			this.txtPassword.Enter += this.txtPassword_Enter;
			this.txtPassword.KeyDown += this.txtPassword_KeyDown;
			this.txtPassword.Leave += this.txtPassword_Leave;
			this.label8.AutoSize = true;
			this.label8.Location = new Point(10, 74);
			this.label8.Margin = new Padding(4, 0, 4, 0);
			this.label8.Name = "label8";
			this.label8.Size = new Size(82, 20);
			this.label8.TabIndex = 2;
			this.label8.Text = "Password:";
			this.label7.AutoSize = true;
			this.label7.Location = new Point(10, 37);
			this.label7.Margin = new Padding(4, 0, 4, 0);
			this.label7.Name = "label7";
			this.label7.Size = new Size(87, 20);
			this.label7.TabIndex = 1;
			this.label7.Text = "Username:";
			this.txtUsername.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.txtUsername.Location = new Point(106, 32);
			this.txtUsername.Margin = new Padding(4, 5, 4, 5);
			this.txtUsername.Name = "txtUsername";
			this.txtUsername.Size = new Size(650, 26);
			this.txtUsername.TabIndex = 0;
			this.txtUsername.TextChanged += this.txtUsername_TextChanged;
			this.txtUsername.KeyDown += this.txtUsername_KeyDown;
			this.tpStartup.Controls.Add(this.groupBox4);
			this.tpStartup.Controls.Add(this.cbRunOnLogin);
			this.tpStartup.Location = new Point(4, 29);
			this.tpStartup.Margin = new Padding(4, 5, 4, 5);
			this.tpStartup.Name = "tpStartup";
			this.tpStartup.Padding = new Padding(4, 5, 4, 5);
			this.tpStartup.Size = new Size(944, 498);
			this.tpStartup.TabIndex = 3;
			this.tpStartup.Text = "Startup & System Tray";
			this.tpStartup.UseVisualStyleBackColor = true;
			this.groupBox4.Controls.Add(this.rbCloseExit);
			this.groupBox4.Controls.Add(this.rbCloseMinimize);
			this.groupBox4.Location = new Point(9, 45);
			this.groupBox4.Margin = new Padding(4, 5, 4, 5);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Padding = new Padding(4, 5, 4, 5);
			this.groupBox4.Size = new Size(468, 108);
			this.groupBox4.TabIndex = 1;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Clicking the close button ('X'):";
			this.rbCloseExit.AutoSize = true;
			this.rbCloseExit.Location = new Point(12, 66);
			this.rbCloseExit.Margin = new Padding(4, 5, 4, 5);
			this.rbCloseExit.Name = "rbCloseExit";
			this.rbCloseExit.Size = new Size(189, 24);
			this.rbCloseExit.TabIndex = 1;
			this.rbCloseExit.Text = "Closes the application";
			this.rbCloseExit.UseVisualStyleBackColor = true;
			this.rbCloseMinimize.AutoSize = true;
			this.rbCloseMinimize.Checked = true;
			this.rbCloseMinimize.Location = new Point(10, 31);
			this.rbCloseMinimize.Margin = new Padding(4, 5, 4, 5);
			this.rbCloseMinimize.Name = "rbCloseMinimize";
			this.rbCloseMinimize.Size = new Size(339, 24);
			this.rbCloseMinimize.TabIndex = 0;
			this.rbCloseMinimize.TabStop = true;
			this.rbCloseMinimize.Text = "Minimizes the application to the system tray";
			this.rbCloseMinimize.UseVisualStyleBackColor = true;
			this.cbRunOnLogin.AutoSize = true;
			this.cbRunOnLogin.Location = new Point(20, 9);
			this.cbRunOnLogin.Margin = new Padding(4, 5, 4, 5);
			this.cbRunOnLogin.Name = "cbRunOnLogin";
			this.cbRunOnLogin.Size = new Size(449, 24);
			this.cbRunOnLogin.TabIndex = 0;
			this.cbRunOnLogin.Text = "Automatically run this application when I log on to Windows";
			this.cbRunOnLogin.UseVisualStyleBackColor = true;
			this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.btnOK.Location = new Point(736, 558);
			this.btnOK.Margin = new Padding(4, 5, 4, 5);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new Size(112, 35);
			this.btnOK.TabIndex = 1;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += this.btnOK_Click;
			this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.btnCancel.DialogResult = DialogResult.Cancel;
			this.btnCancel.Location = new Point(858, 558);
			this.btnCancel.Margin = new Padding(4, 5, 4, 5);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new Size(112, 35);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += this.btnCancel_Click;
			this.cmsCreateDir.ImageScalingSize = new Size(24, 24);
			this.cmsCreateDir.Items.AddRange(new ToolStripItem[] { this.tsmiCreateDir });
			this.cmsCreateDir.Name = "cmsCreateDir";
			this.cmsCreateDir.Size = new Size(212, 34);
			this.tsmiCreateDir.Name = "tsmiCreateDir";
			this.tsmiCreateDir.Size = new Size(211, 30);
			this.tsmiCreateDir.Text = "Create Directory";
			this.tsmiCreateDir.Click += this.tsmiCreateDir_Click;
			this.errProvider.ContainerControl = this;
			this.cmsTray.ImageScalingSize = new Size(24, 24);
			this.cmsTray.Items.AddRange(new ToolStripItem[] { this.openValteMexSFTPSCPServerToolStripMenuItem, this.toolStripSeparator4, this.tsmiStartFromTray, this.tsmiStopFromTray, this.helpToolStripMenuItem, this.aboutToolStripMenuItem, this.toolStripSeparator3, this.openRootFolderToolStripMenuItem, this.toolStripSeparator5, this.exitToolStripMenuItem1 });
			this.cmsTray.Name = "cmsTray";
			this.cmsTray.Size = new Size(388, 232);
			this.openValteMexSFTPSCPServerToolStripMenuItem.Font = new Font("Tahoma", 8.25f, FontStyle.Bold);
			this.openValteMexSFTPSCPServerToolStripMenuItem.Name = "openValteMexSFTPSCPServerToolStripMenuItem";
			this.openValteMexSFTPSCPServerToolStripMenuItem.Size = new Size(387, 30);
			this.openValteMexSFTPSCPServerToolStripMenuItem.Text = "Open Fabrikam SFTP/SCP Server";
			this.openValteMexSFTPSCPServerToolStripMenuItem.Click += this.openValteMexSFTPSCPServerToolStripMenuItem_Click;
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new Size(384, 6);
			this.tsmiStartFromTray.Enabled = false;
			this.tsmiStartFromTray.Image = Resources.Start;
			this.tsmiStartFromTray.Name = "tsmiStartFromTray";
			this.tsmiStartFromTray.Size = new Size(387, 30);
			this.tsmiStartFromTray.Text = "Start Service";
			this.tsmiStartFromTray.Visible = false;
			this.tsmiStartFromTray.Click += this.tsmiStartFromTray_Click;
			this.tsmiStopFromTray.Enabled = false;
			this.tsmiStopFromTray.Image = Resources.Stop;
			this.tsmiStopFromTray.Name = "tsmiStopFromTray";
			this.tsmiStopFromTray.Size = new Size(387, 30);
			this.tsmiStopFromTray.Text = "Stop Service";
			this.tsmiStopFromTray.Visible = false;
			this.tsmiStopFromTray.Click += this.tsmiStopFromTray_Click;
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new Size(384, 6);
			this.openRootFolderToolStripMenuItem.Name = "openRootFolderToolStripMenuItem";
			this.openRootFolderToolStripMenuItem.Size = new Size(387, 30);
			this.openRootFolderToolStripMenuItem.Text = "Open Root Folder";
			this.openRootFolderToolStripMenuItem.Click += this.openRootFolderToolStripMenuItem_Click;
			this.toolStripSeparator5.Name = "toolStripSeparator5";
			this.toolStripSeparator5.Size = new Size(384, 6);
			this.exitToolStripMenuItem1.Name = "exitToolStripMenuItem1";
			this.exitToolStripMenuItem1.Size = new Size(387, 30);
			this.exitToolStripMenuItem1.Text = "Exit";
			this.exitToolStripMenuItem1.Click += this.exitToolStripMenuItem1_Click;
			this.trayIcon.ContextMenuStrip = this.cmsTray;
			this.trayIcon.Icon = (Icon)resources.GetObject("trayIcon.Icon");
			this.trayIcon.Text = "Fabrikam SFTP/SCP Server";
			this.trayIcon.Visible = true;
			this.trayIcon.MouseDoubleClick += this.trayIcon_MouseDoubleClick;
			this.tmServicePoll.Enabled = true;
			this.tmServicePoll.Interval = 2000;
			this.tmServicePoll.Tick += this.tmServicePoll_Tick;
			this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
			this.aboutToolStripMenuItem.Size = new Size(387, 30);
			this.aboutToolStripMenuItem.Text = "About";
			this.aboutToolStripMenuItem.Click += this.aboutToolStripMenuItem_Click;
			this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
			this.helpToolStripMenuItem.Size = new Size(387, 30);
			this.helpToolStripMenuItem.Text = "Help";
			this.helpToolStripMenuItem.Click += this.helpToolStripMenuItem_Click;
			base.AutoScaleDimensions = new SizeF(9f, 20f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.CancelButton = this.btnCancel;
			base.ClientSize = new Size(988, 612);
			base.Controls.Add(this.btnCancel);
			base.Controls.Add(this.btnOK);
			base.Controls.Add(this.tabControl1);
			base.Icon = (Icon)resources.GetObject("$this.Icon");
			base.Margin = new Padding(4, 5, 4, 5);
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			this.MinimumSize = new Size(990, 559);
			base.Name = "SettingsForm";
			base.StartPosition = FormStartPosition.CenterParent;
			this.Text = "SFTP/SCP Server Settings";
			base.Shown += this.SettingsForm_Shown;
			this.tabControl1.ResumeLayout(false);
			this.tpGeneral.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.groupBox3.PerformLayout();
			this.grpFileOverwrite.ResumeLayout(false);
			this.grpFileOverwrite.PerformLayout();
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.tpBindings.ResumeLayout(false);
			this.tpBindings.PerformLayout();
			this.grpIpConfig.ResumeLayout(false);
			this.grpIpConfig.PerformLayout();
			this.grpIpCustomBinding.ResumeLayout(false);
			this.grpIpCustomBinding.PerformLayout();
			((ISupportInitialize)this.nudPortNum).EndInit();
			this.tpUsers.ResumeLayout(false);
			this.tpUsers.PerformLayout();
			this.grpUserList.ResumeLayout(false);
			this.grpUserDetails.ResumeLayout(false);
			this.grpUserDetails.PerformLayout();
			this.tpStartup.ResumeLayout(false);
			this.tpStartup.PerformLayout();
			this.groupBox4.ResumeLayout(false);
			this.groupBox4.PerformLayout();
			this.cmsCreateDir.ResumeLayout(false);
			((ISupportInitialize)this.errProvider).EndInit();
			this.cmsTray.ResumeLayout(false);
			base.ResumeLayout(false);
		}
	}
}
