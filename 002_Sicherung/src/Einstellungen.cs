/*
 * Dialog that copies three user settings into its controls when built and writes them back only in
 * ok_Click, followed by Save and Close. The Abbrechen button has no handler, so closing through it
 * saves nothing. The Outlook path and its checkbox share one Settings.Outlook entry: ok_Click
 * joins them with a semicolon and the constructor splits them apart again.
 */
namespace Sicherungsroboter.Sicherung
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;

    using SicherungDLL.Dateien;

    using Sicherungsroboter.Properties;

    /// <summary>
    /// Dialog "sonst. Einstellungen": run as administrator, shut down after the backup and the
    /// Outlook folder, kept in Settings.Outlook as one entry "path;flag".
    /// </summary>
    public class Einstellungen : Form
    {
        private CheckBox admin;
        private CheckBox herunterfahren;
        private Label outlookLabel;
        private TextBox outlookPfad;
        private Button durchsuchen;
        private CheckBox outlookVersion;
        private Button ok;
        private Button abbrechen;
        private FolderBrowserDialog outlookBrowser;
        private IContainer components;

        public Einstellungen()
        {
            this.InitializeComponent();
            this.admin.Checked = Settings.Default.asAdmin;
            this.herunterfahren.Checked = Settings.Default.doShutdown;
            // Only the first Outlook entry is read. With an empty list the text box stays empty
            // and the box unchecked.
            if (Settings.Default.Outlook.Count != 0)
            {
                this.outlookPfad.Text = Datei.GetPfad(Settings.Default.Outlook[0]);
                // The part after the semicolon is "True" or "False", as ok_Click writes it. An
                // entry without a semicolon has no index 1 and throws here.
                this.outlookVersion.Checked = Convert.ToBoolean(Settings.Default.Outlook[0].Split(new char[] { ';' })[1]);
            }
        }

        private void durchsuchen_Click(object sender, EventArgs e)
        {
            // The browser opens at the typed path, so the user continues from that folder.
            this.outlookBrowser.SelectedPath = this.outlookPfad.Text;
            if (this.outlookBrowser.ShowDialog(this) == DialogResult.OK)
            {
                this.outlookPfad.Text = this.outlookBrowser.SelectedPath;
            }
        }

        private void ok_Click(object sender, EventArgs e)
        {
            Settings.Default.asAdmin = this.admin.Checked;
            Settings.Default.doShutdown = this.herunterfahren.Checked;
            // Clearing before the add keeps at most one entry. An empty path leaves the list
            // empty, which the constructor reads as no Outlook folder.
            Settings.Default.Outlook.Clear();
            if (this.outlookPfad.Text != "")
            {
                // A bool concatenates as "True" or "False", so the entry reads, for example,
                // "D:\Mail;True".
                Settings.Default.Outlook.Add(this.outlookPfad.Text + ";" + this.outlookVersion.Checked);
            }
            Settings.Default.Save();
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.admin = new System.Windows.Forms.CheckBox();
            this.herunterfahren = new System.Windows.Forms.CheckBox();
            this.outlookLabel = new System.Windows.Forms.Label();
            this.outlookPfad = new System.Windows.Forms.TextBox();
            this.durchsuchen = new System.Windows.Forms.Button();
            this.outlookVersion = new System.Windows.Forms.CheckBox();
            this.ok = new System.Windows.Forms.Button();
            this.abbrechen = new System.Windows.Forms.Button();
            this.outlookBrowser = new System.Windows.Forms.FolderBrowserDialog();
            this.SuspendLayout();
            // 
            // admin
            // 
            this.admin.AutoSize = true;
            this.admin.Location = new System.Drawing.Point(12, 12);
            this.admin.Name = "admin";
            this.admin.Size = new System.Drawing.Size(170, 17);
            this.admin.TabIndex = 0;
            this.admin.Text = "Als Administrator ausführen";
            // 
            // herunterfahren
            // 
            this.herunterfahren.AutoSize = true;
            this.herunterfahren.Location = new System.Drawing.Point(12, 35);
            this.herunterfahren.Name = "herunterfahren";
            this.herunterfahren.Size = new System.Drawing.Size(210, 17);
            this.herunterfahren.TabIndex = 1;
            this.herunterfahren.Text = "Nach der Sicherung herunterfahren";
            // 
            // outlookLabel
            // 
            this.outlookLabel.AutoSize = true;
            this.outlookLabel.Location = new System.Drawing.Point(12, 66);
            this.outlookLabel.Name = "outlookLabel";
            this.outlookLabel.Size = new System.Drawing.Size(90, 13);
            this.outlookLabel.TabIndex = 2;
            this.outlookLabel.Text = "Outlook-Ordner:";
            // 
            // outlookPfad
            // 
            this.outlookPfad.Location = new System.Drawing.Point(12, 84);
            this.outlookPfad.Name = "outlookPfad";
            this.outlookPfad.Size = new System.Drawing.Size(230, 20);
            this.outlookPfad.TabIndex = 3;
            // 
            // durchsuchen
            // 
            this.durchsuchen.Location = new System.Drawing.Point(248, 82);
            this.durchsuchen.Name = "durchsuchen";
            this.durchsuchen.Size = new System.Drawing.Size(30, 23);
            this.durchsuchen.TabIndex = 4;
            this.durchsuchen.Text = "...";
            this.durchsuchen.Click += new System.EventHandler(this.durchsuchen_Click);
            // 
            // outlookVersion
            // 
            this.outlookVersion.AutoSize = true;
            this.outlookVersion.Location = new System.Drawing.Point(12, 110);
            this.outlookVersion.Name = "outlookVersion";
            this.outlookVersion.Size = new System.Drawing.Size(160, 17);
            this.outlookVersion.TabIndex = 5;
            this.outlookVersion.Text = "Versionen je Wochentag";
            // 
            // ok
            // 
            this.ok.Location = new System.Drawing.Point(96, 142);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(88, 23);
            this.ok.TabIndex = 6;
            this.ok.Text = "OK";
            this.ok.Click += new System.EventHandler(this.ok_Click);
            // 
            // abbrechen
            // 
            this.abbrechen.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.abbrechen.Location = new System.Drawing.Point(190, 142);
            this.abbrechen.Name = "abbrechen";
            this.abbrechen.Size = new System.Drawing.Size(88, 23);
            this.abbrechen.TabIndex = 7;
            this.abbrechen.Text = "Abbrechen";
            // 
            // Einstellungen
            // 
            this.AcceptButton = this.ok;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.abbrechen;
            this.ClientSize = new System.Drawing.Size(290, 177);
            this.Controls.Add(this.admin);
            this.Controls.Add(this.herunterfahren);
            this.Controls.Add(this.outlookLabel);
            this.Controls.Add(this.outlookPfad);
            this.Controls.Add(this.durchsuchen);
            this.Controls.Add(this.outlookVersion);
            this.Controls.Add(this.ok);
            this.Controls.Add(this.abbrechen);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Einstellungen";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "sonst. Einstellungen";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
