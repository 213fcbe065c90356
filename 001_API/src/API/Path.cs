using System;
using System.Text;

namespace API
{
    public class Path
    {
        /// <summary>
        /// Converts the given longname (path/directory) to 
        /// shortname (8.3 format). Useful with path lengths higher
        /// than 260 characters
        /// </summary>
        /// <param name="longName">The file/directory you want to get the shortname</param>
        public static String ToShortPathName(String longName)
        {
            // A short name longer than this buffer leaves the builder unfilled, so the result is
            // an empty string.
            UInt32 length = 256;
            System.Text.StringBuilder shortNameBuffer = new StringBuilder((int)length);
            Win32Native.GetShortPathName(longName, shortNameBuffer, length);
            return shortNameBuffer.ToString();
        }

        public static string GetFullPath(string path)
        {
            // With a zero-length buffer, the call returns the length needed, including the
            // terminating null.
            int outLength = Win32Native.GetFullPathNameW(path, 0, null, IntPtr.Zero);
            if (outLength == 0) throw new System.ComponentModel.Win32Exception();

            int bufferLength = outLength;
            StringBuilder buffer = new StringBuilder(bufferLength);

            outLength = Win32Native.GetFullPathNameW(path, bufferLength, buffer, IntPtr.Zero);
            if (outLength == 0) throw new System.ComponentModel.Win32Exception();
            // "\\?\" lifts the MAX_PATH limit. UNC example: "\\server\share" becomes
            // "\\?\UNC\server\share".
            return @"\\?\" + buffer.ToString().Replace(@"\\", @"UNC\");
        }
    }
}
