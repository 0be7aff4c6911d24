/*
 * Collects a diagnostic report for one process as an actor that handles a single Go message and
 * then stops itself. Collect runs the steps in a fixed order: logs, Windows events, minidump, then
 * system info. Each step is wrapped in Try, so a failing step is only logged and the next one
 * still runs. On request, every creator writes into the shared folder named in Go and hands that
 * folder to its parent. After a crash, it fills its own temporary folder, packs it into zip
 * archives under ProgramData and passes them on for sending. Subclasses differ only in the log
 * folder names they give the base constructor.
 */
using Akka.Actor;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Text;
using Welletec.GARVANEX.MiniDump;

namespace Welletec.GARVANEX.DiagnosticService
{
    /// <summary>
    /// Сборщик отчета по одному процессу. По Go собирает в папку отчета журналы программы (Logs),
    /// события Windows (Windows), минидамп (MiniDumps) и сведения о системе (SDInfo).
    /// Наследники называют только папки журналов своей группы программ.
    /// </summary>
    public abstract class DiagnosticReportCreator : ReceiveActor
    {
        protected readonly int ProcessId;
        protected readonly string ProcessName;
        protected readonly string DisplayName;
        /// <summary>
        /// Folder names under WELLETEC whose Logs subfolders are copied from both the owner's
        /// AppData and ProgramData; an empty list copies no logs but still creates an empty Logs
        /// folder.
        /// </summary>
        private readonly string[] LogFolders;

        /// <param name="logFolders">папки в AppData пользователя и в ProgramData: WELLETEC\&lt;папка&gt;\Logs</param>
        protected DiagnosticReportCreator(int processId, string processName, string displayName, params string[] logFolders)
        {
            ProcessId = processId;
            ProcessName = processName;
            DisplayName = displayName;
            LogFolders = logFolders;
            // The actor accepts only Go, and Collect ends with Context.Stop(Self), so one creator
            // serves exactly one report.
            Receive<Go>(go => Collect(go));
        }

        private void Collect(Go go)
        {
            // Only the creator marked IsOnce stamps the shared report time, so a request served by
            // several creators records it once.
            if (go.IsOnce)
                DiagnosticEventWatcher.ReportTime = DateTime.Now;
            // по запросу все сборщики пишут в одну папку, при сбое у сборщика своя
            DirectoryInfo reportDir = Directory.CreateDirectory(go.IsUponRequest ? go.TempDirName : Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            // Resolved once and used both for copying user logs and, on request, returned to the
            // parent in CreatorCompleted.
            DirectoryInfo userAppdataPath = GetUserAppdataPath();

            Try(() => CollectLogs(reportDir, userAppdataPath));
            Try(() => CollectEvents(reportDir));
            Try(() => CollectDump(reportDir, !go.IsUponRequest));
            // System info comes from the single IsOnce creator of a request, or from every crash
            // creator, since each crash report stands alone in its own folder.
            if (go.IsOnce || !go.IsUponRequest)
            {
                Try(() => CollectSystemInfo(reportDir));
                // Sent even when CollectSystemInfo failed, because Try only logs the failure.
                Context.Parent.Tell(new IsSDInfoComplete { IsComplete = true });
            }

            // On request the parent receives the folder as it is; after a crash SendCrashReport
            // archives and deletes it.
            if (go.IsUponRequest)
                Context.Parent.Tell(new CreatorCompleted { ReportDir = reportDir, UserAppdataPath = userAppdataPath, IsUponRequest = true, ErrorInformation = go.ErrorInformation });
            else
                Try(() => SendCrashReport(reportDir, go.ErrorInformation));
            // A second report for the same process needs a new creator actor.
            Context.Stop(Self);
        }

        /// <summary>
        /// Turns any exception from one step into a warning with message and stack trace, so the
        /// steps in Collect stay independent of each other.
        /// </summary>
        private static void Try(Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Warn(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
        }

        /// <summary>
        /// Папка AppData\Roaming владельца процесса; если его не узнать, то папка службы
        /// </summary>
        private DirectoryInfo GetUserAppdataPath()
        {
            // Fallback is the ApplicationData folder of the account the service runs under; it is
            // kept if any lookup below throws.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            try
            {
                using (var process = new ManagementObject($"Win32_Process.Handle='{ProcessId}'"))
                {
                    object[] owner = new object[2];
                    // GetOwner fills the array with user and domain; only the user name is kept,
                    // and it is stored before the SID lookup so it survives a later failure.
                    process.InvokeMethod("GetOwner", owner);
                    DiagnosticEventWatcher.UserName = owner[0]?.ToString();
                    object[] sid = new object[1];
                    process.InvokeMethod("GetOwnerSid", sid);
                    // The profile key for the owner's SID gives ProfileImagePath, and <profile>
                    // becomes <profile>\AppData\Roaming; a missing key or value throws and is
                    // caught below, leaving the fallback.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid[0]))
                        path = Path.Combine(key.GetValue("ProfileImagePath").ToString(), "AppData", "Roaming");
                }
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Debug($"Владелец процесса {ProcessId} не определен: {ex.Message}");
            }
            return new DirectoryInfo(path);
        }

        private void CollectLogs(DirectoryInfo reportDir, DirectoryInfo userAppdataPath)
        {
            DirectoryInfo logs = reportDir.CreateSubdirectory("Logs");
            // Each entry, e.g. Loodsman, lands in Logs\Loodsman\AppData from the owner's profile
            // and in Logs\Loodsman\ProgramData from the machine-wide folder.
            foreach (string folder in LogFolders)
            {
                Copy(new DirectoryInfo(Path.Combine(userAppdataPath.FullName, "WELLETEC", folder, "Logs")), Path.Combine(logs.FullName, folder, "AppData"));
                Copy(new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", folder, "Logs")), Path.Combine(logs.FullName, folder, "ProgramData"));
            }
        }

        /// <summary>
        /// Копирует папку; файлы, открытые программой на запись, тоже
        /// </summary>
        private static void Copy(DirectoryInfo source, string target)
        {
            // A missing source is skipped without creating the target, so absent log folders leave
            // no empty folders in the report.
            if (!source.Exists)
                return;
            Directory.CreateDirectory(target);
            // ReadWrite and Delete sharing lets files still held open for writing by the running
            // program be read; File.Create overwrites a target of the same name.
            foreach (FileInfo file in source.GetFiles())
                using (FileStream from = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (FileStream to = File.Create(Path.Combine(target, file.Name)))
                    from.CopyTo(to);
            // Recurses so the whole subtree keeps its layout under target.
            foreach (DirectoryInfo dir in source.GetDirectories())
                Copy(dir, Path.Combine(target, dir.Name));
        }

        /// <summary>
        /// События журналов Application и System за последний час, от новых к старым
        /// </summary>
        private void CollectEvents(DirectoryInfo reportDir)
        {
            DirectoryInfo windows = reportDir.CreateSubdirectory("Windows");
            DateTime from = DateTime.Now.AddHours(-1);
            // Each log is read in its own Try, so a failure on Application still lets System be
            // written.
            foreach (string logName in new[] { "Application", "System" })
                Try(() =>
                {
                    StringBuilder text = new StringBuilder();
                    using (EventLog log = new EventLog(logName))
                    {
                        EventLogEntryCollection entries = log.Entries;
                        // Reads from the newest entry backwards and breaks at the first one older
                        // than from, so only the last hour is walked.
                        for (int i = entries.Count - 1; i >= 0; i--)
                        {
                            EventLogEntry e = entries[i];
                            if (e.TimeGenerated < from)
                                break;
                            text.AppendLine($"{e.TimeGenerated:yyyy-MM-dd HH:mm:ss}\t{e.EntryType}\t{e.Source}\t{e.InstanceId}\r\n{e.Message}\r\n");
                        }
                    }
                    // The process name and id in the file name keep files of several creators
                    // apart in a shared request folder; a quiet hour still writes an empty file.
                    File.WriteAllText(Path.Combine(windows.FullName, $"{logName}_{ProcessName}_{ProcessId}.txt"), text.ToString());
                });
        }

        /// <summary>
        /// Переносит минидамп процесса в MiniDumps; при сбое сначала снимает его сам
        /// </summary>
        private void CollectDump(DirectoryInfo reportDir, bool isCrash)
        {
            // After a crash the dump is taken here: the helper lists every running watched
            // process, and RemoveAll keeps only this one, so a single dump file is written.
            if (isCrash)
                using (GARVANEXMiniDump cm = new GARVANEXMiniDump { MinidumpPath = reportDir.FullName })
                {
                    cm.ProcessesInfo.RemoveAll(p => Convert.ToInt32(p[0]) != ProcessId);
                    cm.RunCollectors();
                    // The helper's messages go to the debug log only, because RunCollectors
                    // records dump failures as messages instead of throwing.
                    cm.OtputMessages.ForEach(m => DiagnosticServiceSystem.Logger.Debug(m));
                }
            // On request no dump is taken; in both cases files named *_<ProcessId>.dmp already in
            // the folder are moved, and MiniDumps is created only when such a file exists, so
            // SendCrashReport skips Dumps.zip when there is none.
            foreach (FileInfo dump in reportDir.GetFiles($"*_{ProcessId}.dmp"))
                dump.MoveTo(Path.Combine(reportDir.CreateSubdirectory("MiniDumps").FullName, dump.Name));
        }

        private static void CollectSystemInfo(DirectoryInfo reportDir)
        {
            DirectoryInfo sdInfo = reportDir.CreateSubdirectory("SDInfo");
            ComputerInfo ci = new ComputerInfo();
            // Shifting by 20 turns bytes into whole megabytes, e.g. 8589934592 >> 20 = 8192.
            StringBuilder text = new StringBuilder()
                .AppendLine($"ОС: {ci.OSFullName} {Environment.OSVersion} {(Environment.Is64BitOperatingSystem ? "x64" : "x86")}")
                .AppendLine($"Компьютер: {Environment.MachineName}, процессоров: {Environment.ProcessorCount}")
                .AppendLine($"Память, МБ: всего {ci.TotalPhysicalMemory >> 20}, свободно {ci.AvailablePhysicalMemory >> 20}")
                .AppendLine("Процессы:");
            // Lists every process visible to the service as id and name, one per line.
            foreach (Process p in Process.GetProcesses())
                text.AppendLine($"{p.Id}\t{p.ProcessName}");
            File.WriteAllText(Path.Combine(sdInfo.FullName, "SystemInfo.txt"), text.ToString());

            // DxDiag.txt пишет плагин диагностики
            string dxDiag = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "ApplicationCrashReports", "DxDiag.txt");
            // Copied only if present; true overwrites a copy already in SDInfo.
            if (File.Exists(dxDiag))
                File.Copy(dxDiag, Path.Combine(sdInfo.FullName, "DxDiag.txt"), true);
        }

        /// <summary>
        /// Отчет о сбое: архивы папок в ApplicationCrashReports\&lt;процесс&gt;\&lt;время&gt;, затем отправка плагину
        /// </summary>
        private void SendCrashReport(DirectoryInfo reportDir, string errorInformation)
        {
            // One folder per program and crash time, down to seconds.
            DirectoryInfo crashDir = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "ApplicationCrashReports", ProcessName, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")));
            // Missing folders are skipped, and MiniDumps is archived as Dumps.zip;
            // includeBaseDirectory true puts the folder itself at the top of each archive.
            foreach (string folder in new[] { "SDInfo", "Windows", "Logs", "MiniDumps" })
                if (Directory.Exists(Path.Combine(reportDir.FullName, folder)))
                    ZipFile.CreateFromDirectory(Path.Combine(reportDir.FullName, folder), Path.Combine(crashDir.FullName, (folder == "MiniDumps" ? "Dumps" : folder) + ".zip"), CompressionLevel.Optimal, true);
            DiagnosticEventWatcher.CollectExeVersion(crashDir.FullName);
            // Deleted only after all archives are written, and SendReport is given crashDir rather
            // than this folder.
            reportDir.Delete(true);
            DiagnosticEventWatcher.SendReport(crashDir.FullName, DisplayName, ProcessName, "Выполнен сбор информации о сбое приложения " + ProcessName + ".", false, errorInformation);
        }
    }

    /// <summary>
    /// Each subclass fixes only the log folder names for one program group; everything else comes
    /// from the base class.
    /// </summary>
    public class DiagnosticReportCreatorKOMPAS : DiagnosticReportCreator
    {
        public DiagnosticReportCreatorKOMPAS(int processId, string processName, string displayName) : base(processId, processName, displayName, "KOMPAS-3D") { }
    }

    public class DiagnosticReportCreatorLoodsman : DiagnosticReportCreator
    {
        /// <summary>
        /// With two names, both Loodsman and AppServer logs are copied, each into its own subfolder
        /// of Logs.
        /// </summary>
        public DiagnosticReportCreatorLoodsman(int processId, string processName, string displayName) : base(processId, processName, displayName, "Loodsman", "AppServer") { }
    }

    public class DiagnosticReportCreatorPolinom : DiagnosticReportCreator
    {
        public DiagnosticReportCreatorPolinom(int processId, string processName, string displayName) : base(processId, processName, displayName, "Polynom") { }
    }

    public class DiagnosticReportCreatorVertical : DiagnosticReportCreator
    {
        public DiagnosticReportCreatorVertical(int processId, string processName, string displayName) : base(processId, processName, displayName, "Vertical", "Reports") { }
    }

    public class DiagnosticReportCreatorProfile : DiagnosticReportCreator
    {
        public DiagnosticReportCreatorProfile(int processId, string processName, string displayName) : base(processId, processName, displayName, "ProfilesEditor") { }
    }

    public class DiagnosticReportCreatorModNorm : DiagnosticReportCreator
    {
        public DiagnosticReportCreatorModNorm(int processId, string processName, string displayName) : base(processId, processName, displayName, "ModNorm") { }
    }

    public class DiagnosticReportCreatorWorkNorm : DiagnosticReportCreator
    {
        public DiagnosticReportCreatorWorkNorm(int processId, string processName, string displayName) : base(processId, processName, displayName, "WorkNorm") { }
    }

    public class DiagnosticReportCreatorCuttingRates : DiagnosticReportCreator
    {
        public DiagnosticReportCreatorCuttingRates(int processId, string processName, string displayName) : base(processId, processName, displayName, "CuttingRates", "WeldingConfig") { }
    }

    public class DiagnosticReportCreatorEdizm : DiagnosticReportCreator
    {
        public DiagnosticReportCreatorEdizm(int processId, string processName, string displayName) : base(processId, processName, displayName, "Edizm") { }
    }
}
