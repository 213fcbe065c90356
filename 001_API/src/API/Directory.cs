/*
 * Lists, tests, creates and removes folders through the Win32 wide-character calls. Each call
 * first passes its path through API.Path.GetFullPath, which returns the absolute form with the
 * \\?\ prefix. GetFiles walks one folder with FindFirstFileW and FindNextFileW and turns each
 * entry into a MyFile holding its name, its 64-bit size and its last-write FILETIME. Create keeps
 * two static fields across its own recursion so that a missing chain of parent folders is built
 * from the top down.
 */
using System;
using System.Collections.Generic;

namespace API
{
    public class Directory
    {
        private static bool full;
        private static int maxError;

        /// <summary>
        /// Returns the entries of one folder, subfolders included, in the order Win32 reports them.
        /// Each name is the caller's path plus the entry name, not the \\?\ form used for the call.
        /// Throws Win32Exception when the folder can't be opened or when enumeration fails partway.
        /// </summary>
        public static MyFile[] GetFiles(string path)
        {
            Win32Native.WIN32_FIND_DATA data;
            SafeFindHandle handle = Win32Native.FindFirstFileW(Path.GetFullPath(path + "\\*"), out data);
            List<MyFile> all = new List<MyFile>();

            if (handle.IsInvalid)
                throw new System.ComponentModel.Win32Exception();

            try
            {
                do
                {
                    MyFile mf = new MyFile();
                    // Joins the two signed 32-bit halves as high * 2^32 + low. The uint casts keep
                    // a low half with its top bit set from turning negative. Example: high 1 and
                    // low 5 give 4294967301.
                    mf.length = (uint)data.nFileSizeLow + (uint)data.nFileSizeHigh * 0x100000000L;
                    UInt32 low = (UInt32)data.ftLastWriteTime.dwLowDateTime;
                    long high = data.ftLastWriteTime.dwHighDateTime;
                    // The low half is cast to UInt32 first so it is zero-extended before the OR.
                    // Example: high 1 with a low int of -1 becomes 4294967295, giving 8589934591
                    // rather than -1.
                    mf.access = (high << 32) | low;
                    {
                        // Skips the "." and ".." pseudo-entries. Only entries whose dwReserved0 is
                        // zero are kept; Win32 stores a reparse tag there for reparse points.
                        if (data.FileName != "." && data.FileName != "..")
                            if (data.dwReserved0 == 0)
                                if (path.Length == 3)
                                {
                                    mf.filename = path + data.FileName;
                                    all.Add(mf);
                                }
                                else
                                {
                                    mf.filename = path + "\\" + data.FileName;
                                    all.Add(mf);
                                }
                    }
                }
                while (Win32Native.FindNextFileW(handle, out data));

                // The loop ends when FindNextFileW returns false, so the last error must be read
                // at once. Only ERROR_NO_MORE_FILES marks a normal end.
                int err = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (err != Win32Native.ERROR_NO_MORE_FILES)
                    throw new System.ComponentModel.Win32Exception(err);
            }
            finally
            {
                // Runs in finally so the find handle is released even when an exception is thrown.
                handle.Close();
            }

            return all.ToArray();
        }

        /// <summary>
        /// Resolves the full path only on the outermost call. If creation fails because the
        /// parent is missing, it creates the parent first and then retries. maxError limits how
        /// deep that goes. Both are reset even when a call throws.
        /// </summary>
        public static void Create(string path)
        {
            try
            {
                if (!full)
                {
                    path = Path.GetFullPath(path);
                    full = true;
                }
                // On a missing parent, the search for "\\" starts at Length - 2, so a trailing
                // backslash is ignored. Example: "\\?\C:\a\b\" and "\\?\C:\a\b" both lead to
                // "\\?\C:\a" being created first.
                if (!Win32Native.CreateDirectoryW(path, IntPtr.Zero) && System.Runtime.InteropServices.Marshal.GetLastWin32Error() == Win32Native.ERROR_PATH_NOT_FOUND)
                    if (maxError != 4)
                    {
                        maxError++;
                        Create(path.Substring(0, path.LastIndexOf("\\", path.Length - 2)));
                        maxError = 0;
                    }
                // Tried again once the parents may exist; the result is not checked, so Create
                // reports no Win32 failure.
                Win32Native.CreateDirectoryW(path, IntPtr.Zero);
            }
            finally
            {
                full = false;
                maxError = 0;
            }
        }
        public static void Delete(string path)
        {
            if (!Win32Native.RemoveDirectoryW(Path.GetFullPath(path)))
                throw new System.ComponentModel.Win32Exception();
        }
        /// <summary>
        /// True only when "path\*" can be enumerated. A file path therefore gives false, and the
        /// handle is closed before returning.
        /// </summary>
        public static bool Exists(string destinationPath)
        {
            Win32Native.WIN32_FIND_DATA data;
            SafeFindHandle handle = Win32Native.FindFirstFileW(Path.GetFullPath(destinationPath + "\\*"), out data);
            bool exists = !handle.IsInvalid;
            handle.Close();
            return exists;
        }

        public static void CreateDirectory(string destinationPath)
        {
            Create(destinationPath);
        }

        /// <summary>
        /// Returns files and subfolders alike; callers tell them apart with Exists.
        /// </summary>
        internal static IEnumerable<MyFile> GetFileSystemEntries(string sourcePath)
        {
            return Directory.GetFiles(sourcePath);
        }
    }
}
