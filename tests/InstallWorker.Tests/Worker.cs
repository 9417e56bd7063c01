extern alias worker;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using worker::zenveza.softwarecenter.install_worker;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallWorker.Tests
{
    /// Starts the real worker, `mono <worker output>/InstallWorker.exe ARGS`, as its host does,
    /// and the host client of stubs/host against it.
    static class Worker
    {
        public static readonly string Root = FindRoot();
        static readonly string Config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        public static readonly string Exe = Path.Combine(Root, "src", "bin", Config, "net48", "InstallWorker.exe");
        public static readonly string HostExe = Path.Combine(Root, "stubs", "host", "bin", Config, "net48", "HostClient.exe");

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "InstallWorker.csproj"))) dir = dir.Parent;
            return dir.FullName;
        }

        public static Process Start(string file, string args, IDictionary<string, string> env = null)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = new System.Text.UTF8Encoding(false),
            };
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        /// Runs the worker to its end; returns its exit code and standard output.
        public static int Run(string args, out string output, IDictionary<string, string> env = null)
        {
            using (var p = Start("mono", "\"" + Exe + "\" " + args, env))
            {
                output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000), "worker did not exit: " + args);
                return p.ExitCode;
            }
        }

        /// Sends the requests through the host client, optionally under another uid, and
        /// returns every line the worker answered.
        public static string[] Send(string hostExe, params string[] requests) { return SendAs(null, hostExe, requests); }

        public static string[] SendAs(string asUid, string hostExe, params string[] requests)
        {
            string args = "\"" + hostExe + "\" " + Signing.PipeName;
            using (var p = asUid == null ? Start("mono", args)
                : Start("setpriv", "--reuid=" + asUid + " --regid=" + asUid + " --clear-groups mono " + args))
            {
                foreach (string r in requests) p.StandardInput.WriteLine(r);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000), "host client did not exit");
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public static bool IsRunning(int pid) { return Directory.Exists("/proc/" + pid); }

        /// Runs a helper program to its end and fails the test when it fails.
        public static void Exec(string file, string args)
        {
            using (var p = Start(file, args))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " " + args + " failed: " + output);
            }
        }
    }

    /// A throwaway test CA (stubs/sign.sh) in a temporary folder, the environment that makes the
    /// worker trust it, and programs compiled with mcs and signed there.
    static class Signing
    {
        public static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "worker-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        public static readonly Dictionary<string, string> Env = new Dictionary<string, string> { { "WINTRUST_CA_FILE", Path.Combine(Dir, "ca.crt") } };
        // the pipe name and publishers, as the worker decodes them
        public static string PipeName { get { return WorkerConfig.PipeName; } }
        public static string Publisher { get { return worker::CallerVerification.AllowedPublishers[0]; } }

        static Signing()
        {
            WorkerConfig.Apply();
            AppDomain.CurrentDomain.ProcessExit += delegate { Directory.Delete(Dir, true); };
        }

        /// Signs a copy of the program as cn, by the test CA or by the one in caDir; returns the
        /// copy's path.
        public static string Sign(string cn, string program, string name, string caDir = null)
        {
            string signed = Path.Combine(Dir, name);
            Worker.Exec("bash", "\"" + Path.Combine(Worker.Root, "stubs", "sign.sh") + "\" \"" + (caDir ?? Dir) + "\" \"" + cn + "\" \"" + program + "\" \"" + signed + "\"");
            return signed;
        }

        /// Has the CA in caDir revoke cn's certificate (cn is signed with a new one next); its
        /// revocation list is caDir/ca.crl.
        public static void Revoke(string cn, string caDir)
        {
            Worker.Exec("bash", "\"" + Path.Combine(Worker.Root, "stubs", "sign.sh") + "\" \"" + caDir + "\" \"" + cn + "\" --revoke");
        }

        /// Compiles C# source files with mcs into a program in the test folder; returns its path.
        public static string Compile(string name, params string[] sources)
        {
            string exe = Path.Combine(Dir, name);
            Worker.Exec("mcs", "-r:System.Core -out:\"" + exe + "\" " + string.Join(" ", sources.Select(f => "\"" + f + "\"")));
            return exe;
        }

        public static string Source(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, text);
            return path;
        }
    }

    /// A worker started with `--elevate` for a parent the test owns; disposing it ends the
    /// parent and waits for the elevated worker to follow.
    sealed class ElevatedWorker : IDisposable
    {
        public readonly Process Parent = Process.Start("sleep", "600");
        public readonly int Pid;
        public readonly string Output;

        public ElevatedWorker(IDictionary<string, string> env = null)
        {
            string output;
            Assert.Equal(0, Worker.Run("--elevate --parent-pid " + Parent.Id, out output, env));
            Output = output;
            Pid = int.Parse(Regex.Match(output, @"elevated worker started, pid (\d+)").Groups[1].Value);
        }

        /// Ends the parent; true once the elevated worker has exited too.
        public bool EndParent()
        {
            if (!Parent.HasExited) Parent.Kill();
            Parent.WaitForExit();
            for (int i = 0; i < 200 && Worker.IsRunning(Pid); i++) Thread.Sleep(100);
            return !Worker.IsRunning(Pid);
        }

        public void Dispose() { EndParent(); }
    }
}
