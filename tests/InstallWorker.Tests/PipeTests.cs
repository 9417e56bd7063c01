/*
 * Checks the worker's lifecycle and caller checks. An elevated worker started for a test-owned
 * `sleep` process must report that parent and exit once it dies. A parent whose start time does
 * not match, or whose process is gone, must be refused with distinct exit codes. A host client run
 * under uid 65534 must be turned away.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace InstallWorker.Tests
{
    public class PipeTests
    {
        [Fact]
        public void ElevatesThenLivesAsLongAsItsParent()
        {
            using (var worker = new ElevatedWorker())
            {
                Assert.Matches(@"\[elevate\] worker prod \S+", worker.Output);
                var parent = Regex.Match(worker.Output, @"\[elevate\] parent pid=(\d+) start=(\d+) sid=S-1-22-1-0");
                Assert.Equal(worker.Parent.Id.ToString(), parent.Groups[1].Value);
                Assert.True(Worker.IsRunning(worker.Pid));
                // EndParent polls 200 times at 100 ms, so the worker has about 20 seconds to exit
                // after its parent is killed.
                Assert.True(worker.EndParent(), "the elevated worker outlived its parent");
            }
        }

        [Fact]
        public void RefusesAParentItCannotTell()
        {
            using (var parent = System.Diagnostics.Process.Start("sleep", "600"))
            {
                string output;
                // a start time other than the parent's: the pid was reused
                Assert.Equal(4, Worker.Run("--parent-pid " + parent.Id + " --parent-start 1 --caller-sid S-1-22-1-0", out output));
                parent.Kill();
                parent.WaitForExit();
                // The parent has been killed and reaped, so no start time can be read for its pid,
                // which gives exit code 3.
                Assert.Equal(3, Worker.Run("--elevate --parent-pid " + parent.Id, out output));
                Assert.Contains("cannot read start time of pid " + parent.Id, output);
            }
        }

        [Fact]
        public void HangsUpOnACallerUnderAnotherUser()
        {
            using (new ElevatedWorker())
            {
                // Two hellos are sent but only one reply is expected: the worker answers the
                // foreign uid once and hangs up.
                var replies = Worker.SendAs("65534", Worker.HostExe, "{\"action\":\"hello\"}", "{\"action\":\"hello\"}");
                Assert.Equal(new[] { "{\"ok\":false,\"code\":\"caller-untrusted\",\"error\":\"caller runs as S-1-22-1-65534, expected S-1-22-1-0\"}" }, replies);
            }
        }
    }
}
