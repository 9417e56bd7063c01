// Stand-in for Windows: compiled into the worker only when not on Windows. Mono's own
// SafeFileHandle closes only the files that Mono opened itself, so a handle that CreateFileW
// hands back would stay open for the life of the worker; this one closes it with CloseHandle,
// as Windows does.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Win32.SafeHandles
{
    internal sealed class SafeFileHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        SafeFileHandle() : base(true) { }

        protected override bool ReleaseHandle() { return CloseHandle(handle); }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);
    }
}
