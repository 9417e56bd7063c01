extern alias worker;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace InstallWorker.Tests
{
    public class InstallTests
    {
        // A test installer: a small .NET program that Mono runs when the worker starts it. It
        // logs its arguments, folder and own path, and fails or takes its time when built so.
        const string InstallerSource = @"
using System; using System.IO;
static class Installer {
    static int Main(string[] args) {
        string log = Environment.GetEnvironmentVariable(""INSTALLER_LOG"");
        File.AppendAllText(log, string.Join("" "", args) + ""|"" + Environment.CurrentDirectory + ""|"" + typeof(Installer).Assembly.Location + ""\n"");
#if SLOW
        System.Threading.Thread.Sleep(3000);
        File.AppendAllText(log, ""slow installer done\n"");
#endif
#if FAILING
        return 3;
#else
        return 0;
#endif
    } }";

        static readonly string Log = Path.Combine(Signing.Dir, "installs.log");
        static readonly string StagingParent = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "zenveZa Software Center", "staging");

        static string Installer(string name, string marker, string publisher, string define = null)
        {
            string source = Signing.Source("Installer.cs", InstallerSource);
            string attribute = Signing.Source(name + ".Marker.cs", "[assembly: System.Reflection.AssemblyDescription(\"" + marker + "\")]");
            string built = define == null ? Signing.Compile(name + ".unsigned.exe", source, attribute)
                : Signing.Compile(name + ".unsigned.exe", source, attribute, "-define:" + define);
            return publisher == null ? built : Signing.Sign(publisher, built, name + ".exe");
        }

        static string Request(string path)
        {
            return "{\"action\":\"install\",\"pkg\":\"C:" + path.Replace("/", "\\\\") + "\"}";
        }

        static readonly string Host = Signing.Sign(Signing.Publisher, Worker.HostExe, "host.exe");
        static readonly string[] Progress =
        {
            "{\"progress\":0.02,\"phase\":\"Opening the installer…\"}",
            "{\"progress\":0.05,\"phase\":\"Verifying the signature…\"}",
            "{\"progress\":0.1,\"phase\":\"Staging the installer…\"}",
            "{\"progress\":0.2,\"phase\":\"Installing…\"}",
        };

        static System.Collections.Generic.Dictionary<string, string> Env()
        {
            File.Delete(Log);
            var env = new System.Collections.Generic.Dictionary<string, string>(Signing.Env);
            env["INSTALLER_LOG"] = Log;
            return env;
        }

        [Fact]
        public void InstallsASignedInstallerSilentlyFromStaging()
        {
            string setup = Installer("inno", "Inno Setup", worker::PayloadStaging.AllowedPublishers[0]);
            using (new ElevatedWorker(Env()))
            {
                Assert.Equal(Progress.Concat(new[] { "{\"ok\":true}" }), Worker.Send(Host, Request(setup)));
                string[] ran = File.ReadAllText(Log).TrimEnd('\n').Split('|');
                Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", ran[0]);
                Assert.Equal(StagingParent, Path.GetDirectoryName(ran[1]));
                Assert.Equal(ran[1], Path.GetDirectoryName(ran[2]));
                Assert.False(File.Exists(ran[2]), "the staged copy was left behind");
            }
        }

        [Fact]
        public void RefusesWhatItMustNotRun()
        {
            string publisher = worker::PayloadStaging.AllowedPublishers[0];
            string unsigned = Installer("unsigned", "Inno Setup", null);
            string foreign = Installer("foreign", "Inno Setup", "Other Corp");
            string plain = Installer("plain", "no marker", publisher);
            string failing = Installer("failing", "Nullsoft.NSIS.exehead", publisher, "FAILING");
            string link = Path.Combine(Signing.Dir, "link.exe");
            Worker.Exec("ln", "-sf \"" + failing + "\" \"" + link + "\"");
            using (new ElevatedWorker(Env()))
            {
                var replies = Worker.Send(Host, "{\"action\":\"install\"}", "{\"action\":\"install\",\"pkg\":\"" + failing + "\"}",
                    Request(Path.Combine(Signing.Dir, "missing.exe")), Request(link), Request(unsigned), Request(foreign),
                    Request(plain), Request(failing)).Where(r => r.StartsWith("{\"ok\"")).ToArray();
                Assert.Equal(new[]
                {
                    "{\"ok\":false,\"code\":\"missing-parameter\",\"error\":\"install request without pkg\"}",
                    "{\"ok\":false,\"code\":\"pkg-invalid-path\",\"error\":\"path must be a local drive-letter path\"}",
                    "{\"ok\":false,\"code\":\"pkg-not-found\",\"error\":\"CreateFile failed with 2\"}",
                    "{\"ok\":false,\"code\":\"pkg-invalid-path\",\"error\":\"path is a reparse point\"}",
                    "{\"ok\":false,\"code\":\"not-signed\",\"error\":\"WinVerifyTrust returned 0x800b0100\"}",
                    "{\"ok\":false,\"code\":\"untrusted-publisher\",\"error\":\"signer \\\"Other Corp\\\" is not allow-listed\"}",
                    "{\"ok\":false,\"code\":\"unrecognised-installer\",\"error\":\"staged copy matched neither the Inno nor the NSIS marker\"}",
                    "{\"ok\":false,\"code\":\"installer-failed\",\"error\":\"installer exited 3\"}",
                }, replies);
                Assert.StartsWith("/S|", File.ReadAllText(Log));   // the NSIS flag
            }
            // an installer whose signer's certificate the CA has since revoked; the host is signed
            // with the signer's new certificate
            string ca = Path.Combine(Signing.Dir, "revoking-ca");
            string revoked = Signing.Sign(publisher, Installer("revoked", "Inno Setup", null), "revoked.exe", ca);
            Signing.Revoke(publisher, ca);
            string host = Signing.Sign(Signing.Publisher, Worker.HostExe, "host-revoking-ca.exe", ca);
            var env = Env();
            env["WINTRUST_CA_FILE"] = Path.Combine(ca, "ca.crt");
            env["WINTRUST_CRL_FILE"] = Path.Combine(ca, "ca.crl");
            using (new ElevatedWorker(env))
                Assert.Equal("{\"ok\":false,\"code\":\"not-signed\",\"error\":\"WinVerifyTrust returned 0x800b010c\"}",
                    Worker.Send(host, Request(revoked)).Last());
        }

        [Fact]
        public void QueuesASecondInstallUntilTheFirstEnds()
        {
            string publisher = worker::PayloadStaging.AllowedPublishers[0];
            string slow = Installer("slow", "Inno Setup", publisher, "SLOW");
            string quick = Installer("quick", "Nullsoft.NSIS.exehead", publisher);
            using (new ElevatedWorker(Env()))
            {
                string[] first = null;
                var thread = new Thread(() => first = Worker.Send(Host, Request(slow)));
                thread.Start();
                for (int i = 0; i < 100 && !File.Exists(Log); i++) Thread.Sleep(100);   // the slow install runs
                string[] second = Worker.Send(Host, Request(quick));
                thread.Join();
                Assert.Equal("{\"ok\":true}", first.Last());
                Assert.Equal("{\"progress\":0,\"phase\":\"Waiting for another install to finish\\u2026\",\"queued\":true}", second[0]);
                Assert.Equal("{\"ok\":true}", second.Last());
                string[] log = File.ReadAllLines(Log);
                Assert.Equal(3, log.Length);
                Assert.Equal("slow installer done", log[1]);
                Assert.StartsWith("/S|", log[2]);
            }
        }

        [Fact]
        public void SweepsStagingFoldersOfEarlierRuns()
        {
            string stale = Path.Combine(StagingParent, "stale-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stale);
            File.WriteAllText(Path.Combine(stale, "left-behind.exe"), "x");
            using (new ElevatedWorker())
            {
                for (int i = 0; i < 100 && Directory.GetDirectories(StagingParent).Length > 1; i++) Thread.Sleep(100);
                Assert.False(Directory.Exists(stale), "the stale staging folder was not swept");
                string fresh = Assert.Single(Directory.GetDirectories(StagingParent));
                Assert.Empty(Directory.GetFileSystemEntries(fresh));
            }
        }
    }
}
