using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Web.Script.Serialization;

// The Windows install worker. One elevated process, one named pipe, line-delimited JSON.
//
// - The worker binds a pipe whose ACL admits SYSTEM, Administrators, the worker's own user
//   and the consented caller, plus a low mandatory label.
// - It dies with its host, and installs are serialised by its install lock.
namespace zenveza.softwarecenter.install_worker
{
    static class InstallWorker
    {
        const int PipeInstances = 32;
        const int HeartbeatMs = 15000;

        static string _pipeName;

        static string _identifier;

        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;     // numbers are written the same under any locale

        // Installs are serial: one payload at a time across every connection. Acquired *before*
        // a payload is handed to staging and held until it finishes; a second install arriving
        // meanwhile is told it is queued. A SemaphoreSlim, not a Mutex, so the queued request
        // can heartbeat while it waits.
        static readonly SemaphoreSlim _installLock = new SemaphoreSlim(1, 1);
        static volatile bool _shuttingDown = false;

        static int _parentPid = 0;

        static long _parentStart = 0;

        static bool _elevate = false;

        static int Main(string[] args)
        {
            // The baked worker config decides the pipe name and the publishers this process
            // trusts; refuse to run unconfigured.
            try { WorkerConfig.Apply(); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 2; }
            _identifier = WorkerConfig.Identifier;
            _pipeName = WorkerConfig.PipeName;

            if (!CheckArgumentPolicy(args)) return ParentWatch.ExitBadArgs;   // a prod build must not have its identity or rules overridden at runtime

            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--elevate": _elevate = true; break;
                    case "--parent-pid":   _parentPid   = int.Parse(args[++i]); break;
                    case "--parent-start": _parentStart = long.Parse(args[++i]); break;
                    case "--caller-sid":   CallerVerification.ExpectedUserSid = args[++i]; break;
                }
            }

            // The host spawns `--elevate`: print the identity line and hand off to the
            // elevation stub, returning its exit code.
            if (_elevate)
            {
                Console.WriteLine("[elevate] worker " + WorkerConfig.Variant + " " + WorkerConfig.Version);
                return ParentWatch.ElevateSelf(args);
            }

            // Refuse to run unparented: an orphaned install worker has no legitimate caller.
            if (_parentPid <= 0 || _parentStart == 0 || CallerVerification.ExpectedUserSid == null)
                return ParentWatch.ExitBadArgs;
            int attachError;
            if (!ParentWatch.Attach(_parentPid, _parentStart, OnParentExit, out attachError))
                return attachError;

            // A previous worker that died mid-install may have left a payload behind.
            PayloadStaging.SweepAtStartup();

            // Each instance creates the same pipe name: Windows hands
            // each incoming connection to exactly one waiting instance.
            // This is what makes a second client connect immediately instead of becoming
            // the only client and waiting on a pipe nobody serves.
            for (int i = 0; i < PipeInstances; i++)
            {
                Thread t = new Thread(ServeInstance);
                t.IsBackground = true;
                t.Start();
            }

            Thread.Sleep(Timeout.Infinite);   // the listener threads serve; this one waits out the worker's life
            return 0;
        }

        // The parent is gone: refuse new installs, let a running one finish, then exit.
        static void OnParentExit()
        {
            _shuttingDown = true;
            _installLock.Wait();
            Environment.Exit(0);
        }

        static string Sddl()
        {
            string mine   = WindowsIdentity.GetCurrent().User.Value;
            string caller = CallerVerification.ExpectedUserSid;
            string s = "D:(A;;FA;;;SY)(A;;FA;;;BA)(A;;0x12019f;;;" + mine + ")";
            if (caller != mine) s += "(A;;0x12019b;;;" + caller + ")";
            return s + "S:(ML;;NW;;;LW)";   // a low mandatory label, so callers below high integrity can still connect
        }

        static SECURITY_ATTRIBUTES BuildSecurityAttributes(out IntPtr sd)
        {
            sd = IntPtr.Zero;
            var sddl = Sddl();
            SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
            sa.nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES));
            sa.bInheritHandle = 0;
            int sdSize;
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, SDDL_REVISION_1, out sd, out sdSize))
                throw new InvalidOperationException("ConvertStringSecurityDescriptorToSecurityDescriptor failed: " + Marshal.GetLastWin32Error() + " for SDDL: " + sddl);
            sa.lpSecurityDescriptor = sd;
            return sa;
        }

        // One instance of the pipe, served for as many frames as the client sends.
        static void ServeInstance()
        {
            IntPtr sd;
            var sa = BuildSecurityAttributes(out sd);
            SafePipeHandle handle;
            try { handle = CreateNamedPipe(@"\\.\pipe\" + _pipeName, PIPE_ACCESS_DUPLEX, PIPE_REJECT_REMOTE_CLIENTS, PipeInstances, 4096, 4096, 0, ref sa); }
            finally { if (sd != IntPtr.Zero) LocalFree(sd); }
            if (handle.IsInvalid) return;

            while (true)
            {
                try
                {
                    bool connected = ConnectNamedPipe(handle, IntPtr.Zero);
                    if (!connected && Marshal.GetLastWin32Error() != ERROR_PIPE_CONNECTED) continue;

                    string line;
                    CallerOutcome caller = null;   // established on the first frame, reused for the rest of the connection
                    while ((line = ReadLineRaw(handle)) != null)
                    {
                        if (caller == null)
                        {
                            caller = CallerVerification.Verify(handle);
                            if (!caller.Trusted)
                            {
                                WriteJsonLine(handle, "{\"ok\":false,\"code\":" + JsonString(caller.Code) + ",\"error\":" + JsonString(caller.Reason) + "}");
                                break;   // say no, then hang up: the helper never serves an untrusted caller
                            }
                        }
                        HandleLine(handle, line);
                    }
                }
                catch { /* do not crash the elevated worker over one bad client */ }
                finally { DisconnectNamedPipe(handle); }
            }
        }

        static void HandleLine(SafePipeHandle handle, string line)
        {
            Dictionary<string, object> request = null;
            try
            {
                request = Json.Deserialize<Dictionary<string, object>>(line);
            }
            catch { /* decodable-gated below */ }

            if (request == null)
            {
                WriteJsonLine(handle, "{\"ok\":false,\"code\":\"malformed-request\",\"error\":\"line was not decodable JSON\"}");
                return;
            }

            object actionValue;
            request.TryGetValue("action", out actionValue);
            string action = actionValue as string;
            switch (action)
            {
                case "hello":
                    WriteJsonLine(handle, "{\"ok\":true,\"identifier\":" + JsonString(_identifier) + "}");
                    break;
                case "install":
                    HandleInstall(handle, request);
                    break;
                default:
                    WriteJsonLine(handle, "{\"ok\":false,\"code\":\"unknown-action\",\"error\":" + JsonString("unrecognised action: " + (action ?? "<none>")) + "}");
                    break;
            }
        }

        // Runs one install, serialised across every connection by the install lock. Progress
        // updates are streamed back as they come; the last line is the outcome (`ok`, plus
        // `code` / `error` on failure).
        static void HandleInstall(SafePipeHandle handle, Dictionary<string, object> req)
        {
            object pkgValue;
            req.TryGetValue("pkg", out pkgValue);
            string pkg = pkgValue as string;
            if (string.IsNullOrEmpty(pkg))
            {
                WriteJsonLine(handle, "{\"ok\":false,\"code\":\"missing-parameter\",\"error\":\"install request without pkg\"}");
                return;
            }

            if (_shuttingDown)
            {
                WriteJsonLine(handle, "{\"ok\":false,\"code\":\"worker-exiting\",\"error\":\"the worker's parent has exited\"}");
                return;
            }

            EnterInstallLock(handle);
            InstallOutcome outcome;
            try
            {
                outcome = PayloadStaging.Install(pkg, delegate(Dictionary<string, object> update) { WriteJsonLine(handle, JsonObject(update)); });
            }
            finally
            {
                _installLock.Release();
            }

            StringBuilder reply = new StringBuilder("{\"ok\":");
            reply.Append(outcome.Ok ? "true" : "false");
            if (!outcome.Ok)
            {
                reply.Append(",\"code\":").Append(JsonString(outcome.Code));
                reply.Append(",\"error\":").Append(JsonString(outcome.Error));
            }
            WriteJsonLine(handle, reply.Append('}').ToString());
        }

        // Blocks until this install is the one running: until then, announces itself as queued
        // and repeats that line every heartbeat so the caller sees the wait is alive.
        static void EnterInstallLock(SafePipeHandle handle)
        {
            if (_installLock.Wait(0)) return;   // uncontended: acquired straight away, no queued line
            WriteQueuedLine(handle);
            while (!_installLock.Wait(HeartbeatMs)) WriteQueuedLine(handle);
        }

        static void WriteQueuedLine(SafePipeHandle handle)
        {
            WriteJsonLine(handle, "{\"progress\":0,\"phase\":\"Waiting for another install to finish\\u2026\",\"queued\":true}");
        }

        // Serialises one progress update; numbers use the invariant culture.
        static string JsonObject(Dictionary<string, object> fields)
        {
            StringBuilder sb = new StringBuilder("{");
            bool first = true;
            foreach (KeyValuePair<string, object> kv in fields)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonString(kv.Key)).Append(':').Append(JsonValue(kv.Value));
            }
            return sb.Append('}').ToString();
        }

        static string JsonValue(object v)
        {
            if (v == null) return "null";
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is string) return JsonString((string)v);
            if (v is double) return ((double)v).ToString("0.###", Invariant);
            return Convert.ToString(v, Invariant);
        }

        static void WriteJsonLine(SafePipeHandle handle, string json)
        {
            WriteAll(handle, Encoding.UTF8.GetBytes(json + "\n"));
            FlushFileBuffers(handle);
        }

        static string ReadLineRaw(SafePipeHandle handle)
        {
            var bytes = new List<byte>();
            byte[] b = new byte[1];
            while (true)
            {
                uint read;
                if (!ReadFile(handle, b, 1, out read, IntPtr.Zero) || read == 0)
                    return bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
                if (b[0] == 10) return Encoding.UTF8.GetString(bytes.ToArray());
                bytes.Add(b[0]);
            }
        }

        static void WriteAll(SafePipeHandle handle, byte[] data)
        {
            uint written;
            WriteFile(handle, data, (uint)data.Length, out written, IntPtr.Zero);
        }

        static string JsonString(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"':  sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append("\"").ToString();
        }

        // --- Win32 ---

        [StructLayout(LayoutKind.Sequential)]
        struct SECURITY_ATTRIBUTES { public int nLength; public IntPtr lpSecurityDescriptor; public int bInheritHandle; }

        const uint PIPE_ACCESS_DUPLEX = 0x00000003;
        const uint PIPE_TYPE_BYTE = 0x00000000;
        const uint PIPE_READMODE_BYTE = 0x00000000;
        const uint PIPE_WAIT = 0x00000000;
        const uint PIPE_REJECT_REMOTE_CLIENTS = 0x00000008;
        const int ERROR_PIPE_CONNECTED = 535;
        const uint SDDL_REVISION_1 = 1;

        const string Advapi32 = "advapi32.dll", Kernel32 = "kernel32.dll";

        [DllImport(Advapi32, SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, uint sddlRevision, out IntPtr sd, out int sdSize);
        [DllImport(Kernel32, SetLastError = true)]
        static extern IntPtr LocalFree(IntPtr h);
        [DllImport(Kernel32, SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafePipeHandle CreateNamedPipe(string name, uint openMode, uint pipeMode, uint maxInstances, uint outBuf, uint inBuf, uint defaultTimeout, ref SECURITY_ATTRIBUTES sa);
        [DllImport(Kernel32, SetLastError = true)]
        static extern bool ConnectNamedPipe(SafePipeHandle h, IntPtr overlapped);
        [DllImport(Kernel32, SetLastError = true)]
        static extern bool DisconnectNamedPipe(SafePipeHandle h);

        [DllImport(Kernel32, SetLastError = true)]
        static extern bool ReadFile(SafePipeHandle h, byte[] buf, uint toRead, out uint read, IntPtr overlapped);
        [DllImport(Kernel32, SetLastError = true)]
        static extern bool WriteFile(SafePipeHandle h, byte[] buf, uint toWrite, out uint written, IntPtr overlapped);
        [DllImport(Kernel32, SetLastError = true)]
        static extern bool FlushFileBuffers(SafePipeHandle h);

        /// <summary>A prod build accepts only the spawn-contract flags; any other flag is
        ///     reported and refused, so its identity and rules cannot be overridden.</summary>
        static bool CheckArgumentPolicy(string[] args)
        {
            if (!WorkerConfig.IsProd) return true;
            bool ok = true;
            foreach (string arg in args)
            {
                if (arg.StartsWith("--") && Array.IndexOf(ProdAllowedArgs, arg) < 0)
                {
                    Console.WriteLine("[config] refusing argument \"" + arg + "\": this is a prod build, and its identity and security rules are baked in");
                    ok = false;
                }
            }
            return ok;
        }

        // The flags the host passes when it spawns the worker; a prod build accepts exactly these.
        static readonly string[] ProdAllowedArgs = new string[] { "--elevate", "--parent-pid", "--parent-start", "--caller-sid" };
    }

    /// <summary>
    /// The worker's baked configuration: the variant, the identity and trust rules, and the
    /// pipe the host connects to.
    /// </summary>
    static class WorkerConfig
    {
        public static bool IsProd { get { return Variant == "prod"; } }

        public static string Variant      = "dev";
        public static string Identifier   = "com.zenvezabrands.software-center.install-worker.dev";
        public static string Version      = "0.0.0-unbuilt";
        public static string PipeName     = "zenveza-swc-install-worker-dev";

        /// <summary>Decodes the base64-packed config this binary was built with and feeds it
        /// to the identity, the pipe name, and the caller and payload trust rules.</summary>
        public static void Apply()
        {
            var payloadBase64 = GeneratedWorkerConfig.Base64;

            Dictionary<string, object> config;
            try
            {
                var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payloadBase64));
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                config = serializer.Deserialize<Dictionary<string, object>>(json);
            }
            catch (Exception e)
            { throw new InvalidOperationException("the baked worker config could not be decoded (" + e.Message + ") — rebuild with `yarn helper:win:build:<variant>`"); }

            Variant    = Str(config, "variant")    ?? Variant;
            Identifier = Str(config, "identifier") ?? Identifier;
            Version    = Str(config, "version")    ?? Version;
            PipeName   = Str(config, "pipeName")   ?? PipeName;

            CallerVerification.Rule = Str(config, "callerRule") ?? CallerVerification.Rule;
            foreach (string publisher in List(config, "callerPublishers"))
                CallerVerification.AllowedPublishers.Add(publisher);
            var payload = List(config, "payloadPublishers");
            if (payload.Count > 0) PayloadStaging.AllowedPublishers = payload;
        }

        static string Str(Dictionary<string, object> config, string key)
        {
            object value;
            if (!config.TryGetValue(key, out value)) return null;
            string s = value as string;
            return string.IsNullOrEmpty(s) ? null : s;
        }

        static List<string> List(Dictionary<string, object> config, string key)
        {
            var list = new List<string>();
            object value;
            if (!config.TryGetValue(key, out value)) return list;
            var enumerable = value as System.Collections.IEnumerable;
            if (enumerable == null) return list;
            foreach (object element in enumerable) { string s = element as string; if (!string.IsNullOrEmpty(s)) list.Add(s); }
            return list;
        }
    }

    sealed class InstallOutcome { public bool Ok; public string Code; public string Error; }
}
