/*
 * xUnit tests that drive the library's file wrappers, MyDirectory and CopyFile on real temporary
 * folders. They pass Windows-style backslash paths built onto Unix temp paths and check results
 * through System.IO. Each test makes fresh folders with NeuerOrdner and fills them through
 * NeueDatei. They cover listing, the create, copy and delete wrappers, incremental mirroring,
 * removal of stale target files and the snapshot fallback of CopyFile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SicherungDLL.Directorys;
using Xunit;

// The library's jobs, through kernel32's stand-in, as the program calls them.
public class BibliothekTests
{
    internal static string NeuerOrdner()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call gets its own folder and
        // tests do not collide.
        string pfad = Path.Combine(Path.GetTempPath(), "sicherung-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(pfad);
        return pfad;
    }

    internal static string NeueDatei(string ordner, string name, string inhalt)
    {
        string pfad = Path.Combine(ordner, name);
        // Creating the parent first lets names such as "unter/b.txt" work.
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(pfad));
        System.IO.File.WriteAllText(pfad, inhalt);
        return pfad;
    }

    [Fact]
    public void GetFilesListetDateienUndOrdnerOhneLinks()
    {
        string q = NeuerOrdner();
        string a = NeueDatei(q, "a.txt", "12345");
        System.IO.File.SetLastWriteTimeUtc(a, new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc));
        System.IO.Directory.CreateDirectory(Path.Combine(q, "unter"));
        // A symbolic link to the subfolder, which the listing below is expected to leave out.
        Process.Start("ln", "-s " + q + "/unter " + q + "/link").WaitForExit();

        API.MyFile[] liste = API.Directory.GetFiles(q);

        // Sorting makes the check independent of listing order. Names come back as q, a backslash
        // and the entry name.
        Assert.Equal(new[] { q + "\\a.txt", q + "\\unter" }, liste.Select(f => f.filename).OrderBy(n => n));
        API.MyFile datei = liste.Single(f => f.filename.EndsWith("a.txt"));
        Assert.Equal(5, datei.length);
        // access holds FILETIME ticks, so the UTC write time set above must come back unchanged.
        Assert.Equal(new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc), DateTime.FromFileTimeUtc(datei.access));
        Assert.True(API.Directory.Exists(q + "\\unter"));
        Assert.False(API.Directory.Exists(a));
        Assert.True(API.File.Exists(a));
        Assert.False(API.File.Exists(q + "\\fehlt.txt"));
        Assert.Throws<Win32Exception>(() => API.Directory.GetFiles(q + "\\fehlt"));
    }

    [Fact]
    public void DateiwrapperLegenAnKopierenUndLoeschen()
    {
        string q = NeuerOrdner();
        string tief = q + "\\x\\y\\z";
        API.Directory.Create(tief);
        // Creating a folder that already exists is expected not to throw, while the line above
        // creates all three missing levels.
        API.Directory.Create(q);
        Assert.True(System.IO.Directory.Exists(q + "/x/y/z"));

        API.File.Create(tief + "\\leer.txt");
        // A second Create of an existing file is expected to throw.
        Assert.Throws<Win32Exception>(() => API.File.Create(tief + "\\leer.txt"));

        string a = NeueDatei(q, "a.txt", "inhalt");
        System.IO.File.SetLastWriteTime(a, new DateTime(2019, 1, 2, 3, 4, 5));
        API.File.Copy(a, tief + "\\b.txt");
        API.MyFile kopie;
        Assert.True(API.File.Exists(tief + "\\b.txt", out kopie));
        Assert.Equal(6, kopie.length);
        // Set and read in local time: the copy keeps the source's last write time.
        Assert.Equal(new DateTime(2019, 1, 2, 3, 4, 5), DateTime.FromFileTime(kopie.access));
        long laenge;
        Assert.Equal(new DateTime(2019, 1, 2, 3, 4, 5), API.File.GetAccessTime(q + "/x/y/z/b.txt", out laenge));

        // Trace: "q//x/./y/..\" collapses to q\x\. It keeps the trailing separator, turns slashes
        // into backslashes and gains the \\?\ prefix.
        Assert.Equal("\\\\?\\" + q.Replace('/', '\\') + "\\x\\", API.Path.GetFullPath(q + "//x/./y/..\\"));
        Assert.Equal(a, API.Path.ToShortPathName(a));

        // A folder that is not empty is expected to refuse deletion.
        Assert.Throws<Win32Exception>(() => API.Directory.Delete(q + "\\x"));
        API.File.Delete(a);
        Assert.False(API.File.Exists(a));
        // Deleting a file that is already gone is expected to throw.
        Assert.Throws<Win32Exception>(() => API.File.Delete(a));
    }

    [Fact]
    public void CopySpiegeltNurNeuesUndGeaendertes()
    {
        string q = NeuerOrdner(), z = NeuerOrdner() + "\\ziel";
        NeueDatei(q, "a.txt", "aaa");
        string b = NeueDatei(q, "unter/b.txt", "bbbbb");
        NeueDatei(q, "$RECYCLE.BIN/c.txt", "c");
        NeueDatei(q, "ausnahme/d.txt", "d");
        MyDirectory dir = new MyDirectory();
        // Given as "Ausnahme" while the folder is "ausnahme", so the exclusion is expected to
        // match regardless of case.
        dir.AddAusnahme(q + "\\Ausnahme");
        List<string> gemeldet = new List<string>();
        dir.OnFileChangeHandler += (s, e) => gemeldet.Add(e.FileName);

        dir.Copy(q, z, true);

        Assert.Equal(2, dir.CopiedFiles);
        // 8 bytes = 3 from a.txt + 5 from b.txt. The recycle bin and the excluded folder add
        // nothing.
        Assert.Equal(8, dir.CopiedBytes);
        Assert.Equal(new[] { q + "\\a.txt", q + "\\unter\\b.txt" }, gemeldet.OrderBy(n => n));
        Assert.Equal("bbbbb", System.IO.File.ReadAllText(z + "/unter/b.txt"));
        Assert.False(System.IO.Directory.Exists(z + "/$RECYCLE.BIN"));
        Assert.False(System.IO.Directory.Exists(z + "/ausnahme"));
        Assert.True(dir.OK);

        dir.Copy(q, z, true);
        // An unchanged source copies nothing, and the counter keeps its earlier total.
        Assert.Equal(2, dir.CopiedFiles);

        // Moving b's write time 10 seconds later marks it changed. Counters accumulate on the same
        // instance, so the total becomes 3.
        System.IO.File.SetLastWriteTime(b, System.IO.File.GetLastWriteTime(b).AddSeconds(10));
        dir.Copy(q, z, true);
        Assert.Equal(3, dir.CopiedFiles);
    }

    [Fact]
    public void DeleteOldEntferntWasDieQuelleNichtMehrHat()
    {
        string q = NeuerOrdner(), z = NeuerOrdner();
        NeueDatei(q, "bleibt.txt", "1");
        NeueDatei(z, "bleibt.txt", "1");
        NeueDatei(z, "weg.txt", "2");
        NeueDatei(z, "alt/weg2.txt", "3");
        MyDirectory dir = new MyDirectory();

        // The target folder comes first and the source second.
        dir.DeleteOld(z, q);

        // 2 = weg.txt and alt/weg2.txt. The emptied folder alt is removed as well.
        Assert.Equal(2, dir.DeletedFiles);
        Assert.True(System.IO.File.Exists(z + "/bleibt.txt"));
        Assert.False(System.IO.File.Exists(z + "/weg.txt"));
        Assert.False(System.IO.Directory.Exists(z + "/alt"));
    }

    [Fact]
    public void CopyFileVersuchtNachFehlerDieSchattenkopieAusserBeiThumbsDb()
    {
        string q = NeuerOrdner();
        string a = NeueDatei(q, "a.txt", "direkt");
        CopyFile.Copy(a, q + "\\b.txt");
        Assert.Equal("direkt", System.IO.File.ReadAllText(q + "/b.txt"));

        // Console output is captured to see whether a snapshot was tried, and restored in finally.
        TextWriter alt = Console.Out;
        StringWriter ausgabe = new StringWriter();
        Console.SetOut(ausgabe);
        try
        {
            // Thumbs.db is missing, yet no snapshot is tried and no exception is expected.
            CopyFile.Copy(q + "\\Thumbs.db", q + "\\t.db");
            Assert.DoesNotContain("Snapshot", ausgabe.ToString());
            // For any other missing file the snapshot is tried, its set deleted, and the error
            // still thrown.
            Assert.ThrowsAny<Exception>(() => CopyFile.Copy(q + "\\fehlt.txt", q + "\\b.txt"));
            Assert.Contains("Deleting Snapshot Set", ausgabe.ToString());
        }
        finally
        {
            Console.SetOut(alt);
        }
    }
}
