/*
 * Sends hello requests through signed copies of the host client to an elevated worker that trusts
 * the test CA through Signing.Env. An allow-listed signer gets the identifier back on every
 * request. Unsigned, foreign-CA, other-publisher and old-version callers each get a single refusal
 * line. Malformed or unknown requests are answered without ending the connection.
 */
extern alias worker;
using System.IO;
using Xunit;
using worker::zenveza.softwarecenter.install_worker;

namespace InstallWorker.Tests
{
    public class TrustTests
    {
        const string Hello = "{\"action\":\"hello\"}";

        /// <summary>
        /// Signed once as the first allow-listed caller publisher; the tests here reuse this copy.
        /// </summary>
        static readonly string Trusted = Signing.Sign(Signing.Publisher, Worker.HostExe, "host.exe");

        [Fact]
        public void HelloAnswersASignedAllowListedCaller()
        {
            using (new ElevatedWorker(Signing.Env))
            {
                string reply = "{\"ok\":true,\"identifier\":\"" + WorkerConfig.Identifier + "\"}";
                // Two identical replies show the connection stays open after a successful hello.
                Assert.Equal(new[] { reply, reply }, Worker.Send(Trusted, Hello, Hello));
            }
        }

        [Fact]
        public void RejectsUnsignedUntrustedForeignAndOutdatedCallersWithOneLine()
        {
            string other = Signing.Sign("Other Corp", Worker.HostExe, "host-other.exe");
            // Same publisher name, but signed by a CA in untrusted-ca that the worker's
            // environment does not name, so the signature check fails with its own code.
            string forged = Signing.Sign(Signing.Publisher, Worker.HostExe, "host-forged.exe", Path.Combine(Signing.Dir, "untrusted-ca"));
            string version = Signing.Source("OldVersion.cs", "[assembly: System.Reflection.AssemblyFileVersion(\"1.39.4\")]");
            // HostClient is rebuilt with file version 1.39.4, one step below the 1.39.5 named in
            // the expected refusal.
            string old = Signing.Sign(Signing.Publisher,
                Signing.Compile("host-old-unsigned.exe", Path.Combine(Worker.Root, "stubs", "host", "HostClient.cs"), version), "host-old.exe");
            using (new ElevatedWorker(Signing.Env))
            {
                // A single line even where two hellos are sent: after a caller refusal the worker
                // hangs up.
                Assert.Equal(new[] { "{\"ok\":false,\"code\":\"caller-untrusted\",\"error\":\"caller image is not validly signed (WinVerifyTrust returned 0x800b0100)\"}" },
                    Worker.Send(Worker.HostExe, Hello, Hello));
                Assert.Equal(new[] { "{\"ok\":false,\"code\":\"caller-untrusted\",\"error\":\"caller image is not validly signed (WinVerifyTrust returned 0x800b0004)\"}" },
                    Worker.Send(forged, Hello));
                Assert.Equal(new[] { "{\"ok\":false,\"code\":\"caller-untrusted\",\"error\":\"caller signer \\\"Other Corp\\\" is not allow-listed\"}" },
                    Worker.Send(other, Hello, Hello));
                Assert.Equal(new[] { "{\"ok\":false,\"code\":\"caller-outdated\",\"error\":\"caller version 1.39.4 is older than 1.39.5\"}" },
                    Worker.Send(old, Hello, Hello));
            }
        }

        [Fact]
        public void AnswersBadRequestsAndKeepsTheConnection()
        {
            using (new ElevatedWorker(Signing.Env))
            {
                var replies = Worker.Send(Trusted, "not json", "{\"action\":\"dance\"}", "{}", Hello);
                Assert.Equal(4, replies.Length);
                Assert.Equal("{\"ok\":false,\"code\":\"malformed-request\",\"error\":\"line was not decodable JSON\"}", replies[0]);
                Assert.Equal("{\"ok\":false,\"code\":\"unknown-action\",\"error\":\"unrecognised action: dance\"}", replies[1]);
                Assert.Equal("{\"ok\":false,\"code\":\"unknown-action\",\"error\":\"unrecognised action: <none>\"}", replies[2]);
                Assert.StartsWith("{\"ok\":true", replies[3]);
            }
        }
    }
}
