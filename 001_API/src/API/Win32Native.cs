/*
 * Declares the kernel32 entry points, constants and structs that the API and SicherungDLL code
 * calls through P/Invoke. The wide-character imports set SetLastError, so
 * Marshal.GetLastWin32Error and the parameterless Win32Exception constructor read the failed
 * call's error code. CreateFileW and FindFirstFileW return SafeHandle types, so their handles are
 * released by CloseHandle or FindClose. WIN32_FIND_DATA mirrors the native find record, and
 * callers join the two FILETIME halves into one 64-bit tick count.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

#pragma warning disable 1591

namespace API
{
    public class Win32Native
    {
        /// <summary>
        /// These two values size the inline FileName and Alternate buffers in WIN32_FIND_DATA, so
        /// they must match the native layout.
        /// </summary>
        public const int MAX_PATH = 260;
        public const int MAX_ALTERNATE = 14;
        /// <summary>
        /// FindNextFileW leaves this last error when enumeration ends normally; GetFiles throws for
        /// any other code.
        /// </summary>
        internal const int ERROR_NO_MORE_FILES = 18;
        /// <summary>
        /// Win32 error code of CreateDirectoryW when a parent folder is missing.
        /// </summary>
        internal const int ERROR_PATH_NOT_FOUND = 3;
        /// <summary>
        /// Both halves are signed, so callers cast the low half to UInt32 before combining them.
        /// </summary>
        public struct FILETIME
        {
            public int dwLowDateTime;
            public int dwHighDateTime;
        }

        /// <summary>
        /// Passed as the desired-access mask of CreateFileW. The uint base is needed because Read
        /// is larger than int.MaxValue.
        /// </summary>
        [Serializable()]
        public enum FileAccess : uint
        {
            All = 0x10000000,
            Execute = 0x20000000,
            Write = 0x40000000,
            Read = 0x80000000,
        }

        /// <summary>
        /// Returns an invalid SafeFileHandle on failure, and SetLastError keeps the reason for
        /// Win32Exception.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFileHandle CreateFileW(
             [MarshalAs(UnmanagedType.LPTStr)]string lpFileName,
             FileAccess dwDesiredAccess,
             FileShare dwShareMode,
             IntPtr lpSecurityAttributes,
             FileMode dwCreationDisposition,
             FileAttributes dwFlagsAndAttributes,
             IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int CreateFileA(
   string lpFileName,
   int dwDesiredAccess,
   int dwShareMode,
   ref SECURITY_ATTRIBUTES lpSecurityAttributes,
   int dwCreationDisposition,
   int dwFlagsAndAttributes,
   int hTemplateFile);

        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool DeleteFileW(
          [MarshalAs(UnmanagedType.LPTStr)]string lpFileName);

        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CreateDirectoryW(
          [MarshalAs(UnmanagedType.LPTStr)]string lpPathName,
          IntPtr lpSecurityAttributes);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFileTime(IntPtr hf, out Int64 cre, out Int64 acc, out Int64 mod);

        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool RemoveDirectoryW(
          [MarshalAs(UnmanagedType.LPTStr)]string lpPathName);

        /// <summary>
        /// Fields are marshalled in declaration order, so reordering or resizing any of them would
        /// corrupt every entry FindFirstFileW and FindNextFileW return.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WIN32_FIND_DATA
        {
            public FileAttributes dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public int nFileSizeHigh;
            public int nFileSizeLow;
            /// <summary>
            /// Holds the reparse tag for reparse points; Directory.GetFiles keeps only entries
            /// where it is zero.
            /// </summary>
            public int dwReserved0;
            public int dwReserved1;
            /// <summary>
            /// ByValTStr with SizeConst marshals a fixed inline character buffer, in UTF-16 because
            /// of the struct's Unicode CharSet.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string FileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ALTERNATE)]
            public string Alternate;
        }

        /// <summary>
        /// The name may end in a wildcard pattern such as "\*"; the returned handle is invalid when
        /// nothing matches or the path fails.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFindHandle FindFirstFileW(
          [MarshalAs(UnmanagedType.LPTStr)]string lpFileName,
          out WIN32_FIND_DATA findData);

        /// <summary>
        /// Returns false at the end of the listing or on error; the last error tells the two apart.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool FindNextFileW(
          SafeFindHandle hndFindFile,
          out WIN32_FIND_DATA findData);


        /// <summary>
        /// Called by SafeFindHandle.ReleaseHandle.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        internal static extern bool FindClose(IntPtr handle);

        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CopyFileW(
           [MarshalAs(UnmanagedType.LPTStr)]String lpExistingFileName,
           [MarshalAs(UnmanagedType.LPTStr)]String lpNewFileName,
           bool bFailIfExists);

        /// <summary>
        /// Path.GetFullPath calls this twice. First it passes length 0 and no buffer to learn the
        /// needed size including the terminator, then it fills a buffer of that size.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int GetFullPathNameW(
            [MarshalAs(UnmanagedType.LPTStr)]string lpFileName,
            int nBufferLength,
            StringBuilder lpBuffer,
            IntPtr lpFilePart);

        /// <summary>
        /// Called by SafeFileHandle.ReleaseHandle.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns a raw handle, which the caller must close with FindClose itself.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindFirstFile(string path, out WIN32_FIND_DATA dat);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int SetFileTime(
           int hFile,
           ref FILETIME lpCreationTime,
           ref FILETIME lpLastAccessTime,
           ref FILETIME lpLastWriteTime
         );

        [DllImport("Kernel32.dll")]
        public static extern IntPtr CreateFile(
            string filename, [MarshalAs(UnmanagedType.U4)]FileAccess fileaccess,
            [MarshalAs(UnmanagedType.U4)]FileShare fileshare, Int32 securityattributes, 
            [MarshalAs(UnmanagedType.U4)]FileMode creationdisposition,
            Int32 flags, IntPtr template);


        /// <summary>
        /// All three results are byte counts for the volume that holds lpDirectoryName.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable,
        out ulong lpTotalNumberOfBytes,  out ulong lpTotalNumberOfFreeBytes);

        [DllImport("kernel32.dll")]
        public static extern Boolean SetCurrentDirectory(string lpPathName);

        /// <summary>
        /// Path.ToShortPathName passes a buffer of 256 characters.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern UInt32 GetShortPathName(
          [MarshalAs(UnmanagedType.LPTStr)] String lpszLongPath,
          [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpszShortPath,
          UInt32 cchBuffer);

        /// <summary>
        /// Passed by reference to CreateFileA; the three int fields give the layout it is
        /// marshalled with.
        /// </summary>
        private struct SECURITY_ATTRIBUTES
        {
            int nLength;
            int lpSecurityDescriptor;
            int bInheritHandle;
        }
    }
}
