/*
 * Shows a fixed-size, centered dialog with the localized program title and the assembly's version;
 * its OK button, also the form's accept button for Enter, closes it.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.Resources;

namespace HddActivity
{
    class AboutForm : Form
    {
        private Label titleLabel;
        private Label versionLabel;
        private Button okButton;

        ResourceManager rm = new ResourceManager("HDDActivity.Properties.Strings", Assembly.GetExecutingAssembly());

        public AboutForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.titleLabel = new System.Windows.Forms.Label();
            this.versionLabel = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();

            this.SuspendLayout();
            //
            // titleLabel
            //
            this.titleLabel.Location = new System.Drawing.Point(12, 12);
            this.titleLabel.Size = new System.Drawing.Size(240, 20);
            this.titleLabel.Text = rm.GetString("ProgramTitle");
            //
            // versionLabel
            //
            this.versionLabel.Location = new System.Drawing.Point(12, 36);
            this.versionLabel.Size = new System.Drawing.Size(240, 20);
            this.versionLabel.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
            //
            // okButton
            //
            this.okButton.Location = new System.Drawing.Point(177, 64);
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.Text = "OK";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            //
            // AboutForm
            //
            this.AcceptButton = this.okButton;
            this.ClientSize = new System.Drawing.Size(264, 99);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.titleLabel,
            this.versionLabel,
            this.okButton});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = rm.GetString("About") + " " + rm.GetString("ProgramTitle");
            this.ResumeLayout(false);
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
