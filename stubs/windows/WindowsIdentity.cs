// Stand-in for Windows: compiled into the worker only when not on Windows, since Mono throws
// NotImplementedException for WindowsIdentity.User. The current user is the SID
// S-1-22-1-<uid>, the same string the token stand-in in win32.c gives for that uid.
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
    internal sealed class WindowsIdentity
    {
        public SecurityIdentifier User { get; private set; }

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity { User = new SecurityIdentifier("S-1-22-1-" + geteuid()) };
        }

        [DllImport("libc")]
        static extern uint geteuid();
    }
}
