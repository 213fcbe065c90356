/*
 * Copies one file for the backup. It first tries API.File.Copy, and when that throws it copies
 * from a Volume Shadow Copy snapshot of the source volume using the AlphaVSS library. A full-disk
 * failure is turned into OutOfMemoryException, which MyDirectory rethrows to stop the run. The
 * snapshot path follows the VSS requestor order: initialize, gather writer metadata, start a
 * snapshot set, add the volume, prepare, create the snapshot, then copy from the snapshot device.
 * The snapshot set is deleted in finally.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

using Alphaleonis.Win32.Vss;

namespace SicherungDLL.Directorys
{
    public class CopyFile
    {
        // Define the CopyProgressRoutine delegate
        private delegate UInt32 CopyProgressRoutine(
           long TotalFileSize,
           long TotalBytesTransferred,
           long StreamSize,
           long StreamBytesTransferred,
           UInt32 dwStreamNumber,
           UInt32 dwCallbackReason,
           IntPtr hSourceFile,
           IntPtr hDestinationFile,
           IntPtr lpData
         );

        /// <summary>
        /// A null value marshals as a null function pointer, and CopyFileEx then reports no
        /// progress.
        /// </summary>
        private static CopyProgressRoutine progressRoutine;

        // Import CopyFileEx
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CopyFileEx(
           string lpExistingFileName,
           string lpNewFileName,
           CopyProgressRoutine lpProgressRoutine,
           IntPtr lpData,
           Int32 pbCancel,
           UInt32 dwCopyFlags
         );

        public CopyFile() { }
        // Import CopyFile, DeleteFile and RemoveDirectory

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CopyFileA(string lpExistingFileName, string lpNewFileName, bool bFailIfExists);
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool DeleteFileA(string lpPathName);
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool RemoveDirectoryA(string lpPathName);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName(
         [MarshalAs(UnmanagedType.LPTStr)]string path,
         [MarshalAs(UnmanagedType.LPTStr)]StringBuilder shortPath,
         int shortPathLength
     );


        /// <summary>
        /// Returns normally after a failed first attempt only when the file is a thumbs.db.
        /// Otherwise the outcome is that of the snapshot copy.
        /// </summary>
        public static void Copy(string source, string destination)
        {
            try
            {
                System.Console.WriteLine("Copy: " + source);
                API.File.Copy(source, destination);
            }
            catch (Exception e)
            {
                // Matches the start of the German system message for a full disk. A match becomes
                // OutOfMemoryException so the whole copy run stops instead of moving on to the
                // next file.
                if (e.Message.StartsWith("Es steht nicht genug Speicherplatz auf dem Datenträger zur Verfügung"))
                {
                    throw new OutOfMemoryException(e.Message);
                }
                System.Console.WriteLine(e.Message);
                // thumbs.db files are not retried through a snapshot. Their failure is only
                // printed.
                if (!source.ToLower().EndsWith("\\thumbs.db"))
                {
                    PerformVSSCopy(source, destination);
                }
            }
        }

        public static void SetRights(string source, string destination)
        {
        }
#pragma warning disable 0168

        /// <summary>
        /// Throws on any failure, so the caller counts the file only when the snapshot copy
        /// succeeded.
        /// </summary>
        private static void PerformVSSCopy(string source, string destination)
        {
            IVssBackupComponents vssBackupComponent = null;
            string srcVolumeRoot = null;
            FileInfo fileInfo = new FileInfo(source);
            Guid vssSnapshotId = Guid.Empty, backupId = Guid.Empty;
            String sourceFilePath = null, destFilePath = null;
            VssSnapshotProperties snapshotProperties = null;
            try
            {
                IVssImplementation vss = VssUtils.LoadImplementation();
                Console.WriteLine("Initializing VssBackupComponents Object");
                vssBackupComponent = vss.CreateVssBackupComponents();
                vssBackupComponent.InitializeForBackup(null);

                // Declares a full backup for the writers before their metadata is gathered.
                vssBackupComponent.SetBackupState(false, true, VssBackupType.Full, false);
                vssBackupComponent.GatherWriterMetadata();

                Console.WriteLine("Starting Snapshot Set");
                // The returned set id is what finally uses to delete the snapshot set.
                backupId = vssBackupComponent.StartSnapshotSet();

                // The volume root, for example "C:\", both names the volume to snapshot and is the
                // prefix replaced below.
                srcVolumeRoot = fileInfo.Directory.Root.Name;

                Console.WriteLine("Adding Volume " + srcVolumeRoot + " to the Snapshot Set.");
                // Guid.Empty lets VSS choose the default snapshot provider.
                vssSnapshotId = vssBackupComponent.AddToSnapshotSet(srcVolumeRoot, Guid.Empty);

                Console.WriteLine("Informing VSS Writers that they should prepare for a Backup.");
                vssBackupComponent.PrepareForBackup();

                Console.WriteLine("Tell VSS to create the actual Volume Shadow Copy.");
                vssBackupComponent.DoSnapshotSet();

                snapshotProperties = vssBackupComponent.GetSnapshotProperties(vssSnapshotId);
                // Moves the path onto the snapshot. Example: source C:\data\a.txt with root C:\
                // becomes the snapshot device object followed by \data\a.txt.
                sourceFilePath = source.Replace(srcVolumeRoot, snapshotProperties.SnapshotDeviceObject + "\\");
                destFilePath = destination;

                //Copy File
                Console.WriteLine("Copying file using API Routines.");

                Console.WriteLine();
                // Copy flags 0 overwrite an existing destination. pbCancel 0 passes no cancel
                // flag. A failed copy throws, so the caller does not count the file.
                if (!CopyFileEx(sourceFilePath, destFilePath, progressRoutine, IntPtr.Zero, 0, 0))
                    throw new System.ComponentModel.Win32Exception();
                Console.WriteLine();
                Console.WriteLine("Done !" + source + " -> " + destination);
            }
            catch (UnauthorizedAccessException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                // Every other failure is logged here and rethrown, and the caller then clears its
                // OK flag.
                SicherungDLL.Dateien.Datei.writeToLogfile(e.Message + e.StackTrace);
                throw;
            }
            finally
            {
                // Cleanup errors are only logged, so they never replace an exception from the copy
                // itself.
                try
                {
                    Console.WriteLine("Deleting Snapshot Set.");
                    if (vssBackupComponent != null)
                    {
                        // true forces deletion of the snapshot set. None was started while
                        // backupId is still empty.
                        if (backupId != Guid.Empty)
                            vssBackupComponent.DeleteSnapshotSet(backupId, true);
                        // Disposed whether or not a snapshot set was created.
                        vssBackupComponent.Dispose();
                    }
                }
                catch (Exception e)
                {
                    SicherungDLL.Dateien.Datei.writeToLogfile(e.Message + e.StackTrace);
                }
            }
        }
#pragma warning restore 0168
    }
}
