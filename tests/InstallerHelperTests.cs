using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FenbeRex.RenmeRel.Stubs;
using Xunit;

namespace FenbeRex.RenmeRel.Tests
{
    /// <summary>
    /// Calls check_serial as the installer does, against the licence-server stand-in, and reads
    /// the error it logs from Mono's file-based event log.
    /// </summary>
    public class InstallerHelperTests : IDisposable
    {
        /// <summary>
        /// A new random folder per run, so log files from earlier runs cannot be taken for the
        /// newest entry.
        /// </summary>
        private static readonly string LogDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly int port = FreePort();
        private readonly LicenseServer server;
        private readonly IInstallerHelper helper = new InstallerHelper();

        static InstallerHelperTests()
        {
            // A static constructor runs before any instance exists, so the helper field already
            // logs into LogDir.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + LogDir);
        }

        public InstallerHelperTests()
        {
            server = new LicenseServer(string.Format("http://+:{0}/", port));
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose an unused port, which is released again for the stub
            // to bind, or left unbound for the unreachable test.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return freePort;
        }

        private static string NewestLogEntry()
        {
            string newest = Directory.GetFiles(Path.Combine(LogDir, "Application"), "*.log")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).Last();
            return File.ReadAllText(newest);
        }

        [Fact]
        public void RefusedSerialReturnsZeroAndLogsTheServerResponse()
        {
            // Trailing NULs mimic native strings; the log must show A1 without them.
            Assert.Equal(0, helper.check_serial("A1\0", "S1\0", "http://127.0.0.1:" + port + "\0", null, null));
            Assert.Contains("Error: FenbeRex license not valid,Server response Refused: accountID=A1 serial=S1", NewestLogEntry());
        }

        [Fact]
        public void RequestGoesThroughTheProxy()
        {
            // The .invalid host never resolves, so the refusal can only come from the stub reached
            // as proxy.
            Assert.Equal(0, helper.check_serial("A2", "S2", "http://licence.invalid/", "127.0.0.1", port.ToString()));
            Assert.Contains("Error: FenbeRex license not valid,Server response Refused: accountID=A2 serial=S2", NewestLogEntry());
        }

        [Fact]
        public void NonNumericProxyPortReturnsZero()
        {
            Assert.Equal(0, helper.check_serial("A3", "S3", "http://127.0.0.1:" + port, "127.0.0.1", "80x"));
            Assert.Contains("Error: Proxy port value is not a number 80x:", NewestLogEntry());
        }

        [Fact]
        public void UnreachableServerIsTriedThreeTimes()
        {
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(0, helper.check_serial("A4", "S4", "http://127.0.0.1:" + FreePort(), null, null));
            // At least retries times per-try timeout must pass, so each failed try is waited out.
            Assert.True(watch.ElapsedMilliseconds >= InstallerHelper.MAX_RETRY_TIMES * InstallerHelper.MAX_CONNECTIVITY_TIMEOUT_FAILURE);
            Assert.Contains("Error: Exception Occurred", NewestLogEntry());
        }
    }
}
