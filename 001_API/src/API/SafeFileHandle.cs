/*
 * Two SafeHandle types let P/Invoke hand back owned Win32 handles that are released once:
 * SafeFileHandle through CloseHandle and SafeFindHandle through FindClose. Zero and -1 count as
 * invalid, which is how callers detect a failed CreateFileW or FindFirstFileW.
 */
using System;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace API
{
    public sealed class SafeFileHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeFileHandle() : base(true) { }
        public SafeFileHandle(IntPtr preexistingHandle, bool ownsHandle)
            : base(ownsHandle)
        {
            base.SetHandle(preexistingHandle);
        }

        protected override bool ReleaseHandle()
        {
            return Win32Native.CloseHandle(base.handle);
        }
    }

    public sealed class SafeFindHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal SafeFindHandle() : base(true) { }
        protected override bool ReleaseHandle()
        {
            return Win32Native.FindClose(base.handle);
        }
    }
}
