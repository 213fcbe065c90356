/*
 * Runs a backup tool's main window, which copies configured source folders and Outlook entries
 * into one target folder, either at a set time or by hand. The constructor may relaunch the
 * process elevated, then builds the controls and the menu, loads the saved log and starts a
 * one-minute timer. Each timer tick compares the clock with the time picker and, on a match,
 * starts kopier_ordner on a new worker thread. The Kopieren button starts or aborts the same
 * thread. kopier_ordner checks the settings and calls copyRoutine once for the folders and once
 * for the Outlook entries; copyRoutine hands the work to MyDirectory, whose progress events are
 * marshaled back to the UI thread. Log lines go both to Settings.Default.Log and to the text box,
 * and each control change saves the settings at once.
 */
namespace Sicherung
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using System.Timers;
    using System.Windows.Forms;
    using System.Security.Principal;
    using System.Diagnostics;

    using SicherungDLL.Dateien;
    using SicherungDLL.Directorys;

    using Sicherungsroboter.Properties;

    using Einstellungen = Sicherungsroboter.Sicherung.Einstellungen;

    public class Hauptfenster : Form
    {
        private Button beenden;
        /// <summary>
        /// True while a run started by the Kopieren button is active; copyRoutine then copies every
        /// source regardless of the weekday choice. Only a run that passes the settings checks in
        /// kopier_ordner, or a timer start, resets it to false.
        /// </summary>
        private bool byHand;
        private MenuItem clearlogs;
        private IContainer components;
        /// <summary>
        /// Worker thread for kopier_ordner. Each run gets a fresh Thread because a started Thread
        /// cannot be restarted; the rest of the form only asks IsAlive to see whether a copy is
        /// still running.
        /// </summary>
        private Thread copy;
        private ComboBox dayinweek;
        private MenuItem einstellungen;
        private Button kopieren;
        private TextBox logs;
        /// <summary>
        /// Placeholder for an empty log; kopieren_Click compares the box text with it by equality
        /// to remove it before the first new entry.
        /// </summary>
        private string noLogs = "Keine Logs vorhanden..." + Environment.NewLine;
        private MainMenu mainmenue;
        private Label process;
        private MenuItem sich_ordner;
        private MenuItem sonst_einstellungen;
        private RadioButton taeglich;
        private System.Timers.Timer timer;
        private DateTimePicker uhrzeit;
        private RadioButton woechentlich;
        private Label ziel;
        private MenuItem ziel_ordner;
        private FolderBrowserDialog zielordnerBrowser;
        private PictureBox hhsyspic;
        private NotifyIcon tray;
        private Label noSupportLabel;
        private Label label1;

        public Hauptfenster()
        {
            // Checked before any control or tray icon exists, so a relaunch in asAdmin can exit
            // before this instance shows anything.
            if (Settings.Default.asAdmin)
            {
                this.asAdmin();
            }

            this.InitializeComponent();

            // These collections may be null in settings that were never saved; creating them here
            // lets the later Count, foreach and Add calls run.
            if (Settings.Default.Log == null)
            {
                Settings.Default.Log = new System.Collections.Specialized.StringCollection();
            }

            if (Settings.Default.Ordner == null)
            {
                Settings.Default.Ordner = new System.Collections.Specialized.StringCollection();
            }

            Text = "Sicherungsroboter vX";
            // An unstarted thread reports IsAlive as false, so the first timer tick or button
            // click can start a run.
            copy = new Thread(kopier_ordner);
            this.Init_Menue();
            this.Init_DateTime();
            this.Init_Logs();
            // Elapsed fires on a thread-pool thread, not the UI thread, which is why everything it
            // reaches marshals through Invoke.
            timer = new System.Timers.Timer();
            timer.Elapsed += timer_Elapsed;
            timer.Interval = 60000;
            timer.Enabled = true;
            this.byHand = false;
            // Datei gets the same collection and text box that writeToLogfile writes to.
            Datei.Collection = Settings.Default.Log;
            Datei.Box = logs;

        }


        private void asAdmin()
        {
            // Under UAC, the unelevated token of an administrator account is not in the
            // Administrators role, so such a user still gets the relaunch.
            bool runAsAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            if (!runAsAdmin)
            {
                try
                {
                    // The "runas" verb asks for elevation. If it succeeds, this process exits with
                    // 0 and the elevated copy takes over; if the user declines, Process.Start
                    // throws and the empty catch keeps this instance running unelevated.
                    ProcessStartInfo processInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName) { Verb = "runas", LoadUserProfile = true };
                    Process.Start(processInfo);
                    Environment.Exit(0);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Rebuilds the box from the saved lines, one line each, or shows the placeholder when the
        /// collection is empty.
        /// </summary>
        private void Init_Logs()
        {
            if (Settings.Default.Log.Count > 0)
            {
                foreach (string zeile in Settings.Default.Log)
                {
                    logs.Text = logs.Text + zeile + Environment.NewLine;
                }
            }
            else
            {
                logs.Text = this.noLogs;
            }
        }

        /// <summary>
        /// Puts the caret at the end and scrolls to it after every text change, so the newest entry
        /// stays visible.
        /// </summary>
        private void logs_Changed(object sender, EventArgs e)
        {
            logs.SelectionStart = logs.Text.Length;
            logs.ScrollToCaret();
        }

        private void beenden_Click(object sender, EventArgs e)
        {
            tray.Visible = false;
            Close();
        }

        /// <summary>
        /// Clears the whole log rather than trimming it: 101 saved entries drop to 0 and the
        /// placeholder is shown.
        /// </summary>
        private void clear_log_older()
        {
            if (Settings.Default.Log.Count > 100)
            {
                this.clearLogs();
            }
        }

        private void clearlogs_Click(object sender, EventArgs e)
        {
            this.clearLogs();
        }

        private void clearLogs()
        {
            // Can be reached from the worker thread through kopier_ordner, so the method
            // re-invokes itself on the UI thread and returns; the invoked call then takes the path
            // below.
            if (this.InvokeRequired)
            {
                this.Invoke((EventHandler)delegate(object b, EventArgs c)
                    {
                        this.clearLogs();
                    });
                return;
            }
            Settings.Default.Log.Clear();
            logs.Text = this.noLogs;
        }

        private void dayinweek_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The index follows the Monday-first order built in Init_DateTime; setDayOfWeek turns
            // it back into a DayOfWeek.
            Settings.Default.Wochentag = dayinweek.SelectedIndex;
            Settings.Default.Save();
        }


        private void dir_OnFileChangeHandler(object source, FileChangeEventArgs e)
        {
            this.filechange(e);
        }

        /// <summary>
        /// Takes object so that it matches ParameterizedThreadStart for Invoke. Names shorter than
        /// 18 characters are shown whole; longer ones are cut to first, second-to-last and last
        /// segment, e.g. "C:\Daten\Projekte\A\bericht.docx" becomes "C:\ ... \A\bericht.docx".
        /// </summary>
        private void filechange(object obj)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new ParameterizedThreadStart(this.filechange), new object[] { obj });
            }
            else
            {
                FileChangeEventArgs args = obj as FileChangeEventArgs;
                if (args.FileName.Length < 18)
                {
                    this.process.Text = args.FileName;
                }
                else
                {
                    string[] split = args.FileName.Split('\\');
                    int len = split.Length;
                    this.process.Text = split[0] + "\\ ... \\" + split[len - 2] + "\\" + split[len - 1];
                }
            }
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Logs the exit and saves before Environment.Exit, which also ends a running copy thread
        /// that would otherwise, as a foreground thread, keep the process alive. The tray icon is
        /// hidden so it does not stay behind.
        /// </summary>
        private void Hauptfenster_Closing(object sender, CancelEventArgs e)
        {
            Settings.Default.Log.Add(System.DateTime.Now.ToString() + " - Exit");
            Settings.Default.Save();
            tray.Visible = false;
            Environment.Exit(0);
        }


        private void Init_DateTime()
        {
            this.ziel.Text = "Zielordner: " + Settings.Default.Zielordner;
            if (Settings.Default.Zielordner == string.Empty)
            {
                this.ziel.Text = "Zielordner ist nicht angegeben!";
            }
            // The order Monday to Sunday must match setDayOfWeek.
            this.dayinweek.Items.Add("Montag");
            this.dayinweek.Items.Add("Dienstag");
            this.dayinweek.Items.Add("Mittwoch");
            this.dayinweek.Items.Add("Donnerstag");
            this.dayinweek.Items.Add("Freitag");
            this.dayinweek.Items.Add("Samstag");
            this.dayinweek.Items.Add("Sonntag");
            if (Settings.Default.Täglich)
            {
                this.dayinweek.Hide();
                this.taeglich.Select();
            }
            else
            {
                this.dayinweek.Show();
                this.woechentlich.Select();
            }
            // Uhrzeit is stored as "HH:mm:ss" by uhrzeit_ValueChanged and is parsed with the
            // current culture; the timer uses only its hour and minute.
            this.uhrzeit.Value = DateTime.Parse(Settings.Default.Uhrzeit);
            this.dayinweek.SelectedIndex = Settings.Default.Wochentag;
        }

        /// <summary>
        /// Builds the menu in code. Its item texts also appear in the error messages in
        /// kopier_ordner, so renaming an item changes those messages too.
        /// </summary>
        private void Init_Menue()
        {
            this.mainmenue = new MainMenu();
            this.einstellungen = new MenuItem();
            this.einstellungen.Text = "Einstellungen";
            this.sich_ordner = new MenuItem();
            this.sich_ordner.Text = "Ordner zum Sichern";
            this.sich_ordner.Click += this.sich_ordner_Click;
            this.ziel_ordner = new MenuItem();
            this.ziel_ordner.Text = "Zielordner";
            this.ziel_ordner.Click += this.ziel_ordner_Click;
            this.sonst_einstellungen = new MenuItem();
            this.sonst_einstellungen.Text = "sonst. Einstellungen";
            this.sonst_einstellungen.Click += this.sonst_einstellungen_Click;
            this.clearlogs = new MenuItem();
            this.clearlogs.Text = "Logs löschen";
            this.clearlogs.Click += this.clearlogs_Click;
            this.mainmenue.MenuItems.Add(this.einstellungen);
            this.einstellungen.MenuItems.Add(this.sich_ordner);
            this.einstellungen.MenuItems.Add(this.ziel_ordner);
            this.einstellungen.MenuItems.Add(this.sonst_einstellungen);
            this.einstellungen.MenuItems.Add(this.clearlogs);
            base.Menu = this.mainmenue;
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Hauptfenster));
            this.zielordnerBrowser = new System.Windows.Forms.FolderBrowserDialog();
            this.woechentlich = new System.Windows.Forms.RadioButton();
            this.taeglich = new System.Windows.Forms.RadioButton();
            this.uhrzeit = new System.Windows.Forms.DateTimePicker();
            this.dayinweek = new System.Windows.Forms.ComboBox();
            this.beenden = new System.Windows.Forms.Button();
            this.kopieren = new System.Windows.Forms.Button();
            this.ziel = new System.Windows.Forms.Label();
            this.logs = new System.Windows.Forms.TextBox();
            this.process = new System.Windows.Forms.Label();
            this.hhsyspic = new System.Windows.Forms.PictureBox();
            this.tray = new System.Windows.Forms.NotifyIcon(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.noSupportLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.hhsyspic)).BeginInit();
            this.SuspendLayout();
            // 
            // woechentlich
            // 
            this.woechentlich.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.woechentlich.Location = new System.Drawing.Point(22, 48);
            this.woechentlich.Name = "woechentlich";
            this.woechentlich.Size = new System.Drawing.Size(104, 24);
            this.woechentlich.TabIndex = 3;
            this.woechentlich.Text = "Wochentag";
            this.woechentlich.CheckedChanged += new System.EventHandler(this.woechentlich_CheckedChanged);
            // 
            // taeglich
            // 
            this.taeglich.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.taeglich.Location = new System.Drawing.Point(22, 24);
            this.taeglich.Name = "taeglich";
            this.taeglich.Size = new System.Drawing.Size(104, 24);
            this.taeglich.TabIndex = 1;
            this.taeglich.Text = "Uhrzeit";
            this.taeglich.CheckedChanged += new System.EventHandler(this.taeglich_CheckedChanged);
            // 
            // uhrzeit
            // 
            this.uhrzeit.CustomFormat = "HH:mm";
            this.uhrzeit.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.uhrzeit.Location = new System.Drawing.Point(134, 23);
            this.uhrzeit.Name = "uhrzeit";
            this.uhrzeit.ShowUpDown = true;
            this.uhrzeit.Size = new System.Drawing.Size(96, 20);
            this.uhrzeit.TabIndex = 2;
            this.uhrzeit.ValueChanged += new System.EventHandler(this.uhrzeit_ValueChanged);
            // 
            // dayinweek
            // 
            this.dayinweek.Location = new System.Drawing.Point(132, 50);
            this.dayinweek.Name = "dayinweek";
            this.dayinweek.Size = new System.Drawing.Size(96, 21);
            this.dayinweek.TabIndex = 4;
            this.dayinweek.Text = "Tag auswählen";
            this.dayinweek.SelectedIndexChanged += new System.EventHandler(this.dayinweek_SelectedIndexChanged);
            // 
            // beenden
            // 
            this.beenden.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.beenden.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.beenden.Location = new System.Drawing.Point(164, 354);
            this.beenden.Name = "beenden";
            this.beenden.Size = new System.Drawing.Size(88, 24);
            this.beenden.TabIndex = 9;
            this.beenden.Text = "Beenden";
            this.beenden.Click += new System.EventHandler(this.beenden_Click);
            // 
            // kopieren
            // 
            this.kopieren.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.kopieren.Location = new System.Drawing.Point(22, 354);
            this.kopieren.Name = "kopieren";
            this.kopieren.Size = new System.Drawing.Size(88, 23);
            this.kopieren.TabIndex = 8;
            this.kopieren.Text = "Kopieren";
            this.kopieren.Click += new System.EventHandler(this.kopieren_Click);
            // 
            // ziel
            // 
            this.ziel.Location = new System.Drawing.Point(19, 85);
            this.ziel.Name = "ziel";
            this.ziel.Size = new System.Drawing.Size(208, 34);
            this.ziel.TabIndex = 5;
            this.ziel.Text = "Zielordner:";
            // 
            // logs
            // 
            this.logs.Location = new System.Drawing.Point(22, 216);
            this.logs.Multiline = true;
            this.logs.Name = "logs";
            this.logs.ReadOnly = true;
            this.logs.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.logs.Size = new System.Drawing.Size(230, 132);
            this.logs.TabIndex = 7;
            this.logs.TextChanged += new System.EventHandler(this.logs_Changed);
            // 
            // process
            // 
            this.process.Location = new System.Drawing.Point(19, 177);
            this.process.Name = "process";
            this.process.Size = new System.Drawing.Size(208, 36);
            this.process.TabIndex = 6;
            // 
            // hhsyspic
            // 
            this.hhsyspic.ErrorImage = null;
            this.hhsyspic.Image = global::Sicherungsroboter.Properties.Resources.HH400px;
            this.hhsyspic.InitialImage = null;
            this.hhsyspic.Location = new System.Drawing.Point(50, 146);
            this.hhsyspic.Name = "hhsyspic";
            this.hhsyspic.Size = new System.Drawing.Size(150, 28);
            this.hhsyspic.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.hhsyspic.TabIndex = 8;
            this.hhsyspic.TabStop = false;
            // 
            // tray
            // 
            this.tray.Icon = ((System.Drawing.Icon)(resources.GetObject("tray.Icon")));
            this.tray.Text = "Sicherungsroboter";
            this.tray.Visible = true;
            this.tray.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.tray_MouseDoubleClick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(19, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(142, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Automatische Sicherung um:";
            // 
            // noSupportLabel
            // 
            this.noSupportLabel.AutoSize = true;
            this.noSupportLabel.ForeColor = System.Drawing.Color.Red;
            this.noSupportLabel.Location = new System.Drawing.Point(12, 388);
            this.noSupportLabel.Name = "noSupportLabel";
            this.noSupportLabel.Size = new System.Drawing.Size(246, 13);
            this.noSupportLabel.TabIndex = 10;
            this.noSupportLabel.Text = "KEIN Support mehr. Benutzung auf eigene Gefahr!";
            // 
            // Hauptfenster
            // 
            this.AcceptButton = this.kopieren;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.beenden;
            this.ClientSize = new System.Drawing.Size(273, 410);
            this.Controls.Add(this.noSupportLabel);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.process);
            this.Controls.Add(this.hhsyspic);
            this.Controls.Add(this.logs);
            this.Controls.Add(this.ziel);
            this.Controls.Add(this.kopieren);
            this.Controls.Add(this.beenden);
            this.Controls.Add(this.dayinweek);
            this.Controls.Add(this.uhrzeit);
            this.Controls.Add(this.taeglich);
            this.Controls.Add(this.woechentlich);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Hauptfenster";
            this.Text = "Sicherungsroboter";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Hauptfenster_Closing);
            this.Shown += new System.EventHandler(this.Hauptfenster_Shown);
            this.Resize += new System.EventHandler(this.Hauptfenster_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.hhsyspic)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        protected void kopier_ordner()
        {
            // An earlier abort sets NoLog to true, so each run turns it back off first.
            Datei.NoLog = false;
            string destinationPath = Settings.Default.Zielordner;
            if (destinationPath == "")
            {
                // Runs on the worker thread, so this dialog is shown from there.
                MessageBox.Show("Kein Zielordner ausgewählt...\n " + this.einstellungen.Text + " ->" + this.ziel_ordner.Text, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            else if ((Settings.Default.Ordner.Count == 0) && (Settings.Default.Outlook.Count == 0))
            {
                MessageBox.Show("Kein Ordner zum Sichern ausgewählt...\n " + this.einstellungen.Text + " ->" + this.sich_ordner.Text, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            else
            {
                this.writeToLogfile("Kopiert...");
                // The folders go straight into the target; the Outlook entries follow in the
                // Outlooksicherung subfolder with the outlook flag set.
                this.copyRoutine(Settings.Default.Ordner, destinationPath, false);
                if (Settings.Default.Outlook.Count != 0)
                {
                    this.writeToLogfile("Kopiert Outlook...");
                    this.copyRoutine(Settings.Default.Outlook, destinationPath + @"\Outlooksicherung", true);
                }
                this.SetProcessText("");
                this.clear_log_older();
                this.byHand = false;
            }
            // Restores the button label on the UI thread on every path, including the error ones.
            this.Invoke(new ThreadStart(this.setKopieren));
            // The shutdown request follows any run, including one that stopped at a missing
            // setting.
            if (Settings.Default.doShutdown)
            {
                this.writeToLogfile("Herunterfahren...");
                try
                {
                    // Shutdown is delayed by 30 seconds and forces applications closed. The
                    // process saves the log and exits right away so the pending shutdown is not
                    // held up.
                    Process.Start(@"shutdown.exe","/s /t 30 /f");
                }
                catch
                {
                    this.writeToLogfile("Fehler beim Herunterfahren");
                }
                // Environment.Exit does not raise the form's Closing event, so the settings and
                // log are saved here instead.
                Settings.Default.Save();
                Environment.Exit(1);
            }
        }

        private void setKopieren()
        {
            this.kopieren.Text = "Kopieren";
        }

        /// <summary>
        /// For each source entry, picks a target subfolder, copies through MyDirectory, may delete
        /// at the target and adds up the counts, then writes one summary line. copyerr is set by a
        /// missing source or by dir.OK being false after a copy.
        /// </summary>
        private void copyRoutine(System.Collections.Specialized.StringCollection source, string dest, bool outlook)
        {
            bool copyerr = false;
            bool vcopy = false;
            bool files_notallowed = false;
            bool outlookver = false;
            long succSum = 0L;
            long delSum = 0L;
            MyDirectory dir = new MyDirectory();
            // The version switch for Outlook is the second ';'-separated field of the first
            // Outlook entry and applies to all of them; "x;true" turns it on.
            if (outlook && Convert.ToBoolean(Settings.Default.Outlook[0].Split(new char[] { ';' })[1]))
            {
                outlookver = true;
            }
            for (int i = 0; i < source.Count; i++)
            {
                // VersionFlag is read with the same index i as the source list, so entry i of each
                // belongs to the same folder.
                vcopy = (!outlook) && Convert.ToBoolean(Settings.Default.VersionFlag[i]);
                string dest_d = "";
                string path = Datei.GetPfad(source[i]);
                // Versioned copies go into a subfolder named after today's weekday with de-AT
                // names, so each weekday folder is used again a week later. DayNames starts at
                // Sunday, which matches DayOfWeek: Wednesday is 3, giving "Mittwoch".
                if ((outlook && outlookver) || (vcopy))
                {
                    CultureInfo culture = new CultureInfo("de-AT", true);
                    dest_d = dest + @"\" + culture.DateTimeFormat.DayNames[(int)DateTime.Now.DayOfWeek];
                    if (!API.Directory.Exists(dest_d))
                    {
                        API.Directory.CreateDirectory(dest_d);
                    }
                }
                else if (byHand)
                {
                    dest_d = dest;
                }
                else if (woechentlich.Checked)
                {
                    // On a timed run in weekly mode, sources are skipped unless today is the
                    // chosen day. With Sonntag selected, index 6 maps to Sunday; on other days
                    // only versioned sources are copied.
                    if (DateTime.Now.DayOfWeek != setDayOfWeek(dayinweek.SelectedIndex))
                    {
                        continue;
                    }
                    dest_d = dest;
                }
                else
                {
                    dest_d = dest;
                }

                if (API.Directory.Exists(path))
                {
                    dir.OnFileChangeHandler += new FileChangeEventHandler(this.dir_OnFileChangeHandler);
                    try
                    {
                        // Appends the source folder's name to the target. For a drive root,
                        // GetFileName returns an empty string, so the drive letter is used
                        // instead: source "D:\" with target "E:\Backup" gives "E:\Backup\D\".
                        string destV = dest_d + @"\";
                        dest_d += @"\" + Path.GetFileName(path);
                        if (dest_d == destV) { dest_d += path[0] + @"\"; }
                        dir.Copy(path, dest_d, true);
                    }
                    catch (ThreadAbortException) { }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    // The same MyDirectory instance is used for every source, so its file count is
                    // read and then reset to zero before the next source.
                    if (!dir.OK) { copyerr = true; }
                    if (dir.NotAllowed) { files_notallowed = true; }
                    succSum += dir.CopiedFiles;
                    dir.CopiedFiles = 0L;
                }
                else
                {
                    this.writeToLogfile("Fehler: " + path + " existiert nicht!");
                    copyerr = true;
                }

                // Deletion at the target runs after the copy and is controlled per source. It
                // never applies to Outlook sources, nor when the source or its copy is missing.
                if ((!outlook) && (Settings.Default.DeleteFlag.Count != 0) && Convert.ToBoolean(Settings.Default.DeleteFlag[i]) && API.Directory.Exists(path) && API.Directory.Exists(dest_d)) // wenn dateien auch gelöscht werden sollen...
                {
                    dir.DeleteOld(dest_d, path);
                    delSum += dir.DeletedFiles;
                    dir.DeletedFiles = 0L;
                }
            }
            // On success, stop.bat from the program folder, if it exists, is run and waited for.
            // Because kopier_ordner calls copyRoutine once for the folders and once for Outlook,
            // it can run twice in one backup.
            if (!copyerr)
            {
                if (files_notallowed) { this.writeToLogfile("Dateien ohne Zugriffsrechte wurden nicht kopiert."); }
                if (delSum != 0L) { this.writeToLogfile("Erfolgreich: " + succSum + " Files kopiert, " + delSum + " gelöscht."); }
                else { this.writeToLogfile("Erfolgreich: " + succSum + " Files kopiert."); }
                string path = Application.StartupPath + @"\stop.bat";
                if (File.Exists(path))
                {
                    Process.Start(new ProcessStartInfo(path)).WaitForExit();
                }
            }
            else
            {
                this.writeToLogfile("Fehler: Nicht erfolgreich - " + succSum + " Files kopiert, " + delSum + " gelöscht");
            }
        }

        /// <summary>
        /// Marshals onto the UI thread when called from the worker; the text is shown through
        /// ToString.
        /// </summary>
        private void SetProcessText(object text)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new ParameterizedThreadStart(this.SetProcessText), new object[] { text });
            }
            else
            {
                process.Text = text.ToString();
            }
        }

        private void SetLogsText(object text)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new ParameterizedThreadStart(this.SetLogsText), new object[] { text });
            }
            else
            {
                logs.Text = text.ToString();
            }

        }

        private void kopieren_Click(object sender, EventArgs e)
        {
            // A live thread means the button reads "Abbrechen", so a click aborts; otherwise it
            // starts a run. start.bat runs and is waited for on the UI thread, so the window does
            // not respond until the script ends.
            if (!this.copy.IsAlive)
            {
                String startPath = Application.StartupPath + @"\start.bat";
                if (File.Exists(startPath))
                {

                    Process.Start(new ProcessStartInfo(startPath)).WaitForExit();
                }

                this.byHand = true;
                // Removes the placeholder so the first entry is not appended after it.
                if (this.logs.Text == this.noLogs) { this.logs.Text = ""; }
                this.copy = new Thread(this.kopier_ordner);
                this.copy.Start();
                // A run that has already ended by now keeps the label "Kopieren".
                if ((this.copy.ThreadState != System.Threading.ThreadState.Aborted) && (this.copy.IsAlive))
                {
                    this.kopieren.Text = "Abbrechen";
                }
            }
            else
            {
                try
                {
                    // NoLog is set before the abort and turned off again by the next
                    // kopier_ordner.
                    Datei.NoLog = true;
                    this.copy.Abort();
                    this.writeToLogfile("Abgebrochen");
                }
                catch (ThreadAbortException) { }
                this.kopieren.Text = "Kopieren";
            }
        }
        
        /// <summary>
        /// Maps the Monday-first combo index to DayOfWeek, where Sunday is 0. Any index outside 0
        /// to 6, including -1 when nothing is selected, falls back to Monday.
        /// </summary>
        private DayOfWeek setDayOfWeek(int index)
        {
            switch (index)
            {
                case 0:
                    return DayOfWeek.Monday;
                case 1:
                    return DayOfWeek.Tuesday;
                case 2:
                    return DayOfWeek.Wednesday;
                case 3:
                    return DayOfWeek.Thursday;
                case 4:
                    return DayOfWeek.Friday;
                case 5:
                    return DayOfWeek.Saturday;
                case 6:
                    return DayOfWeek.Sunday;
            }
            return DayOfWeek.Monday;
        }

        private void sich_ordner_Click(object sender, EventArgs e)
        {
            new Sicherungsordner().ShowDialog(this);
        }

        private void sonst_einstellungen_Click(object sender, EventArgs e)
        {
            new Einstellungen().ShowDialog(this);

            // The dialog may have switched asAdmin on, so elevation is checked again once it
            // closes; a relaunch ends this process.
            if (Settings.Default.asAdmin)
            {
                this.asAdmin();
            }
        }

        private void taeglich_CheckedChanged(object sender, EventArgs e)
        {
            this.dayinweek.Hide();
            Settings.Default.Täglich = true;
            Settings.Default.Save();
        }

        /// <summary>
        /// Runs on a thread-pool thread. With the picker at 22:30, a copy starts in the tick that
        /// falls in minute 22:30; the IsAlive check stops a second run from starting while one is
        /// still copying.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (DateTime.Now.Hour == this.uhrzeit.Value.Hour)
            {
                if (DateTime.Now.Minute == this.uhrzeit.Value.Minute)
                {
                    if (!this.copy.IsAlive)
                    {
                        this.byHand = false;
                        this.writeToLogfile("Kopiert...");
                        this.copy = new Thread(this.kopier_ordner);
                        this.copy.Start();
                    }
                }
            }
        }

        private void uhrzeit_ValueChanged(object sender, EventArgs e)
        {
            // Saved in the format that Init_DateTime parses at the next start.
            Settings.Default.Uhrzeit = this.uhrzeit.Value.ToString("HH:mm:ss");
            Settings.Default.Save();
        }

        private void woechentlich_CheckedChanged(object sender, EventArgs e)
        {
            this.dayinweek.Show();
            Settings.Default.Täglich = false;
            Settings.Default.Save();
        }

        /// <summary>
        /// Marshals onto the UI thread; Invoke blocks the worker until the entry is written. Each
        /// entry gets the current time in the current culture and " -- ", goes into both the saved
        /// collection and the box, and is persisted only by a later Save.
        /// </summary>
        private void writeToLogfile(object text)
        {


            if (this.InvokeRequired)
            {
                this.Invoke(new ParameterizedThreadStart(this.writeToLogfile), new object[] { text });
            }
            else
            {
                string time = System.DateTime.Now.ToString() + " -- " + text.ToString();
                Settings.Default.Log.Add(time);
                this.logs.Text = this.logs.Text + time + Environment.NewLine;
            }
        }

        private void ziel_ordner_Click(object sender, EventArgs e)
        {
            this.zielordnerBrowser.SelectedPath = Settings.Default.Zielordner;
            if (this.zielordnerBrowser.ShowDialog(this) == DialogResult.OK)
            {
                // A target whose path starts with a source path is refused and the dialog opens
                // again by recursion; source "D:\Daten" with target "D:\Daten\Backup" is refused.
                if ((Settings.Default.Ordner != null) && (Settings.Default.Ordner.Count != 0))
                {
                    foreach (string ordner in Settings.Default.Ordner)
                    {
                        if (this.zielordnerBrowser.SelectedPath.StartsWith(ordner))
                        {
                            MessageBox.Show("Zielordner u. Sicherungsordner überschneiden sich!", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            ziel_ordner_Click(sender, e);
                        }
                    }
                }
                Settings.Default.Zielordner = this.zielordnerBrowser.SelectedPath;
                Settings.Default.Save();
                this.ziel.Text = "Zielordner: " + this.zielordnerBrowser.SelectedPath;
            }
        }

        /// <summary>
        /// Brings the window and its taskbar button back from the tray.
        /// </summary>
        private void tray_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
        }

        private void Hauptfenster_Resize(object sender, EventArgs e)
        {
            // A minimized window leaves the taskbar, so the tray icon is the way back.
            if (WindowState == FormWindowState.Minimized)
            {
                ShowInTaskbar = false;
                WindowState = FormWindowState.Minimized;
                tray.Visible = true;
            }
        }

        private void Hauptfenster_Shown(object sender, EventArgs e)
        {
            // The log text is set in the constructor before the window exists, so it is scrolled
            // to the end once the window is shown.
            logs_Changed(sender, e);
        }
    }


}
