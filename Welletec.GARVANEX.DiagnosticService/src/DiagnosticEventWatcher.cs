/*
 * Watches the Windows Application event log for error entries naming a listed executable and, on
 * request, runs diagnostic collectors for the matching running processes. It is an Akka actor.
 * CreateReportInstace picks a child collector type by process name and names it "Creator" plus the
 * report id, and that child is then sent Go. Each CreatorCompleted message is counted, and when
 * the count reaches the expected total, the collected subfolders are zipped into a timestamped
 * CommonReports folder. SendReport then keeps that folder locally or copies it to the configured
 * destination. It also messages the client NotificationSystem, whose port comes from the static
 * CurrentClientPort that the handlers update from each remote sender.
 */
using Akka.Actor;
using Welletec.GARVANEX.DiagnosticService.Common;
using Welletec.GARVANEX.MiniDump;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Threading;

namespace Welletec.GARVANEX.DiagnosticService
{
    public class DiagnosticEventWatcher : ReceiveActor
    {
        /// <summary>
        /// Application log that feeds Log_EntryWritten. It is subscribed in the constructor and
        /// unsubscribed and disposed in PostStop.
        /// </summary>
        private EventLog log = new EventLog("Application");
        /// <summary>
        /// Number of CreatorCompleted messages the current request waits for. It is set from the
        /// process list, then lowered by one for every process that got no collector child.
        /// </summary>
        private int ProcessesCount = 0;
        /// <summary>
        /// Completions counted since CollectMinidumps last reset it to zero. The report is built
        /// only at the moment it equals ProcessesCount.
        /// </summary>
        private int ProcessesComplited = 0;
        /// <summary>
        /// Set by CreateReportInstace whenever a KOMPAS-family collector is created. It decides
        /// whether the user's KOMPAS-3D folder goes into the report.
        /// </summary>
        private bool IsProcessKOMPAS = false;
        /// <summary>
        /// Changed only by IsSDInfoComplete messages. The CreatorCompleted handler polls it before
        /// archiving the SDInfo folder.
        /// </summary>
        private bool IsSDInfoComplete = false;

        public static string UserName;

        public static string SDTempPath;

        public static string SDExceptionMessage;
        /// <summary>
        /// When left at its default value, the report folder is named from the current time. Any
        /// value assigned here names exactly one report folder, because the handler resets it to
        /// the default right after use.
        /// </summary>
        public static DateTime ReportTime;

        /// <summary>
        /// Searched in order by IsWelletecProcess, case-insensitively with ".EXE" appended, and the
        /// first hit wins. For example, a message containing "khome.exe" returns "kHome". The
        /// returned name must match a case in CreateReportInstace for a collector to be created.
        /// </summary>
        public static string[] WelletecProcesses = {
            "KOMPAS",
            "kHome",
            "kStudy",
            "kPro",
            "kSPDS",
            "ksinvisible",
            "kViewer",
            "Loodsman",
            "LoodsmanAgent",
            "Configurator",
            "LWFDesign",
            "WinImport",
            "ImportDesigner",
            "AppServerLoadBalancer",
            "AppServerLoadTracker",
            "Welletec.Plm.AppServer",
            "Welletec.Plm.AppServerNativeHost",
            "LoodsmanMailService",
            "LWFAuditSvc",
            "Polynom",
            "ReferencesEditor",
            "DataImport",
            "Administrator",
            "PartLib",
            "PolynomApiService",
            "Vertical",
            "Configurator",
            "MigrationAssistant",
            "BuildReport",
            "ReportManager",
            "Reports",
            "ProfilesEditor",
            "ModNorm",
            "CalcEditor",
            "WorkNorm",
            "NormConfig",
            "CuttingModes",
            "CuttingRates",
            "WeldingConfig",
            "MEditor"
        };

        public DiagnosticEventWatcher()
        {
            // The handler runs on the event log's notification thread, not inside this actor's
            // message loop. That is why it sends CreateReport and Go messages by path instead of
            // creating children itself.
            log.EntryWritten += Log_EntryWritten;
            log.EnableRaisingEvents = true;

            // Creates the base crash report folder at startup. SendReport also falls back to this
            // same folder when no usable reports path is configured.
            DirectoryInfo di = new DirectoryInfo(Path.Combine(new string[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "ApplicationCrashReports" }));
            if (!di.Exists)
            {
                di.Create();
            }

            // Only updates the flag that the report assembly step polls before zipping SDInfo.
            Receive<IsSDInfoComplete>(sd => IsSDInfoComplete = sd.IsComplete);

            Receive<DeleteDirectory>(d =>
            {
                // A remote sender's port becomes the port in every akka.tcp address used to reach
                // the client NotificationSystem. A local sender has no port and leaves the
                // previous value in place.
                if (Sender.Path.Address.Port.HasValue)
                {
                    DiagnosticServiceSystem.CurrentClientPort = (int)Sender.Path.Address.Port;
                }
                try
                {
                    // Deletes recursively. Any failure is logged rather than rethrown, so the
                    // actor keeps running.
                    if (d.Path.Exists)
                        d.Path.Delete(true);
                }
                catch (Exception ex)
                {
                    DiagnosticServiceSystem.Logger.Error($"Ошибка удаления временной папки \"{d.Path.FullName}\"\r\n" + ex.Message);
                }
            });

            Receive<AutostartData>(a =>
            {
                if (Sender.Path.Address.Port.HasValue)
                {
                    DiagnosticServiceSystem.CurrentClientPort = (int)Sender.Path.Address.Port;
                }
                try
                {
                    // Writing under HKEY_LOCAL_MACHINE needs sufficient rights. Any failure,
                    // including DeleteValue on a value that does not exist (which throws
                    // ArgumentException), ends in the catch below and is only logged.
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                    using (RegistryKey key = baseKey.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        // Autostart on stores the module path under a fixed value name; autostart
                        // off removes that value.
                        if (a.Autostart)
                            key.SetValue("Welletec.GARVANEX.AgentNotification", a.AutostartModule);
                        else
                            key.DeleteValue("Welletec.GARVANEX.AgentNotification");
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticServiceSystem.Logger.Error("Ошибка записи в раздел \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\"\r\n" + ex.Message);
                }
            });

            Receive<DiagnosticServerConfiguration>(s =>
            {
                if (Sender.Path.Address.Port != null)
                {
                    DiagnosticServiceSystem.CurrentClientPort = (int)Sender.Path.Address.Port;
                }
                if (s != null)
                {
                    // SendReport reads DestinationType back: 0, or a missing or non-numeric value,
                    // keeps the report local, and 1 copies it to ReportsPath.
                    RegistryData.SetLocalMachine("DestinationType", s.ServerType, RegistryValueKind.DWord, "DiagnosticSettings");
                    // An empty ReportsPath is not written, so the previously stored path stays in
                    // effect.
                    if (!string.IsNullOrEmpty(s.ReportPath))
                        RegistryData.SetLocalMachine("ReportsPath", s.ReportPath, RegistryValueKind.String, "DiagnosticSettings");
                }
            });

            Receive<CollectMinidumps>(c =>
            {
                if (Sender.Path.Address.Port.HasValue)
                {
                    DiagnosticServiceSystem.CurrentClientPort = (int)Sender.Path.Address.Port;
                }

                // Starts an on-request collection: it creates a random temp folder, starts the
                // client timer, builds one collector per running process and sends each a Go.
                DiagnosticServiceSystem.Logger.Info("Получен запрос на создание минидампов и сбор информации");
                // The minidump helper is disposed when this handler returns. The collectors only
                // receive the temp folder name, which they use later.
                using (GARVANEXMiniDump cm = new GARVANEXMiniDump())
                {
                    string TempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    cm.MinidumpPath = TempDir;
                    // The client timer is started before any work begins. Every path below ends in
                    // SendReport, either directly or after the last CreatorCompleted, and
                    // SendReport stops the timer.
                    DiagnosticServiceSystem.actorSystem.ActorSelection(string.Format("akka.tcp://NotificationSystem@localhost:{0}/user/NotificationSupervisor/ServiceTimerDispatcher", DiagnosticServiceSystem.CurrentClientPort)).Tell(new ServiceTimerData
                    {
                        HasTimerStarted = true
                    });
                    // Each ProcessesInfo entry is read as [0] id, [1] process name and [2] display
                    // name, in the order CreateReport takes them.
                    if (cm.ProcessesInfo.Count > 0)
                    {
                        DiagnosticServiceSystem.actorSystem.ActorSelection(string.Format("akka.tcp://NotificationSystem@localhost:{0}/user/NotificationSupervisor/NotificationDispatcher", DiagnosticServiceSystem.CurrentClientPort)).Tell(new ShowBalloonMessage
                        {
                            Header = "Сбор информации по запросу",
                            Message = "Запущен процесс сбора",
                            Icon = 1,
                            IsServiceDone = false
                        });
                        cm.RunCollectors();
                        // Collector output lines are logged at Debug level; empty lines are
                        // skipped.
                        cm.OtputMessages.ForEach(m =>
                        {
                            if (!String.IsNullOrEmpty(m))
                                DiagnosticServiceSystem.Logger.Debug(m);
                        });

                        ProcessesCount = cm.ProcessesInfo.Count;

                        // The step counter makes only the first collector that actually receives
                        // Go get IsOnce = true. Processes skipped below do not advance it. For
                        // three created collectors the values are true, false, false.
                        int step = 0;
                        ProcessesComplited = 0;
                        // Reset for each request because CreateReportInstace only ever sets it to
                        // true.
                        IsProcessKOMPAS = false;
                        
                        cm.ProcessesInfo.ForEach(p =>
                        {
                            // The child is created synchronously inside this handler, so the
                            // Context.Child lookup just below can already see it. If a child with
                            // the same name already exists, CreateReportInstace swallows the name
                            // clash and that existing child is used.
                            CreateReportInstace(new CreateReport(Convert.ToInt32(p[0]), p[1].ToString(), p[2].ToString()));
                            // Сборщик не создан (Configurator с неузнанной командной строкой): его не ждем
                            if (Context.Child("Creator" + p[0]).IsNobody())
                            {
                                // Lowers the expected total so the completion count can still
                                // reach it. For example, with three processes and one unmatched
                                // Configurator, the report is built after two CreatorCompleted
                                // messages.
                                ProcessesCount--;
                                return;
                            }
                            // Sleeps one second before each Go. The actor thread is blocked for
                            // that time, so sending Go to n collectors takes about n seconds.
                            Thread.Sleep(1000);
                            DiagnosticServiceSystem.actorSystem.ActorSelection(string.Format("/user/DiagnosticSupervisor/DiagnosticEventWatcher/Creator{0}", p[0])).Tell(new Go
                            {
                                IsUponRequest = true,
                                IsOnce = step == 0,
                                TempDirName = TempDir
                            });
                            step++;
                        });
                        // When every process was skipped, no CreatorCompleted will arrive.
                        // SendReport with an empty folder then gives the client a finished,
                        // not-saved notification.
                        if (ProcessesCount == 0)
                            SendReport("", "Запрос", "Запрос", "Нет запущенных приложений SELTERIA", true);
                    }
                    else
                    {
                        DiagnosticServiceSystem.Logger.Info("Процессы SELTERIA не найдены");
                        // Stops the client timer that was started above. SendReport then sends its
                        // own stop as well.
                        DiagnosticServiceSystem.actorSystem.ActorSelection(string.Format("akka.tcp://NotificationSystem@localhost:{0}/user/NotificationSupervisor/ServiceTimerDispatcher", DiagnosticServiceSystem.CurrentClientPort)).Tell(new ServiceTimerData
                        {
                            HasTimerStarted = false
                        });
                        SendReport("", "Запрос", "Запрос", "Нет запущенных приложений SELTERIA", true);
                    }
                }
            });

            Receive<CreatorCompleted>(c =>
            {
                // Every CreatorCompleted is counted, no matter whether the collector was started
                // by a request or by the event log. Using == means the report is built once per
                // reset of the counter.
                ProcessesComplited++;
                if (ProcessesComplited == ProcessesCount)
                {
                    DiagnosticServiceSystem.actorSystem.ActorSelection(string.Format("akka.tcp://NotificationSystem@localhost:{0}/user/NotificationSupervisor/NotificationDispatcher", DiagnosticServiceSystem.CurrentClientPort)).Tell(new ShowBalloonMessage
                    {
                        Header = "Сбор информации по запросу",
                        Message = "Подготовка отчета",
                        Icon = 1,
                        IsServiceDone = false
                    });

                    if (ReportTime == new DateTime())
                        ReportTime = DateTime.Now;
                    // The folder name uses "yyyy-MM-dd HH-mm-ss", with hyphens in place of colons,
                    // which Windows file names cannot contain.
                    DirectoryInfo FinalReportDir = new DirectoryInfo(Path.Combine(new string[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC\\ApplicationCrashReports\\CommonReports", ReportTime.ToString("yyyy-MM-dd HH-mm-ss") }));

                    if (!FinalReportDir.Exists)
                    {
                        FinalReportDir.Create();
                    }
                    ReportTime = new DateTime();
                    while (!IsSDInfoComplete)
                    {
                        Thread.Sleep(1000);
                    }
                    try
                    {
                        // Each subfolder is zipped in its own try block, so a missing or
                        // unreadable folder costs only that one archive. includeBaseDirectory =
                        // true puts the entries under the folder name, such as "SDInfo\…".
                        ZipFile.CreateFromDirectory(
                            Path.Combine(c.ReportDir.FullName, "SDInfo"),
                            Path.Combine(FinalReportDir.FullName, "SDInfo.zip"),
                            CompressionLevel.Optimal, true);
                    }
                    catch (Exception ex) { DiagnosticServiceSystem.Logger.Warn(ex.Message + "\r\n" + ex.StackTrace + "\r\n"); }
                    try
                    {
                        ZipFile.CreateFromDirectory(
                            Path.Combine(c.ReportDir.FullName, "Windows"),
                            Path.Combine(FinalReportDir.FullName, "Windows.zip"),
                            CompressionLevel.Optimal, true);
                    }
                    catch (Exception ex) { DiagnosticServiceSystem.Logger.Warn(ex.Message + "\r\n" + ex.StackTrace + "\r\n"); }
                    try
                    {
                        ZipFile.CreateFromDirectory(
                            Path.Combine(c.ReportDir.FullName, "Logs"),
                            Path.Combine(FinalReportDir.FullName, "Logs.zip"),
                            CompressionLevel.Optimal, true);


                    }
                    catch (Exception ex) { DiagnosticServiceSystem.Logger.Warn(ex.Message + "\r\n" + ex.StackTrace + "\r\n"); }

                    // The user's KOMPAS-3D folder is archived only when a KOMPAS-family collector
                    // was created in this request.
                    if (IsProcessKOMPAS)
                    {
                        try
                        {
                            // Uses the local CreateFromDirectory so that files whose full path
                            // contains "\SHAFT\" can be filtered out. That method also skips
                            // individual files that cannot be read instead of failing the whole
                            // archive.
                            CreateFromDirectory(
                                new DirectoryInfo(Path.Combine(c.UserAppdataPath.FullName, "Welletec", "KOMPAS-3D")).FullName,
                                Path.Combine(FinalReportDir.FullName, "WELLETEC.zip"),
                                CompressionLevel.Optimal,
                                true,
                                fileName => !fileName.Contains(@"\SHAFT\"));
                        }
                        catch (Exception ex) { DiagnosticServiceSystem.Logger.Warn(ex.Message + "\r\n" + ex.StackTrace + "\r\n"); }
                    }

                    try
                    {
                        ZipFile.CreateFromDirectory(
                            Path.Combine(c.ReportDir.FullName, "MiniDumps"),
                            Path.Combine(FinalReportDir.FullName, "Dumps.zip"),
                            CompressionLevel.Optimal, true);

                    }
                    catch (Exception ex) { DiagnosticServiceSystem.Logger.Warn(ex.Message + "\r\n" + ex.StackTrace + "\r\n"); }

                    try
                    {
                        // Adds version.txt holding this service's own assembly file version.
                        CollectExeVersion(FinalReportDir.FullName);
                    }
                    catch (Exception ex) { DiagnosticServiceSystem.Logger.Warn(ex.Message + "\r\n" + ex.StackTrace + "\r\n"); }

                    // Removes the collector's raw working folder, so only the zip files and
                    // version.txt remain in the final folder.
                    c.ReportDir.Delete(true);

                    // Passes the folder, the collector's on-request flag and any error text on to
                    // SendReport, which handles local storage or copying and the client
                    // notifications.
                    SendReport(FinalReportDir.FullName, "Запрос", "Запрос", "Выполнен сбор информации о запущенных приложениях SELTERIA.", c.IsUponRequest, c.ErrorInformation);
                }
            });

            // Used by the event log path: Log_EntryWritten posts CreateReport here so that
            // children are created inside message processing.
            Receive<CreateReport>(r => CreateReportInstace(r));

            Receive<Terminated>(t => DiagnosticServiceSystem.Logger.Error($"Актор {t.ActorRef.Path} был уничтожен, AddressTerminated = {t.AddressTerminated}, Existence confirmed = {t.ExistenceConfirmed}"));
        }
        /// <summary>
        /// Maps a process name to a collector child named "Creator" plus the report id. Names with
        /// no case create nothing, and CollectMinidumps treats that as Nobody and drops the process
        /// from the expected total.
        /// </summary>
        private void CreateReportInstace(CreateReport r)
        {
            try
            {
                switch (r.ProcessName)
                {
                    case "Configurator":

                        try
                        {
                            // Configurator processes are told apart by their WMI command line. The
                            // checks run in order Loodsman, Vertical, CuttingModes, so a command
                            // line containing both "Loodsman" and "Vertical" gets the Loodsman
                            // collector. If the process is gone, commandLine is null, the
                            // resulting exception is swallowed by the empty catch, and no child is
                            // created.
                            using (var searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {r.ProcessId}"))
                            {
                                using (var objects = searcher.Get())
                                {
                                    var commandLine = objects.Cast<ManagementBaseObject>().SingleOrDefault()?["CommandLine"]?.ToString();
                                    if (commandLine.Contains("Loodsman"))
                                    {
                                        Context.ActorOf(Props.Create<DiagnosticReportCreatorLoodsman>(() => new DiagnosticReportCreatorLoodsman(r.ProcessId, r.ProcessName, r.DisplayName)), "Creator" + r.ReportId);
                                    }
                                    else if (commandLine.Contains("Vertical"))
                                    {
                                        Context.ActorOf(Props.Create<DiagnosticReportCreatorVertical>(() => new DiagnosticReportCreatorVertical(r.ProcessId, r.ProcessName, r.DisplayName)), "Creator" + r.ReportId);
                                    }
                                    else if (commandLine.Contains("CuttingModes"))
                                    {
                                        Context.ActorOf(Props.Create<DiagnosticReportCreatorCuttingRates>(() => new DiagnosticReportCreatorCuttingRates(r.ProcessId, r.ProcessName, r.DisplayName)), "Creator" + r.ReportId);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }

                        break;
                    case "KOMPAS":
                    case "kHome":
                    case "kStudy":
                    case "kPro":
                    case "kSPDS":
                    case "ksinvisible":
                    case "kViewer":
                        Context.ActorOf(Props.Create<DiagnosticReportCreatorKOMPAS>(() => new DiagnosticReportCreatorKOMPAS(r.ProcessId, r.ProcessName, r.DisplayName)), "Creator" + r.ReportId);
                        // Tells the report assembly step to include the KOMPAS-3D user folder.
                        IsProcessKOMPAS = true;
                        break;
                    case "Loodsman":
                    case "LoodsmanAgent":
                    case "LWFDesign":
                    case "WinImport":
                    case "ImportDesigner":
                    case "AppServerLoadBalancer":
                    case "AppServerLoadTracker":
                    case "Welletec.Plm.AppServer":
                    case "Welletec.Plm.AppServerNativeHost":
                    case "LoodsmanMailService":
                    case "LWFAuditSvc":
                        Context.ActorOf(Props.Create<DiagnosticReportCreatorLoodsman>(() => new DiagnosticReportCreatorLoodsman(r.ProcessId, r.ProcessName, r.DisplayName)), "Creator" + r.ReportId);
                        break;
                    case "Polynom":
                    case "ReferencesEditor":
                    case "DataImport":
                    case "Administrator":
                    case "PartLib":
                    case "PolynomApiService":
                        Context.ActorOf(Props.Create<DiagnosticReportCreatorPolinom>(() => new DiagnosticReportCreatorPolinom(r.ProcessId, r.ProcessName, r.DisplayName)), "Creator" + r.ReportId);
                        break;
                    case "Vertical":
                    case "MigrationAssistant":
                    case "BuildReport":
                    case "Reports":
                    case "ReportManager":
                        Context.ActorOf(Props.Create<DiagnosticReportCreatorVertical>(() => new DiagnosticReportCreatorVertical(r.ProcessId, r.ProcessName, r.DisplayName)), "Creator" + r.ReportId);
                        break;
                    case "ProfilesEditor":
                        Context.ActorOf(Props.Create<DiagnosticReportCreatorProfile>(() => new DiagnosticReportCreatorProfile(r.ProcessId, r.ProcessName, r.DisplayName)), "Creator" + r.ReportId);
                        break;
                    case "ModNorm":
                    case "CalcEditor":
                        Context.ActorOf(Props.Create<DiagnosticReportCreatorModNorm>(() => new DiagnosticReportCreatorModNorm(r.ProcessId, r.ProcessName, r.DisplayName)), "Creator" + r.ReportId);
                        break;
                    case "WorkNorm":
                    case "NormConfig":
                        Context.ActorOf(Props.Create<DiagnosticReportCreatorWorkNorm>(() => new DiagnosticReportCreatorWorkNorm(r.ProcessId, r.ProcessName, r.DisplayName)), "Creator" + r.ReportId);
                        break;
                    case "CuttingRates":
                    case "CuttingModes":
                    case "WeldingConfig":
                        Context.ActorOf(Props.Create<DiagnosticReportCreatorCuttingRates>(() => new DiagnosticReportCreatorCuttingRates(r.ProcessId, r.ProcessName, r.DisplayName)), "Creator" + r.ReportId);
                        break;
                    case "MEditor":
                        Context.ActorOf(Props.Create<DiagnosticReportCreatorEdizm>(() => new DiagnosticReportCreatorEdizm(r.ProcessId, r.ProcessName, r.DisplayName)), "Creator" + r.ReportId);
                        break;
                }
            }
            catch (InvalidActorNameException)
            {
                // The name is already taken by a child from an earlier request or event, so that
                // existing child is kept and nothing new is created.
                return;
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Static, so it needs no actor context. It works out the notification text from whether a
        /// folder was given and from DestinationType. Its finally block always sends three messages
        /// to the client: stop timer, balloon and SendReportData.
        /// </summary>
        public static void SendReport(string CurrentReportDir, string ReportDisplayName, string ReportProcessName, string InterfaceMessage, bool IsUponRequest, string ErrorInformation = null)
        {
            string sHeader = "";
            string sMessage = "";
            string sReportPath = "";
            string sInterfaceMessage = InterfaceMessage;
            int iIconType = 0;
            bool bReportSaved = true;
            int iDestinationType = 0;
            try
            {
                // When the value is missing or not numeric, TryParse leaves iDestinationType at 0,
                // which means local storage.
                int.TryParse(RegistryData.GetLocalMachineReadOnly("DestinationType", "DiagnosticSettings")?.ToString(), out iDestinationType);

                // An empty folder means there is nothing to save: the balloon shows the caller's
                // message with icon 2, and the report is marked as not collected.
                if (string.IsNullOrEmpty(CurrentReportDir))
                {
                    sHeader = "Сбор информации по запросу";
                    sMessage = InterfaceMessage;
                    sReportPath = CurrentReportDir;
                    iIconType = 2;
                    bReportSaved = false;
                }
                else
                {
                    switch (iDestinationType)
                    {
                        // Local mode leaves the folder where it is and reports its path.
                        case 0:
                            sHeader = "Отчет готов для отправки";
                            sMessage = "Локальная копия сохранена в \"" + CurrentReportDir + "\"";
                            sReportPath = CurrentReportDir;
                            iIconType = 1;
                            break;
                        case 1:
                            string sReportsPath = RegistryData.GetLocalMachineReadOnly("ReportsPath", "DiagnosticSettings")?.ToString();
                            // A ReportsPath that is unset or points to a missing folder falls back
                            // to the base ApplicationCrashReports folder, which is created if
                            // needed.
                            if (string.IsNullOrEmpty(sReportsPath) || !Directory.Exists(sReportsPath))
                            {
                                string dirName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "ApplicationCrashReports");
                                if (!Directory.Exists(dirName))
                                {
                                    Directory.CreateDirectory(dirName);
                                }
                                sReportsPath = dirName;
                            }
                            Common.SendReport.SendToDisk(DiagnosticServiceSystem.AgentId, sReportsPath, new DirectoryInfo(CurrentReportDir));
                            sHeader = "Отчет для " + ReportDisplayName + " сохранен";
                            // The client-visible path is built as reportsPath\AgentId\<parent
                            // folder name>\<folder name>. For a CommonReports folder that gives
                            // reportsPath\AgentId\CommonReports\<timestamp>.
                            sReportPath = Path.Combine(sReportsPath, DiagnosticServiceSystem.AgentId, new DirectoryInfo(CurrentReportDir).Parent.Name, new DirectoryInfo(CurrentReportDir).Name);
                            sHeader = "Данные записаны в папку";
                            sMessage = sReportsPath;
                            iIconType = 1;
                            // After the copy, the local folder is deleted so only the destination
                            // copy remains.
                            Directory.Delete(CurrentReportDir, true);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including in the copy or the delete, turns the outcome into an
                // error balloon with icon 3, an empty path and a not-collected flag. The header
                // text is also used as the interface message.
                DiagnosticServiceSystem.Logger.Error("Ошибка копирования архива диагностики: " + ex.Message + "\n\r" + ex.StackTrace);
                sHeader = "Ошибка сохранения отчета";
                sMessage = (ex.Message ?? "");
                iIconType = 3;
                bReportSaved = false;
                sReportPath = "";
                sInterfaceMessage = sHeader;
            }
            finally
            {
                // These sends are in finally, so the client's timer is stopped and it receives a
                // result on every path, even after an exception.
                DiagnosticServiceSystem.actorSystem.ActorSelection(string.Format("akka.tcp://NotificationSystem@localhost:{0}/user/NotificationSupervisor/ServiceTimerDispatcher", DiagnosticServiceSystem.CurrentClientPort)).Tell(new ServiceTimerData
                {
                    HasTimerStarted = false
                });
                DiagnosticServiceSystem.actorSystem.ActorSelection(string.Format("akka.tcp://NotificationSystem@localhost:{0}/user/NotificationSupervisor/NotificationDispatcher", DiagnosticServiceSystem.CurrentClientPort)).Tell(new ShowBalloonMessage
                {
                    Header = sHeader,
                    Message = sMessage,
                    Icon = iIconType,
                    IsServiceDone = true
                });
                // ServerType is true only for destination 0, local storage. CollectionType carries
                // the on-request flag.
                DiagnosticServiceSystem.actorSystem.ActorSelection(string.Format("akka.tcp://NotificationSystem@localhost:{0}/user/NotificationSupervisor/SendReportDispatcher", DiagnosticServiceSystem.CurrentClientPort)).Tell(new SendReportData
                {
                    ReportPath = sReportPath,
                    InterfaceMessage = sInterfaceMessage,
                    CollectionTime = DateTime.Now,
                    CollectionType = IsUponRequest,
                    IsReportCollected = bReportSaved,
                    ServerType = iDestinationType == 0,
                    ProcessName = ReportProcessName,
                    ErrorInformation = ErrorInformation
                });
            }
        }

        protected override void PostStop()
        {
            // Unsubscribes before disposing, so no entry events reach an actor that has stopped.
            log.EntryWritten -= Log_EntryWritten;
            log.Dispose();
        }

        protected override SupervisorStrategy SupervisorStrategy()
        {
            // Any exception in a collector child is logged and that child is stopped, not
            // restarted. The retry settings have no effect under Stop.
            return new OneForOneStrategy(maxNrOfRetries: -1,
                withinTimeRange: null,
                localOnlyDecider: ex =>
                {
                    DiagnosticServiceSystem.Logger.Error("Сборщик данных выдал исключение\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                    return Directive.Stop;
                });
        }

        private void Log_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            // Only Error entries from ".NET Runtime" or "Application Error" whose message names a
            // listed executable are handled.
            if (e.Entry.Source.Equals(".NET Runtime") || e.Entry.Source.Equals("Application Error"))
            {
                if (!string.IsNullOrEmpty(IsWelletecProcess(e.Entry.Message)) && e.Entry.EntryType == EventLogEntryType.Error)
                {
                    string ProcessName = IsWelletecProcess(e.Entry.Message);
                    // Every running process with that name gets a CreateReport, not just the one
                    // named in the entry. No running instance means no collector.
                    List<int> IDs = GetProcessId(ProcessName);
                    foreach (int id in IDs)
                    {
                        string DisplayName = "";
                        try
                        {
                            DisplayName = GetProcessDisplayName(id);
                        }
                        catch (Exception ex)
                        {
                            DiagnosticServiceSystem.Logger.Warn($"Нет сведений о версии процесса {ProcessName} ({id}): {ex.Message}");
                        }
                        // Collector creation is posted to this actor by path, because Context
                        // cannot be used from the event thread.
                        DiagnosticServiceSystem.actorSystem.ActorSelection("/user/DiagnosticSupervisor/DiagnosticEventWatcher").Tell(new CreateReport(id, ProcessName, DisplayName));
                    }
                    if (e.Entry.Source.Equals("Application Error"))
                    {
                        // For Application Error entries, the replacement string at index 8 is
                        // parsed as hexadecimal and used as the id in the collector's name. For
                        // example, "0x1a2c" becomes 6700, so Go goes to "Creator6700".
                        int iProcessId = GetProcessId(e.Entry.ReplacementStrings);
                        if (iProcessId != -1)
                        {
                            // The children are only created once this actor processes the
                            // CreateReport messages posted above. A Go sent to a path with no
                            // actor is not delivered, so the pause gives that processing time
                            // first.
                            Thread.Sleep(1000);
                            // Включим таймер
                            DiagnosticServiceSystem.actorSystem.ActorSelection(string.Format("akka.tcp://NotificationSystem@localhost:{0}/user/NotificationSupervisor/ServiceTimerDispatcher", DiagnosticServiceSystem.CurrentClientPort)).Tell(new ServiceTimerData
                            {
                                HasTimerStarted = true
                            });
                            DiagnosticServiceSystem.actorSystem.ActorSelection("/user/DiagnosticSupervisor/DiagnosticEventWatcher/Creator" + iProcessId.ToString()).Tell(new Go { ErrorInformation = e.Entry.Message });
                        }
                            
                    }
                }
            }
        }

        private List<int> GetProcessId(string ProcessName)
        {
            List<int> pid = new List<int>();
            // Returns the ids of all running processes with this name, or an empty list when none
            // are running.
            foreach (Process p in Process.GetProcessesByName(ProcessName))
            {
                pid.Add(p.Id);
            }
            return pid;
        }

        private int GetProcessId(string[] ReplacementStrings)
        {
            try
            {
                // Convert.ToInt32 with base 16 accepts an optional "0x" prefix. A short array or
                // unparsable text falls to the catch and returns -1, which the caller treats as
                // "send no Go".
                return Convert.ToInt32(ReplacementStrings[8], 16);
            }
            catch { }
            return -1;
        }

        internal static string GetProcessDisplayName(int ProcessId)
        {
            // Throws if the process has exited or its module cannot be read. Log_EntryWritten
            // catches this and uses an empty display name.
            Process p = Process.GetProcessById(ProcessId);
            string ProductInfo = "";
            if (p.MainModule?.FileVersionInfo != null)
                ProductInfo = p.MainModule.FileVersionInfo.ProductName + " " + p.MainModule.FileVersionInfo.ProductVersion;
            return ProductInfo;
        }

        private string IsWelletecProcess(string Message)
        {
            foreach (string WelletecProcess in WelletecProcesses)
            {
                if (Message.ToUpper().Contains(WelletecProcess.ToUpper() + ".EXE"))
                {
                    return WelletecProcess;
                }
            }
            // An empty string means no match, and callers test the result with IsNullOrEmpty.
            return "";
        }

        internal static void CollectExeVersion(string ReportDir)
        {

            System.IO.File.WriteAllText(Path.Combine(ReportDir, "version.txt"), FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion);

        }

        /// <summary>
        /// Works like ZipFile.CreateFromDirectory but adds a per-file filter on the full path. A
        /// file that cannot be added is logged and skipped. FileMode.Create overwrites any existing
        /// archive.
        /// </summary>
        public static void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName, CompressionLevel compressionLevel, bool includeBaseDirectory, Predicate<string> filter)
        {
            if (string.IsNullOrEmpty(sourceDirectoryName))
            {
                throw new ArgumentNullException("sourceDirectoryName");
            }
            if (string.IsNullOrEmpty(destinationArchiveFileName))
            {
                throw new ArgumentNullException("destinationArchiveFileName");
            }

            // Entry names are computed for every file before filtering, so files[i] and
            // entryNames[i] stay aligned by index.
            string[] files = Directory.GetFiles(sourceDirectoryName, "*", SearchOption.AllDirectories);
            string[] entryNames = GetEntryNames(files, sourceDirectoryName, includeBaseDirectory);

            using (FileStream fs = new FileStream(destinationArchiveFileName, FileMode.Create))
            {
                using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    for (int i = 0; i < files.Length; i++)
                    {
                        if (filter.Invoke(files[i]))
                        {
                            try
                            {
                                archive.CreateEntryFromFile(files[i], entryNames[i], compressionLevel);
                            }
                            catch (Exception e) { DiagnosticServiceSystem.Logger.Error(e.Message + "\r\n" + e.StackTrace + "\r\n"); }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Strips the source folder prefix from each full path. With includeBaseName the prefix is
        /// the parent folder, so the folder's own name stays in the entry. For example, source
        /// "C:\A\B" with the base name gives prefix "C:\A", length 4 + 1 = 5, and "C:\A\B\x.txt"
        /// becomes "B\x.txt".
        /// </summary>
        private static string[] GetEntryNames(string[] names, string sourceFolder, bool includeBaseName)
        {
            if (names == null || names.Length == 0)
                return new string[0];

            if (includeBaseName)
                sourceFolder = Path.GetDirectoryName(sourceFolder);

            int length = string.IsNullOrEmpty(sourceFolder) ? 0 : sourceFolder.Length;
            // Adds one character for the separator unless the prefix already ends with one. For
            // example, a prefix of "C:\" stays at length 3, and "C:\A\x.txt" becomes "A\x.txt".
            if (length > 0 && sourceFolder[length - 1] != Path.DirectorySeparatorChar && sourceFolder[length - 1] != Path.AltDirectorySeparatorChar)
                length++;

            var result = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                result[i] = names[i].Substring(length);
            }

            return result;
        }
    }
}
