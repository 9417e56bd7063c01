/*
 * Vets a package path, stages a copy of it and runs that copy as a silent installer.
 * SweepAtStartup must run first: it creates and pins this run's staging directory, stores it in
 * StagingRoot and deletes older ones. Install refuses to stage while StagingRoot is null. Install
 * opens the package once and uses that one handle for every later step: the attribute checks,
 * WinVerifyTrust, the signer lookup against AllowedPublishers, and the copy into StagingRoot. It
 * then picks silent flags from marker strings in the copy, runs the copy, waits for it and deletes
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using zenveza.softwarecenter.install_worker;

internal static class PayloadStaging {
    const uint GENERIC_READ = 0x80000000;
    const uint GENERIC_WRITE = 0x40000000;
    const uint FILE_SHARE_READ = 0x00000001;
    const uint OPEN_EXISTING = 3;
    const uint CREATE_NEW = 1;
    const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    /// <summary>
    /// Opens a link or junction itself instead of its target, so the attribute check in Install can
    /// see FILE_ATTRIBUTE_REPARSE_POINT.
    /// </summary>
    const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
    const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x400;
    const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    const uint FILE_TYPE_DISK = 1;
    const uint SDDL_REVISION_1 = 1;
    const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000; // directory handles
    const int ERROR_FILE_NOT_FOUND = 2;
    const int ERROR_PATH_NOT_FOUND = 3;
    const int ERROR_ALREADY_EXISTS = 183;
    const uint WTD_UI_NONE = 2;
    const uint WTD_REVOKE_NONE = 0;
    const uint WTD_REVOKE_WHOLECHAIN = 1;
    const uint WTD_CHOICE_FILE = 1;
    const uint WTD_STATEACTION_VERIFY = 1;
    const uint WTD_STATEACTION_CLOSE = 2;
    const uint WTD_SAFER_FLAG = 0x100;
    const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000;
    const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x80;
    const uint CERT_NAME_SIMPLE_DISPLAY_TYPE = 4;
    const uint CERT_NAME_RDN_TYPE = 2;

    static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2
        = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    // ---- trust configuration ----

    static readonly string StagingDirSddl = "O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)";
    static readonly string StagedFileSddl = "O:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)";

    /// <summary>
    /// Compared against the signer certificate's simple display name with List.Contains, so the
    /// match is exact and case-sensitive.
    /// </summary>
    public static List<string> AllowedPublishers
        = new List<string> { "zenveZa Brands, Inc." };
    /// <summary>
    /// Null until CreateSessionStaging succeeds; Install fails with "staging-failed" while it is
    /// null.
    /// </summary>
    public static string StagingRoot;
    /// <summary>
    /// Opened with FILE_SHARE_READ only, so while this handle is open, other opens of the staging
    /// directory that ask for write or delete access fail.
    /// </summary>
    static SafeFileHandle _stagingPin;

    // ---- native declarations ----

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct BY_HANDLE_FILE_INFORMATION {
        /// <summary>
        /// Each FILETIME is split into low/high uints, so with Pack = 4 the struct is 13 uints, 52
        /// bytes, matching the native layout.
        /// </summary>
        public uint dwFileAttributes, ftCreationTimeLow, ftCreationTimeHigh;
        public uint ftLastAccessTimeLow, ftLastAccessTimeHigh;
        public uint ftLastWriteTimeLow, ftLastWriteTimeHigh;
        public uint dwVolumeSerialNumber, nFileSizeHigh, nFileSizeLow;
        public uint nNumberOfLinks, nFileIndexHigh, nFileIndexLow;
    }

    struct CRYPT_PROVIDER_CERT {
        /// <summary>
        /// Only the leading fields are declared; ReadSigner needs just pCert from the start of the
        /// native structure.
        /// </summary>
        public uint cbStruct;
        public IntPtr pCert;
    }

    struct SECURITY_ATTRIBUTES {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public int bInheritHandle;
    }

    struct WINTRUST_DATA {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        /// <summary>
        /// Points to an unmanaged WINTRUST_FILE_INFO when dwUnionChoice is WTD_CHOICE_FILE.
        /// </summary>
        public IntPtr pUnion;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    struct WINTRUST_FILE_INFO {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        /// <summary>
        /// When set, WinVerifyTrust reads the file through this handle rather than opening the path
        /// again.
        /// </summary>
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// The descriptor comes back in LocalAlloc memory; both callers release it with LocalFree in a
    /// finally block.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
        string sddl, uint sddlRevision, out IntPtr sd, out int sdSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr LocalFree(IntPtr h);

    /// <summary>
    /// This overload passes a security descriptor with a new file; the IntPtr overload below passes
    /// a null pointer for none.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFileW(string path, uint access, uint share,
        ref SECURITY_ATTRIBUTES sa, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFileW(string path, uint access, uint share,
        IntPtr sa, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateDirectoryW(string path, ref SECURITY_ATTRIBUTES sa);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint GetFileType(SafeFileHandle h);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle h,
        out BY_HANDLE_FILE_INFORMATION info);

    /// <summary>
    /// Method 0 is FILE_BEGIN; every call here rewinds to offset 0 and discards the new position.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetFilePointerEx(SafeFileHandle h, long distance,
        IntPtr newPointer, uint method);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ReadFile(SafeFileHandle h, byte[] buf, uint toRead,
        out uint read, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool WriteFile(SafeFileHandle h, byte[] buf, uint toWrite,
        out uint written, IntPtr overlapped);

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WINTRUST_DATA data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provData,
        uint idxSigner, bool fCounterSigner, uint idxCounterSigner);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern IntPtr WTHelperGetProvCertFromChain(IntPtr sgnr, uint idxCert);

    /// <summary>
    /// With a null buffer it returns the needed length in characters, including the terminating
    /// null.
    /// </summary>
    [DllImport("crypt32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern uint CertGetNameStringW(IntPtr cert, uint type, uint flags,
        IntPtr typePara, StringBuilder name, uint cchName);

    // ---- staging root bootstrap ----

    // Creates and pins this run's staging directory, then removes the
    // directories left behind by earlier runs. If the directory cannot be
    // created, StagingRoot stays unset and Install() refuses to stage.
    public static void SweepAtStartup() {
        // Any exception is swallowed. If creation throws, StagingRoot stays null; if only the
        // sweep throws, StagingRoot is set and some old directories may remain.
        try {
            StagingRoot = CreateSessionStaging();
            SweepStaleSessions();
        } catch {
        }
    }

    static string CreateSessionStaging() {
        string programData = Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData);
        string parent = Path.Combine(programData, "zenveZa Software Center", "staging");
        Directory.CreateDirectory(parent);
        IntPtr sdPtr;
        int sdSize;
        // Owner and group Administrators; a protected DACL granting full access only to SYSTEM and
        // Administrators, inherited by files and subdirectories.
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                StagingDirSddl, SDDL_REVISION_1, out sdPtr, out sdSize))
            throw new InvalidOperationException(
                "could not build the staging security descriptor: "
                + Marshal.GetLastWin32Error());
        // The finally frees sdPtr on every exit, including the throws inside the loop.
        try {
            var sa = new SECURITY_ATTRIBUTES {
                nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)),
                lpSecurityDescriptor = sdPtr, bInheritHandle = 0 };
            // An existing directory with the same name is skipped and a
            // fresh GUID is tried.
            for (int attempt = 0; attempt < 5; attempt++) {
                string path = Path.Combine(parent, Guid.NewGuid().ToString("N"));
                // The descriptor is applied at creation, so the directory never carries the
                // parent's inherited ACL. Any error other than ERROR_ALREADY_EXISTS aborts every
                // remaining attempt.
                if (!CreateDirectoryW(path, ref sa)) {
                    int err = Marshal.GetLastWin32Error();
                    if (err != ERROR_ALREADY_EXISTS)
                        throw new InvalidOperationException(
                            "CreateDirectory failed with " + err);
                    continue;
                }
                // Keep a handle open on the new directory for the rest of the run.
                SafeFileHandle pin = CreateFileW(path, GENERIC_READ, FILE_SHARE_READ,
                    IntPtr.Zero, OPEN_EXISTING,
                    FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
                // Rejects the directory if the pin failed, if its owner is not Administrators or
                // SYSTEM, or if it already has entries. A new directory should have none. The
                // rejected directory is deleted and a new name is tried; after five failures the
                // method throws.
                if (pin.IsInvalid || !OwnerIsTrusted(path)
                    || Directory.GetFileSystemEntries(path).Length > 0) {
                    if (!pin.IsInvalid) pin.Dispose();
                    try { Directory.Delete(path, true); } catch {}
                    continue;
                }
                // Only the accepted directory's handle is kept; rejected pins were disposed above.
                _stagingPin = pin;
                return path;
            }
            throw new InvalidOperationException(
                "could not create a trusted staging directory");
        } finally {
            LocalFree(sdPtr);
        }
    }

    static bool OwnerIsTrusted(string path) {
        // Reads only the owner section. A null owner, or any owner other than
        // BUILTIN\Administrators or LocalSystem, returns false.
        var sid = Directory.GetAccessControl(path,
            System.Security.AccessControl.AccessControlSections.Owner)
            .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        return sid != null
            && (sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                || sid.IsWellKnown(WellKnownSidType.LocalSystemSid));
    }

    // Removes every staging directory except this run's own.
    static void SweepStaleSessions() {
        // GetDirectoryName yields the parent staging folder that CreateSessionStaging used, e.g.
        // …\zenveZa Software Center\staging.
        string parent = Path.GetDirectoryName(StagingRoot);
        if (parent == null) return;
        foreach (string d in Directory.GetDirectories(parent)) {
            // Windows paths are case-insensitive, so the current directory is matched ignoring
            // case.
            if (string.Equals(d, StagingRoot, StringComparison.OrdinalIgnoreCase))
                continue;
            // A directory that can't be removed, such as one another process holds open, is
            // silently left in place.
            try { Directory.Delete(d, true); } catch {}
        }
    }

    // ---- the signed installer path ----

    public static InstallOutcome Install(string pkg,
        Action<Dictionary<string, object>> emit) {
        // Each phase reports a fraction from 0 to 1 with a label through the caller's emit
        // callback.
        Action<double, string> progress = (pct, phase) => emit(
            new Dictionary<string, object> { { "progress", pct }, { "phase", phase } });
        var outcome = new InstallOutcome();

        // A non-null stagedPath tells the finally block to delete that file.
        string stagedPath = null;
        // open the handle first, then verify the handle that gets copied
        SafeFileHandle handle = null;
        try {
            string shapeError = ValidatePathShape(pkg);
            if (shapeError != null)
                return Fail(outcome, "pkg-invalid-path", shapeError);
            progress(0.02, "Opening the installer…");
            // FILE_SHARE_READ keeps other processes from opening the package for writing while it
            // is held, so the bytes that are verified are the bytes copied. A writer that already
            // has the file open makes this call fail.
            handle = CreateFileW(pkg, GENERIC_READ, FILE_SHARE_READ, IntPtr.Zero,
                OPEN_EXISTING, FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
            if (handle.IsInvalid) {
                // The error is read before anything else can overwrite it. Setting handle to null
                // makes the finally block skip the invalid handle.
                int gle = Marshal.GetLastWin32Error();
                handle = null;
                return Fail(outcome,
                    (gle == ERROR_FILE_NOT_FOUND || gle == ERROR_PATH_NOT_FOUND)
                        ? "pkg-not-found" : "pkg-unreadable",
                    "CreateFile failed with " + gle);
            }
            BY_HANDLE_FILE_INFORMATION info;
            if (!GetFileInformationByHandle(handle, out info))
                return Fail(outcome, "pkg-unreadable",
                    "GetFileInformationByHandle failed with " + Marshal.GetLastWin32Error());
            if ((info.dwFileAttributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0)
                return Fail(outcome, "pkg-invalid-path", "path is a reparse point");
            if ((info.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0)
                return Fail(outcome, "pkg-invalid-path", "path is a directory");
            // Rejects handles that are not disk files, such as pipes or character devices.
            if (GetFileType(handle) != FILE_TYPE_DISK)
                return Fail(outcome, "pkg-invalid-path", "handle is not a disk file");
            // Example: high 1 and low 0x10 give 4294967312 bytes. CopyToStaged compares its copied
            // count with this value.
            long size = ((long)info.nFileSizeHigh << 32) | info.nFileSizeLow;

            // ---- WinVerifyTrust on that handle ----
            progress(0.05, "Verifying the signature…");
            string publisher, subject;
            int trust = VerifyHandle(handle, pkg, out publisher, out subject);
            if (trust != 0)
                return Fail(outcome, "not-signed",
                    "WinVerifyTrust returned 0x" + trust.ToString("x8"));
            // A null publisher means the signer's name couldn't be read, and that fails like an
            // unlisted name.
            if (publisher == null || !AllowedPublishers.Contains(publisher))
                return Fail(outcome, "untrusted-publisher",
                    "signer \"" + (publisher ?? "<unknown>") + "\" is not allow-listed");

            // ---- copy to a private staging dir ----
            progress(0.1, "Staging the installer…");
            // StagingRoot was created and pinned at startup; without it, refuse.
            if (StagingRoot == null)
                return Fail(outcome, "staging-failed",
                    "no trusted staging directory was created at startup");
            stagedPath = Path.Combine(StagingRoot, Guid.NewGuid().ToString("N") + ".exe");
            string copyError = CopyToStaged(handle, stagedPath, size);
            if (copyError != null) {
                // With stagedPath cleared, the finally block leaves the staged path alone.
                stagedPath = null;
                return Fail(outcome, "staging-failed", copyError);
            }

            // ---- silent flags from the staged copy's markers ----
            string[] silentArgs = SilentArgsFor(stagedPath);
            if (silentArgs == null)
                return Fail(outcome, "unrecognised-installer",
                    "staged copy matched neither the Inno nor the NSIS marker");

            progress(0.2, "Installing…");
            // Blocks until the installer exits; only exit code 0 counts as success.
            int exitCode = RunStaged(stagedPath, silentArgs);
            if (exitCode != 0)
                return Fail(outcome, "installer-failed", "installer exited " + exitCode);

            outcome.Ok = true;
            return outcome;
        } catch (Exception e) {
            // Any exception from any phase, including the launch, is reported as "staging-failed".
            return Fail(outcome, "staging-failed", e.GetType().Name + ": " + e.Message);
        } finally {
            // The source handle stays open, and so write-locked, until the installer has finished.
            if (handle != null) handle.Dispose();
            if (stagedPath != null) {
                // delete the binary we executed
                try { File.Delete(stagedPath); } catch {}
            }
        }
    }

    /// <summary>
    /// Mutates and returns the same outcome object, so callers can write return Fail(...).
    /// </summary>
    static InstallOutcome Fail(InstallOutcome o, string code, string error) {
        o.Ok = false;
        o.Code = code;
        o.Error = error;
        return o;
    }

    // Lexical shape check for the package path: no control characters,
    // a local drive-letter path, and an .exe extension.
    static string ValidatePathShape(string pkg) {
        if (string.IsNullOrEmpty(pkg)) return "empty path";
        // Rejects any character below 32, including tab, CR and LF.
        foreach (char c in pkg)
            if (c < 32) return "path contains control characters";
        // "C:\dir\setup.exe" passes. "\\server\share\a.exe" fails on the first character and
        // "C:a.exe" on the third.
        if (pkg.Length < 3 || !((pkg[0] >= 'A' && pkg[0] <= 'Z') || (pkg[0] >= 'a' && pkg[0] <= 'z'))
            || pkg[1] != ':' || (pkg[2] != '\\' && pkg[2] != '/'))
            return "path must be a local drive-letter path";
        // The check ignores case, so "SETUP.EXE" passes.
        if (!pkg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return "path is not an .exe";
        return null;
    }

    internal static int VerifyHandle(SafeFileHandle handle, string displayPath,
        out string publisher, out string subject) {
        publisher = null;
        subject = null;
        // Rewinds the shared handle so WinVerifyTrust reads from the start, whatever a caller read
        // before.
        SetFilePointerEx(handle, 0, IntPtr.Zero, 0);
        var fileInfo = new WINTRUST_FILE_INFO {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
            pcwszFilePath = Marshal.StringToHGlobalUni(displayPath),
            hFile = handle.DangerousGetHandle(),
            pgKnownSubject = IntPtr.Zero };
        // pUnion is a pointer, so the struct is copied to unmanaged memory; both allocations are
        // freed in the finally.
        IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
        Marshal.StructureToPtr(fileInfo, pFileInfo, false);
        var trustData = new WINTRUST_DATA {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
            dwUnionChoice = WTD_CHOICE_FILE,
            pUnion = pFileInfo,
            dwStateAction = WTD_STATEACTION_VERIFY,
            dwProvFlags = WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT };   // a revoked signer fails
        // No UI, revocation checked for the whole chain except the root, and state kept open so
        // the signer can be read afterwards.
        int result;
        try {
            // A window handle of -1 (INVALID_HANDLE_VALUE) tells WinVerifyTrust there is no
            // interactive user.
            result = WinVerifyTrust(new IntPtr(-1), WINTRUST_ACTION_GENERIC_VERIFY_V2, ref trustData);
            // The signer must be read before the CLOSE call below, which releases hWVTStateData.
            if (result == 0)
                ReadSigner(trustData.hWVTStateData, out publisher, out subject);
            // The CLOSE call runs whether or not verification succeeded, so the state
            // WinVerifyTrust allocated is released; its return value is ignored.
            trustData.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(new IntPtr(-1), WINTRUST_ACTION_GENERIC_VERIFY_V2, ref trustData);
            return result;
        } finally {
            Marshal.FreeHGlobal(fileInfo.pcwszFilePath);
            Marshal.FreeHGlobal(pFileInfo);
            // Leaves the handle at offset 0 for the next reader.
            SetFilePointerEx(handle, 0, IntPtr.Zero, 0);
        }
    }

    /// <summary>
    /// Walks state data to provider data, then to signer 0 (not a countersigner), then to that
    /// signer's certificate 0. Any missing link leaves both outputs null.
    /// </summary>
    static void ReadSigner(IntPtr stateData, out string publisher, out string subject) {
        publisher = null;
        subject = null;
        if (stateData == IntPtr.Zero) return;
        IntPtr provData = WTHelperProvDataFromStateData(stateData);
        if (provData == IntPtr.Zero) return;
        IntPtr signer = WTHelperGetProvSignerFromChain(provData, 0, false, 0);
        if (signer == IntPtr.Zero) return;
        IntPtr certCtx = WTHelperGetProvCertFromChain(signer, 0);
        if (certCtx == IntPtr.Zero) return;
        var ctx = (CRYPT_PROVIDER_CERT)Marshal.PtrToStructure(certCtx, typeof(CRYPT_PROVIDER_CERT));
        if (ctx.pCert == IntPtr.Zero) return;
        // publisher is the simple display name checked against AllowedPublishers; subject is the
        // full RDN string.
        publisher = CertName(ctx.pCert, CERT_NAME_SIMPLE_DISPLAY_TYPE);
        subject = CertName(ctx.pCert, CERT_NAME_RDN_TYPE);
    }

    static string CertName(IntPtr cert, uint type) {
        uint len = CertGetNameStringW(cert, type, 0, IntPtr.Zero, null, 0);
        // A length of 1 covers only the terminator, meaning an empty name, so null is returned; a
        // 4-character name yields 5.
        if (len <= 1) return null;
        var sb = new StringBuilder((int)len);
        if (CertGetNameStringW(cert, type, 0, IntPtr.Zero, sb, len) == 0) return null;
        return sb.ToString();
    }

    // Handle-to-handle copy: read the opened handle, write to the staged
    // path. No second pathname resolution.
    static string CopyToStaged(SafeFileHandle source, string dest, long bytes) {
        // Fails if the staging directory disappeared after startup.
        if (!Directory.Exists(StagingRoot))
            return "staging directory is missing: " + StagingRoot;
        IntPtr sdPtr;
        int sdSize;
        // Owner Administrators with a protected DACL giving full access to SYSTEM and
        // Administrators only, so the file does not inherit entries from the directory.
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                StagedFileSddl, SDDL_REVISION_1, out sdPtr, out sdSize))
            return "could not build the staged-file security descriptor: "
                + Marshal.GetLastWin32Error();
        SafeFileHandle dst;
        try {
            var sa = new SECURITY_ATTRIBUTES {
                nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)),
                lpSecurityDescriptor = sdPtr, bInheritHandle = 0 };
            // Share mode 0 blocks other opens while writing. CREATE_NEW fails if the name already
            // exists, so an existing file is never overwritten.
            dst = CreateFileW(dest, GENERIC_WRITE, 0, ref sa, CREATE_NEW,
                FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
        } finally {
            LocalFree(sdPtr);
        }
        if (dst.IsInvalid)
            return "CreateFile(CREATE_NEW) on the staged path failed with "
                + Marshal.GetLastWin32Error();
        // The using block closes the staged file on every return below, so the installer can open
        // it later.
        using (dst) {
            if (!SetFilePointerEx(source, 0, IntPtr.Zero, 0))
                return "could not rewind the source handle: "
                    + Marshal.GetLastWin32Error();
            // 4 * 1024 * 1024 = 4194304 bytes per read.
            var buf = new byte[4 * 1024 * 1024];
            long copied = 0;
            while (true) {
                uint read;
                if (!ReadFile(source, buf, (uint)buf.Length, out read, IntPtr.Zero))
                    return "ReadFile failed with " + Marshal.GetLastWin32Error();
                // A successful read of zero bytes marks end of file.
                if (read == 0) break;
                uint written;
                // A partial write is treated as failure.
                if (!WriteFile(dst, buf, read, out written, IntPtr.Zero) || written != read)
                    return "WriteFile failed with " + Marshal.GetLastWin32Error();
                copied += read;
            }
            // Any mismatch with the size taken from the handle before verification fails the copy.
            if (copied != bytes)
                return "short copy: " + copied + " of " + bytes + " bytes";
        }
        return null;
    }

    // installer-kind detection is by marker strings inside the staged copy,
    // never by filename
    static string[] SilentArgsFor(string staged) {
        string text;
        using (var fs = File.OpenRead(staged)) {
            // Reads at most the first 4 MiB, or the whole file when it is smaller; one Read may
            // return fewer bytes, so n is used.
            var buf = new byte[Math.Min(4 * 1024 * 1024L, fs.Length)];
            int n = fs.Read(buf, 0, buf.Length);
            // Code page 28591 (ISO-8859-1) maps each byte to one char, so ASCII markers survive in
            // binary data.
            text = Encoding.GetEncoding(28591).GetString(buf, 0, n);
        }
        // Inno is tested first, so a file containing both markers gets the Inno flags.
        if (text.Contains("Inno Setup"))
            return new[] { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART" };
        if (text.Contains("Nullsoft.NSIS.exehead"))
            return new[] { "/S" };
        return null;
    }

    // The child runs with its working directory inside the staging directory.
    static int RunStaged(string staged, string[] args) {
        // The arguments are joined with spaces without quoting; none of the fixed flags contains a
        // space. With UseShellExecute false the executable is started directly.
        var psi = new ProcessStartInfo(staged, string.Join(" ", args)) {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = StagingRoot };
        using (var p = Process.Start(psi)) {
            // Waits with no timeout, so a hung installer blocks Install indefinitely.
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
