/*
 * Tests SendReport.SendToDisk and SendToFtp on a report folder built under a temp root as
 * reports/CommonReports/<timestamp>, holding Logs.zip and a nested Inner/a.txt. The
 * DestinationType value under DiagnosticSettings chooses the path under test: with 1 the report is
 * expected as a folder copy in target/<agent>/CommonReports/<timestamp>, with 0 as an upload to
 * the FTP server named by FtpServer. The upload test runs a pyftpdlib server through python3 on a
 * free port and waits until it accepts connections. The server-down test points FtpServer at a
 * port with nothing listening and expects an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Welletec.GARVANEX.DiagnosticService.Common;
using Xunit;

namespace Welletec.Tests.Common
{
    public class SendReportTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "sendreport-" + Guid.NewGuid().ToString("N"));
        private readonly DirectoryInfo report;

        public SendReportTests()
        {
            // The leaf name is the report's timestamp and its parent is CommonReports; the copy
            // tests expect both names to reappear under the target.
            report = Directory.CreateDirectory(Path.Combine(root, "reports", "CommonReports", "2026-12-13 10-00-00"));
            File.WriteAllText(Path.Combine(report.FullName, "Logs.zip"), "logs");
            Directory.CreateDirectory(Path.Combine(report.FullName, "Inner"));
            File.WriteAllText(Path.Combine(report.FullName, "Inner", "a.txt"), "a");
        }

        public void Dispose()
        {
            // Puts DestinationType back to 0, the value the upload tests use, since registry
            // values persist between tests.
            RegistryData.SetLocalMachine("DestinationType", 0, RegistryValueKind.DWord, "DiagnosticSettings");
            // Cleanup errors are swallowed so they cannot replace the test's own result.
            try { Directory.Delete(root, true); } catch { }
        }

        [Fact]
        public void SendToDisk_PutsReportWhereServiceAnnouncesIt()
        {
            string target = Path.Combine(root, "share");
            // The agent name "{agent}" is used literally, braces included, as a folder name; the
            // expected path repeats it verbatim.
            SendReport.SendToDisk("{agent}", target, report);

            string expected = Path.Combine(target, "{agent}", "CommonReports", "2026-12-13 10-00-00");
            Assert.Equal("logs", File.ReadAllText(Path.Combine(expected, "Logs.zip")));
            Assert.True(File.Exists(Path.Combine(expected, "Inner", "a.txt")));
        }

        [Fact]
        public void SendToFtp_CopiesToFolder_WhenDestinationIsFolder()
        {
            // DestinationType 1 makes SendToFtp copy into a folder instead of uploading.
            RegistryData.SetLocalMachine("DestinationType", 1, RegistryValueKind.DWord, "DiagnosticSettings");
            string target = Path.Combine(root, "share");
            SendReport.SendToFtp("{agent}", target, report);
            Assert.True(File.Exists(Path.Combine(target, "{agent}", "CommonReports", "2026-12-13 10-00-00", "Logs.zip")));
        }

        [Fact]
        public void SendToFtp_LeavesReportWhole_WhenItIsAlreadyInReportsFolder()
        {
            RegistryData.SetLocalMachine("DestinationType", 1, RegistryValueKind.DWord, "DiagnosticSettings");
            // With agent "reports" and target root the destination resolves to the report's own
            // folder, so the test expects a copy onto itself to leave every file intact.
            SendReport.SendToFtp("reports", root, report); // root\reports\CommonReports\<время> — сам отчет
            Assert.Equal("logs", File.ReadAllText(Path.Combine(report.FullName, "Logs.zip")));
            Assert.Equal("a", File.ReadAllText(Path.Combine(report.FullName, "Inner", "a.txt")));
        }

        [Fact]
        public void SendToFtp_UploadsReportFiles_ToSupportServer()
        {
            RegistryData.SetLocalMachine("DestinationType", 0, RegistryValueKind.DWord, "DiagnosticSettings");
            string served = Directory.CreateDirectory(Path.Combine(root, "ftp")).FullName;
            int port = FreePort();
            // -w allows uploads, -d sets the served folder and -i keeps the server on loopback.
            using (var server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d \"{served}\"") { UseShellExecute = false, RedirectStandardError = true }))
            {
                try
                {
                    // The server process starts asynchronously, so the test waits until its port
                    // accepts a connection.
                    WaitForPort(port);
                    RegistryData.SetLocalMachine("FtpServer", $"ftp://127.0.0.1:{port}", RegistryValueKind.String, "DiagnosticSettings");
                    // The target folder is never created; with DestinationType 0 the report is
                    // expected only on the server, under agent1/<timestamp> without the
                    // CommonReports level used by folder copies.
                    SendReport.SendToFtp("agent1", Path.Combine(root, "unused"), report);
                    Assert.Equal("logs", File.ReadAllText(Path.Combine(served, "agent1", "2026-12-13 10-00-00", "Logs.zip")));
                }
                finally { server.Kill(); }
            }
        }

        [Fact]
        public void SendToFtp_Throws_WhenServerIsDown()
        {
            RegistryData.SetLocalMachine("DestinationType", 0, RegistryValueKind.DWord, "DiagnosticSettings");
            // FreePort releases the port at once, so connecting to it is expected to fail and
            // SendToFtp to throw.
            RegistryData.SetLocalMachine("FtpServer", $"ftp://127.0.0.1:{FreePort()}", RegistryValueKind.String, "DiagnosticSettings");
            Assert.ThrowsAny<Exception>(() => SendReport.SendToFtp("agent1", root, report));
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // 100 tries 100 ms apart allow about ten seconds before giving up.
            for (int i = 0; i < 100; i++)
            {
                // A successful connect means the server is ready; the client is disposed straight
                // away.
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("FTP-сервер не запустился");
        }
    }
}
