/*
 * Runs the backup program's main window and its two settings dialogs inside the test process. It
 * reaches their private controls by reflection, clicks buttons and reads the log box instead of
 * using the screen. Each test starts from reset settings. Starten fills in the target and the
 * source folders, switches the window's timer off and shows the window. Sichern clicks the copy
 * button and Warten pumps Windows messages until the copy thread ends, then returns the log text.
 * Folders and files come from NeuerOrdner and NeueDatei, imported statically from BibliothekTests.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Sicherung;
using SicherungDLL.Dateien;
using Sicherungsroboter.Properties;
using Xunit;
using static BibliothekTests;

// The program's jobs through Hauptfenster and its dialogs, driving their controls.
// No window is closed: closing ends the process.
public class ProgrammTests
{
    static ProgrammTests()
    {
        // Saved settings go to a folder of the test's own.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NeuerOrdner());
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so this Reset stops folder lists, flags and log
    /// entries from one test leaking into the next.
    /// </summary>
    public ProgrammTests()
    {
        Settings.Default.Reset();
    }

    /// <summary>
    /// GetField returns null for a wrong name, so a misspelled control name fails here with a
    /// NullReferenceException; a wrong T fails the cast with an InvalidCastException.
    /// </summary>
    private static T Feld<T>(object form, string name)
    {
        return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private static void Klick(object form, string knopf)
    {
        Feld<Button>(form, knopf).PerformClick();
    }

    /// <summary>
    /// Only Ordner is replaced. The two flag lists are appended to, so index i of all three lists
    /// describes the same folder only while they start in step; tests later flip a flag by that
    /// index.
    /// </summary>
    private static Hauptfenster Starten(string ziel, params string[] ordner)
    {
        Settings.Default.Zielordner = ziel;
        Settings.Default.Ordner = new System.Collections.Specialized.StringCollection();
        foreach (string o in ordner)
        {
            Settings.Default.Ordner.Add(o);
            Settings.Default.VersionFlag.Add("False");
            Settings.Default.DeleteFlag.Add("False");
        }
        Hauptfenster f = new Hauptfenster();
        // Turned off before Show so no scheduled tick can start a backup while a test runs; the
        // schedule test calls the handler itself instead.
        Feld<System.Timers.Timer>(f, "timer").Enabled = false;
        f.Show();
        // Lets the messages queued by Show be handled before the test touches the controls.
        Application.DoEvents();
        return f;
    }

    private static string Sichern(Hauptfenster f)
    {
        Klick(f, "kopieren");
        return Warten(f);
    }

    /// <summary>
    /// A plain Join could hang, because the copy thread waits on its log lines, which the UI thread
    /// must handle. Polling every 5 ms while pumping messages keeps both sides moving.
    /// </summary>
    private static string Warten(Hauptfenster f)
    {
        while (Feld<Thread>(f, "copy").IsAlive)
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
        // One more pump after the thread has ended, so its last log lines reach the text box
        // before it is read.
        Application.DoEvents();
        return Feld<TextBox>(f, "logs").Text;
    }

    [Fact]
    public void StartOhneGespeicherteEinstellungen()
    {
        Hauptfenster f = new Hauptfenster();
        f.Show();
        Assert.Equal("Zielordner ist nicht angegeben!", Feld<Label>(f, "ziel").Text);
        Assert.Equal("Keine Logs vorhanden..." + Environment.NewLine, Feld<TextBox>(f, "logs").Text);
        Assert.NotNull(Feld<PictureBox>(f, "hhsyspic").Image);
        Assert.NotNull(Feld<NotifyIcon>(f, "tray").Icon);
        Assert.Equal(new[] { "Ordner zum Sichern", "Zielordner", "sonst. Einstellungen", "Logs löschen" },
            f.Menu.MenuItems[0].MenuItems.Cast<MenuItem>().Select(m => m.Text));
    }

    [Fact]
    public void KopierenSichertJedenOrdnerUndZaehltJedeDateiEinmal()
    {
        string q1 = NeuerOrdner(), q2 = NeuerOrdner(), z = NeuerOrdner();
        NeueDatei(q1, "a.txt", "a");
        NeueDatei(q1, "unter/b.txt", "b");
        NeueDatei(q2, "c.txt", "c");
        Hauptfenster f = Starten(z, q1, q2);

        // Three files in all (a.txt, unter/b.txt and c.txt) across the two sources, each counted
        // once.
        Assert.Contains("Erfolgreich: 3 Files kopiert.", Sichern(f));
        // Copies land under target/<source folder name>, keeping subfolders such as unter.
        Assert.Equal("b", System.IO.File.ReadAllText(z + "/" + System.IO.Path.GetFileName(q1) + "/unter/b.txt"));
        Assert.True(System.IO.File.Exists(z + "/" + System.IO.Path.GetFileName(q2) + "/c.txt"));
        Assert.Equal("Kopieren", Feld<Button>(f, "kopieren").Text);

        // A second run over an unchanged source copies nothing.
        Assert.Contains("Erfolgreich: 0 Files kopiert.", Sichern(f));
    }

    [Fact]
    public void FehlenderOrdnerWirdGemeldetWederAngelegtNochImZielGeloescht()
    {
        // Two different missing paths, both named fehlt: index 0 is checked with the delete flag,
        // index 1 with the version flag.
        string q = NeuerOrdner() + "/fehlt", qv = NeuerOrdner() + "/fehlt", z = NeuerOrdner();
        NeueDatei(z, "alt/a.txt", "a");
        Hauptfenster f = Starten(z, q, qv);
        // Flags are changed after the window is built and before the click, so the run reads them
        // when it starts.
        Settings.Default.DeleteFlag[0] = "True";
        Settings.Default.VersionFlag[1] = "True";
        string log = Sichern(f);
        Assert.Contains("Fehler: " + q + " existiert nicht!", log);
        Assert.Contains("Fehler: " + qv + " existiert nicht!", log);
        Assert.False(System.IO.Directory.Exists(qv));
        // The delete flag on a missing source must not wipe what is already in the target.
        Assert.True(System.IO.File.Exists(z + "/alt/a.txt"));
        Assert.Contains("Fehler: Nicht erfolgreich - 0 Files kopiert, 0 gelöscht", log);
    }

    [Fact]
    public void AbbrechenBeendetDenLaufUndSpaeterWirdWiederProtokolliert()
    {
        string q = NeuerOrdner();
        NeueDatei(q, "a.txt", "a");
        Hauptfenster f = Starten(NeuerOrdner(), q);
        // Set explicitly so the check after the later run shows whether the cancelled run left
        // logging off.
        Datei.NoLog = false;

        // Without messages pumped, the copy thread waits on its first log line.
        Klick(f, "kopieren");
        Assert.Equal("Abbrechen", Feld<Button>(f, "kopieren").Text);
        // While the button reads Abbrechen, the same button cancels the run.
        Klick(f, "kopieren");
        Feld<Thread>(f, "copy").Join();
        Assert.Contains("Abgebrochen", Feld<TextBox>(f, "logs").Text);
        Assert.Equal("Kopieren", Feld<Button>(f, "kopieren").Text);

        Assert.Contains("Erfolgreich: 1 Files kopiert.", Sichern(f));
        Assert.False(Datei.NoLog);
    }

    [Fact]
    public void WochentagsversionenNurFuerMarkiertenOrdner()
    {
        string q1 = NeuerOrdner(), q2 = NeuerOrdner(), z = NeuerOrdner();
        NeueDatei(q1, "a.txt", "a");
        NeueDatei(q2, "b.txt", "b");
        Hauptfenster f = Starten(z, q1, q2);
        Settings.Default.VersionFlag[0] = "True";

        Sichern(f);

        // DayNames is indexed from Sunday = 0, so on a Wednesday (3) this is Mittwoch.
        string tag = new System.Globalization.CultureInfo("de-AT").DateTimeFormat.DayNames[(int)DateTime.Now.DayOfWeek];
        // A versioned source goes under target/<weekday>/<folder name>; the unversioned one goes
        // straight under the target.
        Assert.True(System.IO.File.Exists(z + "/" + tag + "/" + System.IO.Path.GetFileName(q1) + "/a.txt"));
        Assert.True(System.IO.File.Exists(z + "/" + System.IO.Path.GetFileName(q2) + "/b.txt"));
    }

    [Fact]
    public void LoeschenImZielEntferntWasDieQuelleNichtMehrHat()
    {
        string q = NeuerOrdner(), z = NeuerOrdner();
        NeueDatei(q, "bleibt.txt", "1");
        string weg = NeueDatei(q, "weg.txt", "2");
        Hauptfenster f = Starten(z, q);
        Settings.Default.DeleteFlag[0] = "True";
        Sichern(f);
        // Removed only after the first backup, so the target holds a copy that the source no
        // longer has.
        System.IO.File.Delete(weg);

        Assert.Contains("Erfolgreich: 0 Files kopiert, 1 gelöscht.", Sichern(f));
        string kopie = z + "/" + System.IO.Path.GetFileName(q);
        Assert.False(System.IO.File.Exists(kopie + "/weg.txt"));
        Assert.True(System.IO.File.Exists(kopie + "/bleibt.txt"));

        // A target that cannot be reached (a file stands in its path) ends the run with its summary.
        Settings.Default.Zielordner = NeueDatei(z, "datei", "x") + "/ziel";
        // Cleared so the assertion sees only this run's summary.
        Feld<TextBox>(f, "logs").Text = "";
        Assert.Contains("0 Files kopiert", Sichern(f));
    }

    [Fact]
    public void OutlookOrdnerGehtNachOutlooksicherung()
    {
        string o = NeuerOrdner(), z = NeuerOrdner();
        NeueDatei(o, "post.pst", "p");
        // Outlook entries are stored as "path;versionflag".
        Settings.Default.Outlook.Add(o + ";False");
        // No source folders, so the Outlook folder is the only thing to back up.
        Hauptfenster f = Starten(z);

        Assert.Contains("Kopiert Outlook...", Sichern(f));
        Assert.True(System.IO.File.Exists(z + "/Outlooksicherung/" + System.IO.Path.GetFileName(o) + "/post.pst"));
    }

    [Fact]
    public void ZeitplanSichertZurUhrzeitUndNurAmGewaehltenWochentag()
    {
        string q = NeuerOrdner(), z = NeuerOrdner();
        NeueDatei(q, "a.txt", "a");
        Hauptfenster f = Starten(z, q);
        // The handler is fetched by reflection and later called with null sender and arguments,
        // standing in for the disabled timer.
        MethodInfo tick = typeof(Hauptfenster).GetMethod("timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);

        // The chosen time equals now, so the tick counts as due.
        Feld<DateTimePicker>(f, "uhrzeit").Value = DateTime.Now;
        tick.Invoke(f, new object[] { null, null });
        Warten(f);
        Assert.True(System.IO.File.Exists(z + "/" + System.IO.Path.GetFileName(q) + "/a.txt"));

        // A fresh target keeps the weekly tick's result apart from the first run's copy.
        Settings.Default.Zielordner = z = NeuerOrdner();
        Feld<RadioButton>(f, "woechentlich").Checked = true;
        // The list starts on Monday: index DayOfWeek is tomorrow.
        Feld<ComboBox>(f, "dayinweek").SelectedIndex = (int)DateTime.Now.DayOfWeek;
        Feld<DateTimePicker>(f, "uhrzeit").Value = DateTime.Now;
        tick.Invoke(f, new object[] { null, null });
        Assert.Contains("Erfolgreich: 0 Files kopiert.", Warten(f));
        // Tomorrow's weekday is selected, so nothing may be copied into the new target.
        Assert.False(System.IO.Directory.Exists(z + "/" + System.IO.Path.GetFileName(q)));
        Assert.False(Settings.Default.Täglich);
    }

    [Fact]
    public void LogUeberHundertEintraegenWirdNachDemLaufGeleert()
    {
        string q = NeuerOrdner();
        Hauptfenster f = Starten(NeuerOrdner(), q);
        // 101 entries takes the stored log past one hundred.
        for (int i = 0; i < 101; i++)
        {
            Settings.Default.Log.Add("alt " + i);
        }

        // The log box holds only its placeholder after the run, and the stored log is empty.
        Assert.Equal("Keine Logs vorhanden..." + Environment.NewLine, Sichern(f));
        Assert.Empty(Settings.Default.Log);
    }

    [Fact]
    public void BibliotheksmeldungenErreichenDasFensterlog()
    {
        Hauptfenster f = Starten("");
        // Runs on a thread that is not the UI thread; the loop below pumps messages so the message
        // can reach the window.
        Thread t = new Thread(() => Datei.writeToLogfile("aus der Bibliothek"));
        t.Start();
        while (t.IsAlive)
        {
            Application.DoEvents();
        }
        Assert.Contains(" -- aus der Bibliothek", Feld<TextBox>(f, "logs").Text);
        // The stored entry ends with the message after " -- "; whatever comes before it is not
        // checked.
        Assert.Contains(Settings.Default.Log.Cast<string>(), e => e.EndsWith(" -- aus der Bibliothek"));
    }

    [Fact]
    public void OrdnerdialogHaeltOrdnerUndMarkierungenGleichAuf()
    {
        // Starts from an empty folder list so the saved lists hold only what the dialog adds.
        Settings.Default.Ordner = new System.Collections.Specialized.StringCollection();
        Sicherungsordner d = new Sicherungsordner();
        d.Show();
        Feld<TextBox>(d, "pfad").Text = "/daten/eins";
        Feld<CheckBox>(d, "version").Checked = true;
        Klick(d, "hinzufuegen");
        Feld<TextBox>(d, "pfad").Text = "/daten/zwei";
        Feld<CheckBox>(d, "version").Checked = false;
        Feld<CheckBox>(d, "loeschen").Checked = true;
        Klick(d, "hinzufuegen");
        Feld<ListView>(d, "ordnerListe").Items[0].Selected = true;
        // Removing the selected first entry must also drop its two flags at the same index,
        // leaving the second folder's False and True.
        Klick(d, "entfernen");

        // Reload reads the stored settings, so the checks prove the dialog saved its changes
        // rather than only changing them in memory.
        Settings.Default.Reload();
        Assert.Equal(new[] { "/daten/zwei" }, Settings.Default.Ordner.Cast<string>());
        Assert.Equal(new[] { "False" }, Settings.Default.VersionFlag.Cast<string>());
        Assert.Equal(new[] { "True" }, Settings.Default.DeleteFlag.Cast<string>());
    }

    [Fact]
    public void EinstellungsdialogSpeichertAdminHerunterfahrenUndOutlook()
    {
        Sicherungsroboter.Sicherung.Einstellungen d = new Sicherungsroboter.Sicherung.Einstellungen();
        d.Show();
        Feld<CheckBox>(d, "admin").Checked = true;
        Feld<CheckBox>(d, "herunterfahren").Checked = true;
        Feld<TextBox>(d, "outlookPfad").Text = "/daten/outlook";
        Feld<CheckBox>(d, "outlookVersion").Checked = true;
        Klick(d, "ok");
        Settings.Default.Reload();
        Assert.True(Settings.Default.asAdmin);
        Assert.True(Settings.Default.doShutdown);
        // The path and the version box are saved together as one "path;True" entry.
        Assert.Equal(new[] { "/daten/outlook;True" }, Settings.Default.Outlook.Cast<string>());

        d = new Sicherungsroboter.Sicherung.Einstellungen();
        d.Show();
        // A reopened dialog shows the stored Outlook path.
        Assert.Equal("/daten/outlook", Feld<TextBox>(d, "outlookPfad").Text);
        // Clearing the path and confirming removes the Outlook entry entirely.
        Feld<TextBox>(d, "outlookPfad").Text = "";
        Klick(d, "ok");
        Settings.Default.Reload();
        Assert.Empty(Settings.Default.Outlook);
        // Restores the defaults, undoing the admin and shutdown choices saved above.
        Settings.Default.Reset();
    }
}
