/*
 * Wraps single-file Win32 calls that take paths made absolute and \\?\-prefixed by
 * API.Path.GetFullPath. Create, Delete and Copy throw a Win32Exception built from the last error
 * when they fail. The Exists overload with a MyFile out parameter fills in size and last-write
 * time the same way Directory.GetFiles does, which lets MyDirectory compare source and
 * destination. GetAccessTime and CopyFileTime go through System.IO.FileInfo instead and swallow
 * its exceptions.
 */
using System;

namespace API
{
    public class File
    {
        public static void Create(string fileName)
        {
            // The System.IO enum values are passed to Win32 as the creation disposition, share
            // mode and attributes. CreateNew makes the call fail if the file already exists.
            SafeFileHandle handle = Win32Native.CreateFileW(Path.GetFullPath(fileName),
                Win32Native.FileAccess.Write,
                System.IO.FileShare.None,
                IntPtr.Zero,
                System.IO.FileMode.CreateNew,
                System.IO.FileAttributes.Normal,
                IntPtr.Zero);

            if (handle.IsInvalid)
                throw new System.ComponentModel.Win32Exception();

            // The handle is closed at once, so only an empty file remains.
            handle.Close();
        }
        public static void Delete(string fileName)
        {
            if (!Win32Native.DeleteFileW(Path.GetFullPath(fileName)))
                throw new System.ComponentModel.Win32Exception();
        }
        public static void Copy(string sourceFileName, string destinationFileName)
        {
            string source = Path.GetFullPath(sourceFileName);
            string destination = Path.GetFullPath(destinationFileName);
            // bFailIfExists is false, so an existing destination is overwritten.
            if (!Win32Native.CopyFileW(source, destination, false))
                throw new System.ComponentModel.Win32Exception();
        }
        /// <summary>
        /// FindFirstFileW on the path itself, so this is true for a folder as well as a file.
        /// </summary>
        public static bool Exists(string path)
        {
            Win32Native.WIN32_FIND_DATA data;
            SafeFindHandle handle = Win32Native.FindFirstFileW(Path.GetFullPath(path), out data);
            bool exists = !handle.IsInvalid;
            handle.Close();
            return exists;
        }
        public static bool Exists(string path, out MyFile f)
        {
            Win32Native.WIN32_FIND_DATA data;
            SafeFindHandle handle = Win32Native.FindFirstFileW(Path.GetFullPath(path), out data);
            bool exists = !handle.IsInvalid;
            handle.Close();
            // f is filled whatever the result; callers should read it only when true is returned.
            f = new MyFile();
            f.length = (uint)data.nFileSizeLow + (uint)data.nFileSizeHigh * 0x100000000L;
            UInt32 low = (UInt32)data.ftLastWriteTime.dwLowDateTime;
            long high = data.ftLastWriteTime.dwHighDateTime;
            f.access = (high << 32) | low;
            return exists;
        }
        /// <summary>
        /// Despite the name, this returns the last-write time. Any FileInfo failure, such as a
        /// missing file, gives DateTime.MinValue and a length of 0.
        /// </summary>
        public static DateTime GetAccessTime(string path, out long length)
        {
            System.IO.FileInfo info;
            try
            {
                info = new System.IO.FileInfo(path);
                length = info.Length;
                return info.LastWriteTime;
            }
            catch (Exception)
            {
                length = 0;
                return DateTime.MinValue;
            }
        }
        public static void CopyFileTime(string src, string dest)
        {
            System.IO.FileInfo destInfo;
            try
            {
                // A failure while reading the source time or setting the destination time is
                // printed, and the method returns without changing anything.
                try
                {
                    System.IO.FileInfo srcInfo = new System.IO.FileInfo(src);
                    destInfo = new System.IO.FileInfo(dest);
                    destInfo.LastWriteTime = srcInfo.LastWriteTime;
                }
                catch (Exception)
                {
                    System.Console.WriteLine("Zu lang..copy");
                    return;
                }
            }
            catch (Exception)
            {
                System.Console.WriteLine("Can't write filetime");
            }
        }
    }
}
