/*
 * Edits three parallel setting lists and saves right after each add or remove. It then rebuilds
 * the ListView from those lists, so a row index always equals the settings index. Adding appends
 * to all three lists; removing deletes the same index from each.
 */
namespace Sicherung
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;

    using Sicherungsroboter.Properties;

    /// <summary>
    /// Dialog "Ordner zum Sichern": the folders to back up with their version and delete flags.
    /// Ordner, VersionFlag and DeleteFlag are read by the same index, so they change together.
    /// </summary>
    public class Sicherungsordner : Form
    {
        private ListView ordnerListe;
        private ColumnHeader ordnerSpalte;
        private ColumnHeader versionSpalte;
        private ColumnHeader loeschenSpalte;
        private Label pfadLabel;
        private TextBox pfad;
        private Button durchsuchen;
        private CheckBox version;
        private CheckBox loeschen;
        private Button hinzufuegen;
        private Button entfernen;
        /// <summary>
        /// Closes with OK as both Accept and Cancel button. Every change is already saved by then,
        /// so closing writes nothing more.
        /// </summary>
        private Button schliessen;
        private FolderBrowserDialog ordnerBrowser;
        private IContainer components;

        public Sicherungsordner()
        {
            this.InitializeComponent();
            this.Init_Liste();
        }

        /// <summary>
        /// Builds one row per Ordner entry with Ja or Nein from the flag strings. If a flag list is
        /// shorter than Ordner, index i throws.
        /// </summary>
        private void Init_Liste()
        {
            this.ordnerListe.Items.Clear();
            for (int i = 0; i < Settings.Default.Ordner.Count; i++)
            {
                ListViewItem item = new ListViewItem(Settings.Default.Ordner[i]);
                item.SubItems.Add(Convert.ToBoolean(Settings.Default.VersionFlag[i]) ? "Ja" : "Nein");
                item.SubItems.Add(Convert.ToBoolean(Settings.Default.DeleteFlag[i]) ? "Ja" : "Nein");
                this.ordnerListe.Items.Add(item);
            }
        }

        private void durchsuchen_Click(object sender, EventArgs e)
        {
            if (this.ordnerBrowser.ShowDialog(this) == DialogResult.OK)
            {
                this.pfad.Text = this.ordnerBrowser.SelectedPath;
            }
        }

        private void hinzufuegen_Click(object sender, EventArgs e)
        {
            // An empty path is ignored. Duplicates are not checked, so the same folder can be
            // added twice.
            if (this.pfad.Text == "")
            {
                return;
            }
            Settings.Default.Ordner.Add(this.pfad.Text);
            // bool.ToString gives "True" or "False", which Convert.ToBoolean in Init_Liste reads
            // back.
            Settings.Default.VersionFlag.Add(this.version.Checked.ToString());
            Settings.Default.DeleteFlag.Add(this.loeschen.Checked.ToString());
            Settings.Default.Save();
            // Clears the input for the next folder. Init_Liste then shows the appended row.
            this.pfad.Text = "";
            this.Init_Liste();
        }

        private void entfernen_Click(object sender, EventArgs e)
        {
            if (this.ordnerListe.SelectedIndices.Count == 0)
            {
                return;
            }
            // MultiSelect is off, so only the first selected index matters. Example: removing row
            // 1 of A, B, C drops B and its two flags, leaving A and C aligned.
            int i = this.ordnerListe.SelectedIndices[0];
            Settings.Default.Ordner.RemoveAt(i);
            Settings.Default.VersionFlag.RemoveAt(i);
            Settings.Default.DeleteFlag.RemoveAt(i);
            Settings.Default.Save();
            this.Init_Liste();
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
            this.ordnerListe = new System.Windows.Forms.ListView();
            this.ordnerSpalte = new System.Windows.Forms.ColumnHeader();
            this.versionSpalte = new System.Windows.Forms.ColumnHeader();
            this.loeschenSpalte = new System.Windows.Forms.ColumnHeader();
            this.pfadLabel = new System.Windows.Forms.Label();
            this.pfad = new System.Windows.Forms.TextBox();
            this.durchsuchen = new System.Windows.Forms.Button();
            this.version = new System.Windows.Forms.CheckBox();
            this.loeschen = new System.Windows.Forms.CheckBox();
            this.hinzufuegen = new System.Windows.Forms.Button();
            this.entfernen = new System.Windows.Forms.Button();
            this.schliessen = new System.Windows.Forms.Button();
            this.ordnerBrowser = new System.Windows.Forms.FolderBrowserDialog();
            this.SuspendLayout();
            // 
            // ordnerListe
            // 
            this.ordnerListe.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ordnerSpalte,
            this.versionSpalte,
            this.loeschenSpalte});
            this.ordnerListe.FullRowSelect = true;
            this.ordnerListe.HideSelection = false;
            this.ordnerListe.Location = new System.Drawing.Point(12, 12);
            this.ordnerListe.MultiSelect = false;
            this.ordnerListe.Name = "ordnerListe";
            this.ordnerListe.Size = new System.Drawing.Size(360, 160);
            this.ordnerListe.TabIndex = 0;
            this.ordnerListe.View = System.Windows.Forms.View.Details;
            // 
            // ordnerSpalte
            // 
            this.ordnerSpalte.Text = "Ordner";
            this.ordnerSpalte.Width = 220;
            // 
            // versionSpalte
            // 
            this.versionSpalte.Text = "Versionen";
            this.versionSpalte.Width = 66;
            // 
            // loeschenSpalte
            // 
            this.loeschenSpalte.Text = "Löschen";
            this.loeschenSpalte.Width = 66;
            // 
            // pfadLabel
            // 
            this.pfadLabel.AutoSize = true;
            this.pfadLabel.Location = new System.Drawing.Point(12, 184);
            this.pfadLabel.Name = "pfadLabel";
            this.pfadLabel.Size = new System.Drawing.Size(42, 13);
            this.pfadLabel.TabIndex = 1;
            this.pfadLabel.Text = "Ordner:";
            // 
            // pfad
            // 
            this.pfad.Location = new System.Drawing.Point(60, 181);
            this.pfad.Name = "pfad";
            this.pfad.Size = new System.Drawing.Size(276, 20);
            this.pfad.TabIndex = 2;
            // 
            // durchsuchen
            // 
            this.durchsuchen.Location = new System.Drawing.Point(342, 179);
            this.durchsuchen.Name = "durchsuchen";
            this.durchsuchen.Size = new System.Drawing.Size(30, 23);
            this.durchsuchen.TabIndex = 3;
            this.durchsuchen.Text = "...";
            this.durchsuchen.Click += new System.EventHandler(this.durchsuchen_Click);
            // 
            // version
            // 
            this.version.AutoSize = true;
            this.version.Location = new System.Drawing.Point(60, 207);
            this.version.Name = "version";
            this.version.Size = new System.Drawing.Size(160, 17);
            this.version.TabIndex = 4;
            this.version.Text = "Versionen je Wochentag";
            // 
            // loeschen
            // 
            this.loeschen.AutoSize = true;
            this.loeschen.Location = new System.Drawing.Point(60, 230);
            this.loeschen.Name = "loeschen";
            this.loeschen.Size = new System.Drawing.Size(260, 17);
            this.loeschen.TabIndex = 5;
            this.loeschen.Text = "Im Ziel löschen, was im Ordner gelöscht wurde";
            // 
            // hinzufuegen
            // 
            this.hinzufuegen.Location = new System.Drawing.Point(12, 262);
            this.hinzufuegen.Name = "hinzufuegen";
            this.hinzufuegen.Size = new System.Drawing.Size(88, 23);
            this.hinzufuegen.TabIndex = 6;
            this.hinzufuegen.Text = "Hinzufügen";
            this.hinzufuegen.Click += new System.EventHandler(this.hinzufuegen_Click);
            // 
            // entfernen
            // 
            this.entfernen.Location = new System.Drawing.Point(106, 262);
            this.entfernen.Name = "entfernen";
            this.entfernen.Size = new System.Drawing.Size(88, 23);
            this.entfernen.TabIndex = 7;
            this.entfernen.Text = "Entfernen";
            this.entfernen.Click += new System.EventHandler(this.entfernen_Click);
            // 
            // schliessen
            // 
            this.schliessen.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.schliessen.Location = new System.Drawing.Point(284, 262);
            this.schliessen.Name = "schliessen";
            this.schliessen.Size = new System.Drawing.Size(88, 23);
            this.schliessen.TabIndex = 8;
            this.schliessen.Text = "Schließen";
            // 
            // Sicherungsordner
            // 
            this.AcceptButton = this.schliessen;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.schliessen;
            this.ClientSize = new System.Drawing.Size(384, 297);
            this.Controls.Add(this.ordnerListe);
            this.Controls.Add(this.pfadLabel);
            this.Controls.Add(this.pfad);
            this.Controls.Add(this.durchsuchen);
            this.Controls.Add(this.version);
            this.Controls.Add(this.loeschen);
            this.Controls.Add(this.hinzufuegen);
            this.Controls.Add(this.entfernen);
            this.Controls.Add(this.schliessen);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Sicherungsordner";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Ordner zum Sichern";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
