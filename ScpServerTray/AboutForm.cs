/*
 * Builds a fixed-size About dialog in code: a label with the product name and the assembly
 * version, and an OK button that closes it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ScpServerTray
{
	/// <summary>
	/// Shows the product's name and version; OK closes it.
	/// </summary>
	public class AboutForm : Form
	{
		public AboutForm()
		{
			Label label = new Label();
			label.AutoSize = true;
			label.Location = new Point(12, 12);
			// The version comes from the assembly's metadata, so it follows the build without a
			// separate constant.
			label.Text = "Fabrikam SFTP/SCP Server\nVersion " + typeof(AboutForm).Assembly.GetName().Version;
			Button btnOK = new Button();
			btnOK.DialogResult = DialogResult.OK;
			btnOK.Location = new Point(200, 70);
			btnOK.Text = "OK";
			base.AcceptButton = btnOK;
			base.ClientSize = new Size(290, 110);
			base.Controls.Add(label);
			base.Controls.Add(btnOK);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.StartPosition = FormStartPosition.CenterParent;
			this.Text = "About";
		}
	}
}
