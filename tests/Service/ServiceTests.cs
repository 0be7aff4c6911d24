/*
 * Runs end-to-end tests of the diagnostic service over Akka remoting. ServiceFixture starts the
 * service in-process, then a second actor system on a random port whose NotificationSupervisor
 * creates three dispatchers under the names the service replies to; every dispatcher pushes what
 * it receives into the shared Received queue. Tests send messages to DiagnosticEventWatcher with
 * the supervisor as sender, then take replies with Next<T>, which drops messages of other types.
 * Helpers make temp folders, poll conditions, read DiagnosticSettings registry values and run a
 * copy of /bin/sleep under a watched program name, so the service finds a process to collect from.
 */
using Akka.Actor;
using Akka.Configuration;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Welletec.GARVANEX.DiagnosticService;
using Welletec.GARVANEX.DiagnosticService.Common;
using Xunit;

namespace Welletec.Tests.Service
{
    /// <summary>
    /// Служба, запущенная своим кодом на localhost:7086, и на другом порту система акторов плагина,
    /// чьи диспетчеры складывают полученные сообщения в очередь
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Shared by every test through the class fixture; each test constructor empties it first.
        /// </summary>
        public readonly BlockingCollection<object> Received = new BlockingCollection<object>();
        private readonly ActorSystem plugin;
        private readonly IActorRef supervisor;

        public ServiceFixture()
        {
            DiagnosticServiceSystem.Start();
            // The remote provider makes actors addressable by akka.tcp paths; port 0 lets the OS
            // choose, as replies are sent back to the sender's address.
            plugin = ActorSystem.Create("NotificationSystem", ConfigurationFactory.ParseString(
                "akka { actor.provider = remote, remote.dot-netty.tcp { hostname = localhost, port = 0 } }"));
            // The supervisor and dispatcher names form the actor paths the service is expected to
            // reply to.
            supervisor = plugin.ActorOf(Props.Create(() => new Supervisor(Received)), "NotificationSupervisor");
        }

        public void Send(object message)
        {
            // Giving the supervisor as sender lets the service reach the plugin system and its
            // dispatchers.
            plugin.ActorSelection("akka.tcp://DiagnosticSystem@localhost:7086/user/DiagnosticSupervisor/DiagnosticEventWatcher").Tell(message, supervisor);
        }

        public T Next<T>()
        {
            // Waits up to 60 seconds per message and discards other types, so Next<SendReportData>
            // after a balloon simply skips the balloon; a silent queue ends in TimeoutException.
            while (Received.TryTake(out object m, TimeSpan.FromSeconds(60)))
                if (m is T t)
                    return t;
            throw new TimeoutException(typeof(T).Name);
        }

        public void Dispose()
        {
            // The plugin system is shut down before the service it talks to.
            plugin.Terminate().Wait();
            DiagnosticServiceSystem.Stop();
        }

        private class Supervisor : ReceiveActor
        {
            public Supervisor(BlockingCollection<object> received)
            {
                foreach (string name in new[] { "NotificationDispatcher", "ServiceTimerDispatcher", "SendReportDispatcher" })
                    Context.ActorOf(Props.Create(() => new Dispatcher(received)), name);
            }
        }

        private class Dispatcher : ReceiveActor
        {
            public Dispatcher(BlockingCollection<object> received)
            {
                // Every message of any type is queued unchanged for Next to inspect.
                ReceiveAny(received.Add);
            }
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
            // Drains replies left by earlier tests, which Next would otherwise return as stale
            // results.
            while (service.Received.TryTake(out _)) { }
        }

        private static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        private static void Eventually(Func<bool> condition)
        {
            // Polls up to 100 times 100 ms apart, then checks once more in the assertion, so a
            // late success still passes.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// Наблюдаемая программа: копия небольшой программы под именем из списка WelletecProcesses
        /// </summary>
        private static void WithWatchedProgram(Action<Process> test, string name = "kViewer")
        {
            // The copy's file name is the process name the service looks for.
            string exe = Path.Combine(TempDir(), name);
            // sleep with 120 seconds keeps the process alive for the test; it is killed in
            // finally.
            File.Copy("/bin/sleep", exe);
            using (Process p = Process.Start(exe, "120"))
                try
                {
                    // Waits until the copy is listed by name, so the service cannot miss it.
                    Eventually(() => Process.GetProcessesByName(name).Any(x => x.Id == p.Id));
                    test(p);
                }
                finally
                {
                    p.Kill();
                    p.WaitForExit();
                }
        }

        /// <summary>
        /// Reads values the service wrote after a DiagnosticServerConfiguration.
        /// </summary>
        private static object Settings(string name) => RegistryData.GetLocalMachineReadOnly(name, "DiagnosticSettings");

        [Fact]
        public void CollectMinidumps_WithProgramRunning_CopiesReportToReportsPath()
        {
            string reports = TempDir();
            WithWatchedProgram(p =>
            {
                // ServerType 1 with ReportPath is expected to store the report in that folder; the
                // replies come as timer started, two balloons and then SendReportData.
                service.Send(new DiagnosticServerConfiguration { ServerType = 1, ReportPath = reports });
                service.Send(new CollectMinidumps());

                Assert.True(service.Next<ServiceTimerData>().HasTimerStarted);
                Assert.Equal("Запущен процесс сбора", service.Next<ShowBalloonMessage>().Message);
                Assert.Equal("Подготовка отчета", service.Next<ShowBalloonMessage>().Message);
                SendReportData report = service.Next<SendReportData>();
                Assert.True(report.IsReportCollected);
                Assert.True(report.CollectionType);
                Assert.False(report.ServerType);
                // папка агента та же, что читает плагин
                Assert.Equal(Path.Combine(reports, RegistryData.GetLocalMachineReadOnly("AgentSupervisor").ToString(), "CommonReports"), Path.GetDirectoryName(report.ReportPath));
                // Each expected archive and version file must exist in the report folder.
                foreach (string file in new[] { "SDInfo.zip", "Windows.zip", "Logs.zip", "version.txt" })
                    Assert.True(File.Exists(Path.Combine(report.ReportPath, file)), file);
                using (ZipArchive sdInfo = ZipFile.OpenRead(Path.Combine(report.ReportPath, "SDInfo.zip")))
                    Assert.Contains(sdInfo.Entries, e => e.Name == "SystemInfo.txt");
            });
        }

        [Fact]
        public void CollectMinidumps_ConfiguratorOfUnknownKind_IsNotWaitedFor()
        {
            // The configuration is sent first so both collection requests use the folder.
            service.Send(new DiagnosticServerConfiguration { ServerType = 1, ReportPath = TempDir() });
            WithWatchedProgram(c =>
            {
                // сборщик для Configurator, чья командная строка не узнана, не создается
                service.Send(new CollectMinidumps());
                Assert.False(service.Next<SendReportData>().IsReportCollected);

                // With a default watched program now also running, the same request is expected to
                // collect a report.
                WithWatchedProgram(p =>
                {
                    service.Send(new CollectMinidumps());
                    Assert.True(service.Next<SendReportData>().IsReportCollected);
                });
            }, "Configurator");
        }

        [Fact]
        public void CollectMinidumps_WithNoProgramRunning_ReportsNothingCollected()
        {
            // место назначения еще не выбрано
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryData.RootKey + @"\DiagnosticSettings", true))
                key?.DeleteValue("DestinationType", false);
            // With nothing watched running and DestinationType removed, the reply must say nothing
            // was collected.
            service.Send(new CollectMinidumps());

            SendReportData report = service.Next<SendReportData>();
            Assert.False(report.IsReportCollected);
            Assert.Equal("Нет запущенных приложений SELTERIA", report.InterfaceMessage);
            // No report folder is made, so the path comes back empty.
            Assert.Equal("", report.ReportPath);
        }

        [Fact]
        public void ApplicationError_OfWatchedProgram_KeepsCrashReportLocally()
        {
            WithWatchedProgram(p =>
            {
                // ServerType 0 keeps the crash report locally; the test waits for DestinationType
                // 0 before raising the event.
                service.Send(new DiagnosticServerConfiguration { ServerType = 0 });
                Eventually(() => Convert.ToInt32(Settings("DestinationType")) == 0);
                // Creating the source is needed only once per machine.
                if (!EventLog.SourceExists("Application Error"))
                    EventLog.CreateEventSource("Application Error", "Application");
                // Event 1000 with insertion strings shaped like an application error record; the
                // last string is the process id in hex, which the report's ErrorInformation is
                // expected to contain.
                using (EventLog log = new EventLog("Application") { Source = "Application Error" })
                    log.WriteEvent(new EventInstance(1000, 0, EventLogEntryType.Error),
                        "kViewer.exe", "1.0.0.0", "0", "ntdll.dll", "6.1", "0", "c0000005", "0", p.Id.ToString("x"));

                Assert.True(service.Next<ServiceTimerData>().HasTimerStarted);
                SendReportData report = service.Next<SendReportData>();
                Assert.True(report.IsReportCollected);
                Assert.False(report.CollectionType);
                Assert.True(report.ServerType);
                Assert.Equal("kViewer", report.ProcessName);
                Assert.Contains(p.Id.ToString("x"), report.ErrorInformation);
                // A crash report folder is expected to sit in a folder named after the process.
                Assert.Equal("kViewer", Path.GetFileName(Path.GetDirectoryName(report.ReportPath)));
                using (ZipArchive windows = ZipFile.OpenRead(Path.Combine(report.ReportPath, "Windows.zip")))
                using (StreamReader text = new StreamReader(windows.Entries.Single(e => e.Name.StartsWith("Application")).Open()))
                    Assert.Contains("kViewer.exe", text.ReadToEnd());
                // The local report lies outside the temp folders, so it is deleted here.
                Directory.Delete(report.ReportPath, true);
            });
        }

        [Fact]
        public void SendReport_WhenCopyFails_ReportsSavingError()
        {
            string reports = TempDir();
            service.Send(new DiagnosticServerConfiguration { ServerType = 1, ReportPath = reports });
            // Waits for the settings so SendReport copies into reports; the missing source folder
            // then makes the copy fail.
            Eventually(() => Convert.ToInt32(Settings("DestinationType")) == 1 && (string)Settings("ReportsPath") == reports);

            DiagnosticEventWatcher.SendReport(Path.Combine(reports, "CommonReports", "missing"), "Запрос", "Запрос", "Сбор", true);

            ShowBalloonMessage balloon = service.Next<ShowBalloonMessage>();
            Assert.Equal("Ошибка сохранения отчета", balloon.Header);
            // Icon 3 goes with the saving-error balloon.
            Assert.Equal(3, balloon.Icon);
            SendReportData report = service.Next<SendReportData>();
            Assert.False(report.IsReportCollected);
            Assert.Equal("Ошибка сохранения отчета", report.InterfaceMessage);
        }

        [Fact]
        public void DeleteAutostartAndSettings_AreApplied()
        {
            string folder = TempDir();
            File.WriteAllText(Path.Combine(folder, "Dumps.zip"), "");
            string reports = TempDir();
            // Three messages are sent without waiting, and their effects are polled for below.
            service.Send(new DeleteDirectory { Path = new DirectoryInfo(folder) });
            service.Send(new AutostartData { Autostart = true, AutostartModule = "/opt/AgentNotification.exe" });
            service.Send(new DiagnosticServerConfiguration { ServerType = 1, ReportPath = reports });

            Eventually(() => !Directory.Exists(folder));
            Eventually(() => (string)Settings("ReportsPath") == reports && Convert.ToInt32(Settings("DestinationType")) == 1);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Run))
                Assert.Equal("/opt/AgentNotification.exe", key.GetValue("Welletec.GARVANEX.AgentNotification"));

            // Autostart false is expected to remove the Run value.
            service.Send(new AutostartData { Autostart = false });
            Eventually(() =>
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Run))
                    return key.GetValue("Welletec.GARVANEX.AgentNotification") == null;
            });
        }
    }
}
