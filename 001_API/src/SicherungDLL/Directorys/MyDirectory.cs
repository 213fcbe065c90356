/*
 * Mirrors a source folder tree into a destination tree and prunes leftovers from a tree, keeping
 * running totals and an error flag for the caller. Copy walks the entries, recurses into
 * subfolders other than exclusions, recycle bins and System Volume Information, and raises
 * OnFileChangeHandler before each file. A file is copied when the destination is missing, older or
 * a different size. Per-file failures are logged and clear OK, access denials set NotAllowed, and
 * OutOfMemoryException is rethrown to stop the walk. The counters keep adding up across calls
 * until the caller resets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SicherungDLL.Directorys
{
    public class MyDirectory
    {
        /// <summary>
        /// A single instance is reused for every event, so a handler that keeps the file name must
        /// copy FileName during the call.
        /// </summary>
        private FileChangeEventArgs changeArgs = new FileChangeEventArgs("Kopiere....");
        private StringBuilder tmpsource;
        /// <summary>
        /// Starts true and is set false by any logged failure; this class never sets it back.
        /// </summary>
        private bool ok = true;
        private bool notAllowed = false;
        /// <summary>
        /// Full source paths in lower case, compared against src.ToLower(). Lists assigned through
        /// the Ausnahmen setter are used as given, so they must already be in lower case to match.
        /// </summary>
        private List<string> ausnahmen;
        public MyDirectory()
        {
            ausnahmen = new List<string>();
            tmpsource = new StringBuilder(400);
        }
        public void AddAusnahme(string s)
        {
            ausnahmen.Add(s.ToLower());
        }
        public void ClearAusnahme()
        {
            ausnahmen.Clear();
        }

        public bool NotAllowed
        {
            get { return notAllowed; }
        }
        public event FileChangeEventHandler OnFileChangeHandler;
        private long copiedBytes = 0;
        private long copiedFiles = 0;
        private long deletedFiles = 0;

        /// <summary>
        /// Copies the entries of sourcePath into destinationPath, creating that folder when it does
        /// not exist.
        /// </summary>
        public void Copy(string sourcePath, string destinationPath, bool recurse)
        {
            // Makes sure the destination ends in a separator so names can be appended directly.
            // Example: "D:\bak" becomes "D:\bak\".
            if (destinationPath[destinationPath.Length - 1] != Path.DirectorySeparatorChar)
                destinationPath += Path.DirectorySeparatorChar;
            if (!API.Directory.Exists(destinationPath)) API.Directory.CreateDirectory(destinationPath);
            foreach (API.MyFile mf in API.Directory.GetFileSystemEntries(sourcePath))
            {

                string src = mf.filename;
                // Matches only when sourcePath ends in a separator. Example: with "C:\", GetFiles
                // produces "C:\System Volume Information".
                if (sourcePath + "System Volume Information" == src)
                    continue;
                // With recurse false, only the top-level files are copied and folders are skipped.
                if (recurse || !API.Directory.Exists(src))
                {
                    // System.IO.Path.GetFileName takes the last component of the entry path.
                    string dest = destinationPath + Path.GetFileName(src);
                    if (API.Directory.Exists(src))
                    {
                        try
                        {
                            // Exclusions compare the whole lower-cased path. Recycle bins and
                            // System Volume Information are skipped by suffix at any depth.
                            if (!ausnahmen.Contains(src.ToLower()) && !src.ToUpper().EndsWith("$RECYCLE.BIN") && !src.ToUpper().EndsWith("RECYCLER") && !src.ToLower().EndsWith("system volume information"))
                            {
                                Copy(mf.filename, dest, recurse);
                            }
                            else System.Console.WriteLine("Ausnahme:" + src);
                            // A folder has been handled at this point, so the file logic below is
                            // skipped.
                            continue;
                        }
                        catch (System.OutOfMemoryException)
                        {
                            // Lets the full-disk signal from a nested folder reach the caller.
                            throw;
                        }
                        catch (Exception e)
                        {
                            ok = false;
                            Dateien.Datei.writeToLogfile(Path.GetFileName(src) + " konnte nicht kopiert werden." + e.Message + e.StackTrace);
                            continue;
                        }
                    }
                    // Set only on an access denial, so that case does not also log a missing
                    // destination.
                    bool fileNotAllowed = false;
                    changeArgs.FileName = src;
                    if (this.OnFileChangeHandler != null)
                    {
                        OnFileChangeHandler(this, changeArgs);
                    }

                    API.MyFile f;
                    // When the destination exists, f carries its size and last-write ticks for the
                    // comparison below.
                    if (!API.File.Exists(dest, out f))
                    {
                        try
                        {
                            CopyFile.Copy(src, dest);
                            copiedFiles++;
                            // The byte count uses the source size taken from the listing.
                            copiedBytes += mf.length;
                        }
                        catch (System.OutOfMemoryException e)
                        {
                            throw e;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            fileNotAllowed = true;
                            this.notAllowed = true;
                        }
                        catch (Exception e)
                        {
                            ok = false;
                            Dateien.Datei.writeToLogfile(Path.GetFileName(src) + " konnte nicht kopiert werden." + e.Message + e.StackTrace);
                        }

                        // Checks after the attempt. A missing destination is logged unless the
                        // copy was denied access.
                        if (!API.File.Exists(dest) && !fileNotAllowed)
                        {
                            Dateien.Datei.writeToLogfile(dest + " existiert nicht!");
                            ok = false;
                        }
                    }
                    else
                    {
                        // FILETIME ticks are TimeSpan ticks. The file is copied when the source is
                        // at least 2 s newer or the size differs. Example: dest 0, source
                        // 20,000,000 copies; source 19,999,999 does not.
                        if (f.access + 2 * TimeSpan.TicksPerSecond - 1 < mf.access || f.length != mf.length)
                        {
                            try
                            {
                                System.Console.WriteLine("Dest:" + DateTime.FromFileTime(f.access).ToString() + "Source:" + DateTime.FromFileTime(mf.access).ToString());
                                CopyFile.Copy(src, dest);
                                copiedFiles++;
                                copiedBytes += mf.length;
                                // A copy that returned without throwing can still leave no file,
                                // so it is checked again.
                                if (!API.File.Exists(dest))
                                {
                                    ok = false;
                                    Dateien.Datei.writeToLogfile(dest + " existiert nicht!");
                                }
                            }
                            catch (System.OutOfMemoryException)
                            {
                                throw;
                            }
                            catch (UnauthorizedAccessException)
                            {
                                this.notAllowed = true;
                            }
                            catch (Exception e)
                            {
                                ok = false;
                                Dateien.Datei.writeToLogfile(Path.GetFileName(src) + " konnte nicht kopiert werden." + e.ToString());
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes files under sourcePath that have no entry of the same name at the matching place
        /// under destinationPath. It recurses into every subfolder, exclusions included, and then
        /// removes sourcePath itself when destinationPath is not a folder.
        /// </summary>
        public void DeleteOld(string sourcePath, string destinationPath)
        {
            if (destinationPath[destinationPath.Length - 1] != Path.DirectorySeparatorChar)
                destinationPath += Path.DirectorySeparatorChar;
            foreach (API.MyFile mf in API.Directory.GetFileSystemEntries(sourcePath))
            {

                string src = mf.filename;
                // Subfolders are emptied first, so the folder removal at the end of each level can
                // succeed.
                if (API.Directory.Exists(src))
                {

                    DeleteOld(src, destinationPath + Path.GetFileName(src));
                }
                else if (!API.File.Exists(destinationPath + Path.GetFileName(src)))
                {

                    System.Console.WriteLine("Delete" + mf.ToString());
                    try
                    {
                        API.File.Delete(src);
                        System.Console.WriteLine(mf);
                        deletedFiles++;
                    }
                    catch (Exception e)
                    {
                        // A failed delete is only logged; it neither clears OK nor stops the pass.
                        Dateien.Datei.writeToLogfile(e.Message + System.Environment.NewLine);
                    }
                }
            }
            // RemoveDirectoryW removes only an empty folder, so a folder that still holds entries
            // fails here and is only logged.
            if (!API.Directory.Exists(destinationPath))
            {

                try
                {
                    API.Directory.Delete(sourcePath);
                    System.Console.WriteLine(sourcePath);

                }
                catch (Exception e)
                {
                    Dateien.Datei.writeToLogfile(e.Message + System.Environment.NewLine);
                }
            }
        }

        public bool OK
        {
            get { return ok; }
        }

        public List<string> Ausnahmen
        {
            get { return ausnahmen; }
            set { ausnahmen = value; }
        }

        /// <summary>
        /// The setters let the caller reset the totals between runs, since Copy and DeleteOld only
        /// add to them.
        /// </summary>
        public long CopiedBytes
        {
            get { return copiedBytes; }
            set { copiedBytes = value; }
        }

        public long CopiedFiles
        {
            get { return copiedFiles; }
            set { copiedFiles = value; }
        }

        public long DeletedFiles
        {
            get { return deletedFiles; }
            set { deletedFiles = value; }
        }
    }
}
