/*
 * Decides whether the process on the other end of a named pipe may be served, and records the
 * verdict in a CallerOutcome: Trusted, Reason, and Code for an outdated caller. Verify runs the
 * checks in a fixed order. It gets the client PID from the pipe, checks the client's user SID by
 * impersonating it, and resolves the client's image path. It then opens that image without
 * following reparse points and finally applies Rule. Rule, AllowedPublishers and ExpectedUserSid
 * are static settings shared by every call. Every failure or exception becomes a rejection with a
 * reason, and Verify's finally block releases the process and file handles.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

/// Verifies the process on the other end of the pipe before the worker
/// accepts anything from it:
///   1. The kernel-reported PID of the pipe client (GetNamedPipeClientProcessId).
///   2. The client's user SID, read while impersonating the named pipe client
///      and compared with the expected SID (by default the worker's own).
///   3. Under the "publisher" rule the client image must be validly signed by an
///      allow-listed publisher and be at least MinCallerVersion. The signature is
///      checked on the same handle that was opened for the image.
internal static class CallerVerification {
    /// <summary>
    /// "none" trusts a caller once the earlier checks pass, and "publisher" adds signature,
    /// allow-list and version checks. Any other value makes Verify reject every caller.
    /// </summary>
    public static string Rule = "none";
    public static readonly List<string> AllowedPublishers = new List<string>();
    /// <summary>
    /// When this is null, CheckClientToken compares against the worker's own user SID instead.
    /// </summary>
    public static string ExpectedUserSid = null;

    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    const uint TOKEN_QUERY = 0x0008;
    const int TokenUser = 1;
    const uint GENERIC_READ = 0x80000000;
    const uint FILE_SHARE_READ = 0x00000001;
    const uint FILE_SHARE_DELETE = 0x00000004;
    const uint OPEN_EXISTING = 3;
    /// <summary>
    /// This flag opens a link itself rather than its target, so the attribute test in Verify can
    /// see FILE_ATTRIBUTE_REPARSE_POINT.
    /// </summary>
    const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
    const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
    const int ERROR_SHARING_VIOLATION = 32;

    /// Callers older than this are rejected with the code "caller-outdated".
    const string MinCallerVersion = "1.39.5";

    /// <summary>
    /// Each FILETIME is split into two uint halves so the layout matches the Win32 structure field
    /// for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct BY_HANDLE_FILE_INFORMATION {
        public uint dwFileAttributes;
        public uint ftCreationTimeLow, ftCreationTimeHigh;
        public uint ftLastAccessTimeLow, ftLastAccessTimeHigh;
        public uint ftLastWriteTimeLow, ftLastWriteTimeHigh;
        public uint dwVolumeSerialNumber;
        public uint nFileSizeHigh, nFileSizeLow;
        public uint nNumberOfLinks;
        public uint nFileIndexHigh, nFileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeClientProcessId(SafePipeHandle h, out uint pid);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool ImpersonateNamedPipeClient(SafePipeHandle h);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool RevertToSelf();
    [DllImport("kernel32.dll")]
    static extern IntPtr GetCurrentThread();
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenThreadToken(IntPtr thread, uint access, bool openAsSelf, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info, int infoLen, out int retLen);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr str);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr LocalFree(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref uint size);
    [DllImport("version.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint GetFileVersionInfoSize(string path, out uint handle);
    [DllImport("version.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetFileVersionInfo(string path, uint handle, uint len, byte[] data);
    [DllImport("version.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool VerQueryValue(byte[] block, string subBlock, out IntPtr value, out uint len);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFileW(
        string path, uint access, uint share, IntPtr sa,
        uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(
        SafeFileHandle h, out BY_HANDLE_FILE_INFORMATION info);

    /// <summary>
    /// Returns the CallerOutcome it creates, filled in by Reject or by the rule branch. Exceptions
    /// are caught and turned into a rejection rather than thrown.
    /// </summary>
    public static CallerOutcome Verify(SafePipeHandle pipe)
    {
        var outcome = new CallerOutcome();
        IntPtr proc = IntPtr.Zero;
        SafeFileHandle image = null;
        try
        {
            uint pid;
            if (!GetNamedPipeClientProcessId(pipe, out pid))
                return Reject(outcome, "GetNamedPipeClientProcessId failed with " + Marshal.GetLastWin32Error());

            string tokenFailure = CheckClientToken(pipe);
            if (tokenFailure != null) return Reject(outcome, tokenFailure);

            proc = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (proc == IntPtr.Zero)
                return Reject(outcome, "OpenProcess(" + pid + ") failed with " + Marshal.GetLastWin32Error());
            // 32768 characters covers extended-length paths. On success, size comes back as the
            // number of characters written, so ToString(0, size) keeps only the path.
            var nameBuf = new StringBuilder(32768);
            uint size = (uint)nameBuf.Capacity;
            if (!QueryFullProcessImageName(proc, 0, nameBuf, ref size))
                return Reject(outcome, "QueryFullProcessImageName failed with " + Marshal.GetLastWin32Error());
            string imagePath = nameBuf.ToString(0, (int)size);

            // Open the image without following reparse points and keep the
            // handle for every check, so the file whose signature is verified
            // is the file that was opened.
            image = CreateFileW(imagePath, GENERIC_READ,
                FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING,
                FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
            if (image.IsInvalid)
            {
                // The error is captured at once because later calls may overwrite the last-error
                // value.
                int err = Marshal.GetLastWin32Error();
                image = null;
                // Only a sharing violation gets a second attempt, which also allows delete
                // sharing. Any other error rejects with its code.
                if (err == ERROR_SHARING_VIOLATION)
                {
                    // Retry allowing delete sharing.
                    image = CreateFileW(imagePath, GENERIC_READ,
                        FILE_SHARE_READ | FILE_SHARE_DELETE,
                        IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OPEN_REPARSE_POINT,
                        IntPtr.Zero);
                    if (image.IsInvalid)
                    {
                        image = null;
                        return Reject(outcome,
                            "could not open the caller image: " + Marshal.GetLastWin32Error());
                    }
                }
                else
                    return Reject(outcome, "could not open the caller image: " + err);
            }

            BY_HANDLE_FILE_INFORMATION info;
            if (!GetFileInformationByHandle(image, out info))
                return Reject(outcome, "GetFileInformationByHandle failed with " + Marshal.GetLastWin32Error());
            // A reparse point is refused rather than followed, so the signature check below runs
            // on the opened file itself.
            if ((info.dwFileAttributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0)
                return Reject(outcome, "caller image is a reparse point");

            // Reaching this switch means the PID, the SID, the image path and the image handle
            // were all obtained.
            switch (Rule)
            {
                case "none":
                    outcome.Trusted = true;
                    return outcome;
                case "publisher":
                    return CheckPublisher(outcome, image, imagePath);
                default:
                    return Reject(outcome, "unknown caller rule \"" + Rule + "\"");
            }
        }
        catch (Exception e)
        {
            return Reject(outcome, e.GetType().Name + ": " + e.Message);
        }
        finally
        {
            // Runs on every return path, including early rejections and the catch.
            if (image != null) image.Dispose();
            if (proc != IntPtr.Zero) CloseHandle(proc);
        }
    }

    /// <summary>
    /// Code is left unchanged, so only CheckPublisher's outdated-version path sets it.
    /// </summary>
    static CallerOutcome Reject(CallerOutcome o, string reason)
    {
        o.Trusted = false;
        o.Reason = reason;
        return o;
    }

    /// Impersonates the pipe client, reads its user SID from the thread token
    /// and compares it with ExpectedUserSid, or the worker's own SID when none
    /// is set. Returns null when they match, otherwise the reason.
    static string CheckClientToken(SafePipeHandle pipe)
    {
        // The worker's own SID is read before impersonating: while impersonating, GetCurrent()
        // gives the client's identity.
        string expected = ExpectedUserSid ?? WindowsIdentity.GetCurrent().User.Value;
        // If impersonation fails, the method returns before the try block, so RevertToSelf is
        // called only after impersonation succeeded.
        if (!ImpersonateNamedPipeClient(pipe))
            return "ImpersonateNamedPipeClient failed with " + Marshal.GetLastWin32Error();
        IntPtr token = IntPtr.Zero;
        try
        {
            // openAsSelf true opens the token using the worker's own security context rather than
            // the impersonated client's.
            if (!OpenThreadToken(GetCurrentThread(), TOKEN_QUERY, true, out token))
                return "OpenThreadToken failed with " + Marshal.GetLastWin32Error();
            string sid = TokenSidString(token);
            if (sid == null) return "could not read the caller's user SID";
            // Ordinal, case-insensitive comparison, so "s-1-5-..." and "S-1-5-..." count as equal.
            if (!string.Equals(sid, expected, StringComparison.OrdinalIgnoreCase))
                return "caller runs as " + sid + ", expected " + expected;
            return null;
        }
        finally
        {
            if (token != IntPtr.Zero) CloseHandle(token);
            RevertToSelf();
        }
    }

    /// <summary>
    /// Returns null if the token query or the string conversion fails.
    /// </summary>
    static string TokenSidString(IntPtr token)
    {
        IntPtr info = TokenInfo(token, TokenUser);
        if (info == IntPtr.Zero) return null;
        try
        {
            // TOKEN_USER starts with a SID_AND_ATTRIBUTES whose first field is the SID pointer.
            // That pointer refers into the same buffer, so info must stay allocated until the
            // conversion is done.
            IntPtr sid = Marshal.ReadIntPtr(info); // TOKEN_USER.User.Sid
            IntPtr str;
            if (!ConvertSidToStringSid(sid, out str)) return null;
            try { return Marshal.PtrToStringUni(str); }
            finally { LocalFree(str); }
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    static IntPtr TokenInfo(IntPtr token, int infoClass)
    {
        int need;
        // The first call uses a zero-length buffer only to learn the required size in need. If
        // need stays 0 or below, the query failed outright.
        GetTokenInformation(token, infoClass, IntPtr.Zero, 0, out need);
        if (need <= 0) return IntPtr.Zero;
        IntPtr buf = Marshal.AllocHGlobal(need);
        if (!GetTokenInformation(token, infoClass, buf, need, out need))
        {
            Marshal.FreeHGlobal(buf);
            return IntPtr.Zero;
        }
        return buf;
    }

    static CallerOutcome CheckPublisher(CallerOutcome outcome, SafeFileHandle image, string imagePath)
    {
        string publisher, subject;
        // Any nonzero result is a rejection, and it is shown as eight hex digits, e.g. 1 becomes
        // "00000001".
        int hr = PayloadStaging.VerifyHandle(image, imagePath, out publisher, out subject);
        if (hr != 0)
            return Reject(outcome, "caller image is not validly signed (WinVerifyTrust returned 0x" + hr.ToString("x8") + ")");
        // List.Contains compares ordinally and is case-sensitive, so a publisher must match an
        // entry exactly.
        if (publisher == null || !AllowedPublishers.Contains(publisher))
            return Reject(outcome, "caller signer \"" + (publisher ?? "<unknown>") + "\" is not allow-listed");

        // The version is read by path, not through the handle passed to the signature check.
        string version = ReadFileVersion(imagePath);
        if (version == null)
            return Reject(outcome, "could not read the caller's file version");
        // For example, "1.39.4" against "1.39.5" compares equal on 1 and 39, then 4 < 5 gives -1,
        // so the caller is rejected as outdated.
        if (CompareVersions(version, MinCallerVersion) < 0)
        {
            outcome.Trusted = false;
            outcome.Reason = "caller version " + version + " is older than " + MinCallerVersion;
            outcome.Code = "caller-outdated";
            return outcome;
        }
        outcome.Trusted = true;
        return outcome;
    }

    static string ReadFileVersion(string path)
    {
        uint handle;
        // A size of 0 means there is no version resource or the query failed. Either way the
        // caller is rejected as unreadable.
        uint need = GetFileVersionInfoSize(path, out handle);
        if (need == 0) return null;
        var data = new byte[need];
        if (!GetFileVersionInfo(path, 0, need, data)) return null;
        IntPtr value;
        uint len;
        // The root block "\\" yields the VS_FIXEDFILEINFO structure inside data, and a zero length
        // means it is absent.
        if (!VerQueryValue(data, "\\", out value, out len) || len == 0) return null;
        var info = (VS_FIXEDFILEINFO)Marshal.PtrToStructure(value, typeof(VS_FIXEDFILEINFO));
        // Builds major.minor.build from the high and low words and drops the revision. For
        // example, dwFileVersionMS 0x00010027 with a build of 5 gives "1.39.5".
        return (info.dwFileVersionMS >> 16 & 0xffff) + "." +
               (info.dwFileVersionMS & 0xffff) + "." +
               (info.dwFileVersionLS >> 16 & 0xffff);
    }

    /// <summary>Negative when a < b. Missing components compare as 0.</summary>
    static int CompareVersions(string a, string b)
    {
        var av = a.Split('.');
        var bv = b.Split('.');
        // The loop runs to the longer length and pads the shorter one with zeros. For example,
        // "1.39" against "1.39.5" compares 0 with 5 at the third position and returns -1.
        int n = Math.Max(av.Length, bv.Length);
        for (int i = 0; i < n; i++)
        {
            int x = i < av.Length ? ParseComponent(av[i]) : 0;
            int y = i < bv.Length ? ParseComponent(bv[i]) : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    static int ParseComponent(string s)
    {
        int v;
        // A component that does not parse, such as "5-beta", counts as 0.
        return int.TryParse(s, out v) ? v : 0;
    }

    /// <summary>
    /// Sequential layout matches the Win32 VS_FIXEDFILEINFO, so PtrToStructure can copy it from the
    /// pointer VerQueryValue returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct VS_FIXEDFILEINFO
    {
        public uint dwSignature;
        public uint dwStrucVersion;
        public uint dwFileVersionMS, dwFileVersionLS;
        public uint dwProductVersionMS, dwProductVersionLS;
        public uint dwFileFlagsMask, dwFileFlags;
        public uint dwFileOS, dwFileType, dwFileSubtype;
        public uint dwFileDateMS, dwFileDateLS;
    }
}
