using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text;
using System.Threading;

/// Elevation of the worker and tying it to the lifetime of its parent
/// process. The parent is identified by its PID and its process start time,
/// which is passed on the command line as `--parent-start`.
internal static class ParentWatch {
    public const int ExitElevated = 0;
    /// <summary>
    /// This equals ERROR_CANCELLED (1223), so a declined prompt shows up as the Win32 code for
    /// cancellation.
    /// </summary>
    public const int ExitDeclined = ERROR_CANCELLED;   // UAC cancelled
    public const int ExitBadArgs = 2;
    public const int ExitNoParent = 3;      // parent could not be opened
    public const int ExitParentMismatch = 4; // argv/live-process identity mismatch
    public const int ExitElevateFailed = 5;

    /// <summary>
    /// The process creation time as a FILETIME value.
    /// </summary>
    public static bool TryReadStartTime(int pid, out long fileTime, out int win32Error)
    {
        fileTime = 0; win32Error = 0;
        IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) { win32Error = Marshal.GetLastWin32Error(); return false; }
        try {
            FILETIME creation, exit, kernel, user;
            if (!GetProcessTimes(h, out creation, out exit, out kernel, out user)) {
                win32Error = Marshal.GetLastWin32Error();
                return false;
            }
            // FILETIME counts 100-ns units since 1601. The high half is shifted into the top 32
            // bits and ORed with the low half.
            fileTime = (long)creation.dwHighDateTime << 32 | creation.dwLowDateTime;
            return true;
        } finally { CloseHandle(h); }
    }

    const uint SEE_MASK_NOCLOSEPROCESS = 0x00000040;
    const uint SEE_MASK_NOASYNC = 0x00000100;
    const uint SEE_MASK_FLAG_NO_UI = 0x00000400;
    const int SW_HIDE = 0;

    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    const uint SYNCHRONIZE = 0x00100000;
    const uint INFINITE = 0xffffffff;
    const int ERROR_CANCELLED = 1223;

    [StructLayout(LayoutKind.Sequential)]
    struct FILETIME { public uint dwLowDateTime, dwHighDateTime; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHELLEXECUTEINFO {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpVerb;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpParameters;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpDirectory;
        public int nShow;
        public IntPtr hInstApp, lpIDList;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIcon, hProcess;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO info);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetProcessTimes(IntPtr process, out FILETIME creation,
        out FILETIME exit, out FILETIME kernel, out FILETIME user);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint WaitForSingleObject(IntPtr handle, uint ms);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint GetProcessId(IntPtr process);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr h);

    /// <summary>
    /// Drops --elevate, appends the parent's start time and the caller's SID,
    /// and ShellExecutes the same executable with "runas". Returns once the
    /// elevated instance has been started.
    /// </summary>
    public static int ElevateSelf(string[] args) {
        // Extract the --parent-pid value.
        int parentPid = 0;
        // The loop stops one slot early so a value always follows the flag. If the flag appears
        // twice, the last one wins.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--parent-pid") int.TryParse(args[i+1], out parentPid);
        if (parentPid <= 0) {
            Console.WriteLine("[elevate] --elevate requires --parent-pid");
            return ExitBadArgs;
        }
        long startTime; int err;
        // The start time is read here, before elevation, so the elevated instance can tell the
        // original parent from a later process that reuses the same PID.
        if (!TryReadStartTime(parentPid, out startTime, out err)) {
            Console.WriteLine("[elevate] cannot read start time of pid " + parentPid + ": win32 error " + err);
            return ExitNoParent;
        }
        // SID of the unelevated caller, passed on so the elevated worker can
        // accept only this user.
        string callerSid = WindowsIdentity.GetCurrent().User.Value;

        var kept = new List<string>();
        // Only --elevate is removed. --parent-pid and all other arguments pass through unchanged.
        foreach (string a in args) {
            if (a == "--elevate") continue;
            kept.Add(a);
        }
        kept.Add("--parent-start"); kept.Add(startTime.ToString(CultureInfo.InvariantCulture));
        kept.Add("--caller-sid"); kept.Add(callerSid);

        string exe = Process.GetCurrentProcess().MainModule.FileName;
        string cmd = BuildCommandLine(kept);
        Console.WriteLine("[elevate] parent pid=" + parentPid + " start=" + startTime + " sid=" + callerSid);

        var info = new SHELLEXECUTEINFO();
        info.cbSize = Marshal.SizeOf(typeof(SHELLEXECUTEINFO));
        // NOCLOSEPROCESS returns hProcess, NOASYNC makes the call finish launching before it
        // returns, and FLAG_NO_UI suppresses shell error dialogs.
        info.fMask = SEE_MASK_NOCLOSEPROCESS | SEE_MASK_NOASYNC | SEE_MASK_FLAG_NO_UI;
        info.lpVerb = "runas";
        info.lpFile = exe;
        info.lpParameters = cmd;
        info.nShow = SW_HIDE;

        if (!ShellExecuteEx(ref info)) {
            int e = Marshal.GetLastWin32Error();
            if (e == ERROR_CANCELLED) {
                Console.WriteLine("[elevate] the user declined the UAC prompt");
                return ExitDeclined;
            }
            Console.WriteLine("[elevate] ShellExecuteEx failed: win32 error " + e);
            return ExitElevateFailed;
        }
        // hProcess can be zero even on success, so the PID is logged only when a handle came back.
        if (info.hProcess != IntPtr.Zero) {
            Console.WriteLine("[elevate] elevated worker started, pid " + GetProcessId(info.hProcess));
            CloseHandle(info.hProcess);
        }
        return ExitElevated;
    }

    /// Windows command-line quoting (CRT rules): double the backslashes that
    /// precede a quote, then double backslashes at the end of a quoted span.
    public static string BuildCommandLine(IEnumerable<string> args) {
        var sb = new StringBuilder();
        foreach (string a in args) {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(QuoteArg(a));
        }
        return sb.ToString();
    }

    static string QuoteArg(string arg) {
        // An empty argument is quoted as "" so it still counts as an argument. Arguments without
        // spaces, tabs or quotes pass through unchanged.
        if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
        var sb = new StringBuilder("\"");
        for (int i = 0; i < arg.Length; i++) {
            int bs = 0;
            while (i < arg.Length && arg[i] == '\\') { bs++; i++; }
            // Backslashes before the closing quote are doubled so they stay literal. For example,
            // C:\dir\ becomes "C:\dir\\".
            if (i == arg.Length) { sb.Append('\\', bs * 2); break; }
            // A quote that follows n backslashes becomes 2n+1 backslashes plus the quote. For
            // example, a\"b becomes "a\\\"b".
            if (arg[i] == '"') sb.Append('\\', bs * 2 + 1).Append('"');
            else sb.Append('\\', bs).Append(arg[i]);
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Checks that pid is still the process that started at expectedStart,
    /// then waits for it to exit on a background thread and invokes onDeath.
    /// </summary>
    public static bool Attach(int pid, long expectedStart, Action onDeath, out int exitCode) {
        exitCode = ExitElevated;
        IntPtr h = OpenProcess(SYNCHRONIZE | PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        // The handle needs SYNCHRONIZE for the wait and query access for GetProcessTimes.
        if (h == IntPtr.Zero) { exitCode = ExitNoParent; return false; }
        FILETIME creation, exit, kernel, user;
        if (!GetProcessTimes(h, out creation, out exit, out kernel, out user)) {
            CloseHandle(h);
            exitCode = ExitNoParent;
            return false;
        }
        long actual = (long)creation.dwHighDateTime << 32 | creation.dwLowDateTime;
        // A different creation time means the PID now belongs to another process, so the worker
        // does not attach to it.
        if (actual != expectedStart) {
            CloseHandle(h);
            exitCode = ExitParentMismatch;
            return false;
        }

        // This is a background thread, so a wait that never ends does not keep the worker alive.
        // The thread alone uses h after this point, and closes it once the wait is over.
        var thread = new Thread(() => {
            WaitForSingleObject(h, INFINITE);
            CloseHandle(h);
            onDeath();
        }) { IsBackground = true };
        thread.Start();
        return true;
    }
}
