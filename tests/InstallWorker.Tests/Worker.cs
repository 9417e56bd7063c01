using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallWorker.Tests
{
    /// Starts the real worker, `mono <worker output>/InstallWorker.exe ARGS`, as its host does.
    static class Worker
    {
        public static readonly string Root = FindRoot();
        public static readonly string Exe = Path.Combine(Root, "src", "bin",
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "InstallWorker.exe");

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "InstallWorker.csproj"))) dir = dir.Parent;
            return dir.FullName;
        }

        public static Process Start(string args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            return Process.Start(psi);
        }

        /// Runs the worker to its end; returns its exit code and standard output.
        public static int Run(string args, out string output)
        {
            using (var p = Start(args))
            {
                output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000), "worker did not exit: " + args);
                return p.ExitCode;
            }
        }
    }
}
