/*
 * View model for the diagnostic notification control. It starts a local Akka.NET actor system and
 * reads the agent id and component versions. It also keeps an observable, newest-first list of
 * diagnostic reports that mirrors a SQLite table reached through DiagnosticSQLiteEngine.
 * Background work goes to actors created per task: on-request collection, a timeout, and deleting
 * a folder the user may not delete. Enabled starts false and becomes true only after the dxdiag
 * dump finishes in the background. ReadDatabaseReports replaces Reports wholesale, while AddReport
 * and RemoveReport change the list and the table together.
 */
using Akka.Actor;
using Akka.Configuration;
using Welletec.GARVANEX.SystemDiagnostic;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Welletec.GARVANEX.DiagnosticService.Common;
using System.ComponentModel;
using System.Timers;
using Welletec.AU.PluginConnector;

namespace Welletec.AU.DiagnosticNotificationPlugin.Controls
{
    public class DiagnosticNotificationModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null if CreateActorSystem fails; every ActorOf call in this class runs inside a
        /// try block, so in that case such calls are only logged.
        /// </summary>
        public ActorSystem NotificationSystem;
        public readonly Logger Logger;
        /// <summary>
        /// One-shot timer started by CollectDiagnosticUponRequest; if it elapses, TimedEvent
        /// handles the timeout.
        /// </summary>
        public System.Timers.Timer Timer;
        public DiagnosticSQLiteEngine SQLEngine;
        DiagnosticNotificationControl owner;
        public DiagnosticNotificationControl Owner
        {
            get { return owner; }
            set 
            {
                owner = value;
                OnPropertyChanged("Owner");
            }
        }

        public string agentId;
        /// <summary>
        /// Set once in the constructor from the registry; empty when the lookup throws.
        /// </summary>
        public string AgentId
        {
            get { return agentId; }
            set
            {                
                agentId = value;
                OnPropertyChanged("AgentId");
            }
        }

        public string assemblyversion;
        public string AssemblyVersion
        {
            get { return assemblyversion; }
            set
            {
                assemblyversion = value;
                OnPropertyChanged("AssemblyVersion");
            }
        }

        public string pluginversion;
        public string PluginVersion
        {
            get { return pluginversion; }
            set
            {
                pluginversion = value;
                OnPropertyChanged("PluginVersion");
            }
        }

        private bool inProgress;
        /// <summary>
        /// Setting this also sets Enabled to the opposite value, so the control is disabled while a
        /// collection runs and re-enabled when InProgress is cleared.
        /// </summary>
        public bool InProgress
        {
            get
            {
                return inProgress;
            }
            set
            {
                inProgress = value;
                Enabled = !value;
                OnPropertyChanged("InProgress");
            }
        }
        private bool enabled = true;
        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
                OnPropertyChanged("Enabled");
            }
        }

        private string messageheader;
        public string MessageHeader
        {
            get
            {
                return messageheader;
            }
            set
            {
                messageheader = value;
                OnPropertyChanged("MessageHeader");
            }
        }

        private string messagetext;
        public string MessageText
        {
            get
            {
                return messagetext;
            }
            set
            {
                messagetext = value;
                OnPropertyChanged("MessageText");
            }
        }

        private bool isinitialized;
        public bool IsInitialized
        {
            get
            {
                return isinitialized;
            }
            set
            {
                isinitialized = value;
                OnPropertyChanged("IsInitialized");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The setters pass literal property names; a call without an argument uses the calling
        /// member's name instead.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string prop = "")
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        private ObservableCollection<DiagnosticReportContainer> reports;
        /// <summary>
        /// Коллекция ссылок на сохраненные сообщения
        /// </summary>
        public ObservableCollection<DiagnosticReportContainer> Reports
        {
            get
            {
                return reports;
            }
            set
            {
                reports = value;
                OnPropertyChanged("Reports");
            }
        }

        /// <summary>
        /// Choices for how many records to show. Period -1 means all records and matches the
        /// default LimitSize of ReadDatabaseReports. PeriodContainer.ToString renders these as
        /// "Все", "10 записей" and so on.
        /// </summary>
        private ObservableCollection<PeriodContainer> periods = new ObservableCollection<PeriodContainer>()
        {
            new PeriodContainer() { Period = -1, PeriodText = "Все"},
            new PeriodContainer() { Period = 10, PeriodText = "записей"},
            new PeriodContainer() { Period = 50, PeriodText = "записей"},
            new PeriodContainer() { Period = 100, PeriodText = "записей"},
        };
        public ObservableCollection<PeriodContainer> Periods
        {
            get { return periods; }
            set
            {
                periods = value;
                OnPropertyChanged("Periods");
            }
        }

        private DateTime startreportdatetime;
        public DateTime StartReportDateTime
        {
            get
            {
                return startreportdatetime;
            }
            set
            {
                startreportdatetime = value;
                OnPropertyChanged("StartReportDateTime");
            }
        }

        private DateTime endreportdatetime;
        public DateTime EndReportDateTime
        {
            get
            {
                return endreportdatetime;
            }
            set
            {
                endreportdatetime = value;
                OnPropertyChanged("EndReportDateTime");
            }
        }

        /// <summary>
        /// Holds the mutex returned by PluginMutex.AddWorkMutex when a requested collection starts;
        /// null until then.
        /// </summary>
        public Mutex onwork = null;
        /// <summary>
        /// Конструктор
        /// </summary>
        public DiagnosticNotificationModel()
        {
    
            // Order matters: InProgress = false also sets Enabled to true, so Enabled is set back
            // to false right after. It turns true again only when GetDxDiagAsync finishes or
            // fails.
            InProgress = false;
            Enabled = false;
        
            Logger = LogManager.GetCurrentClassLogger();
    
            SQLEngine = new DiagnosticSQLiteEngine();

            // CreateActorSystem logs its own failures and returns false instead of throwing, so
            // IsInitialized becomes false and construction continues.
            try
            {
                IsInitialized = CreateActorSystem();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + " " +ex.StackTrace);
                throw ex;
            }

            try
            {
                // Reads the AgentSupervisor value under HKLM. When the value is absent, GetValue
                // returns its default, a freshly generated GUID in braces format, so the id then
                // differs between runs. If the subkey itself is missing, OpenSubKey returns null,
                // the chained call throws and AgentId becomes empty.
                AgentId = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default)?.OpenSubKey("SOFTWARE\\WELLETEC\\GARVANEX3.0", false).GetValue("AgentSupervisor", Guid.NewGuid().ToString("B")).ToString();
            }
            catch
            {
                AgentId = "";
            }
            try
            {
                // Looks up the file version of the diagnostic service executable in the plugin
                // folder beside the entry assembly. On any failure the text is empty and the error
                // is logged.
                string path = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);                
                var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(path, "Plugins\\DiagnosticServicePlugin\\Welletec.GARVANEX.DiagnosticService.exe")).FileVersion;
                AssemblyVersion = "Версия службы: " + version;
            }
            catch (Exception ex)
            {
                AssemblyVersion = "";
                Logger.Error(ex.Message + " " + ex.StackTrace);
            }

            try
            {
                string path = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                // Does the same lookup for this plugin's DLL in the same folder.
                var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(path, "Plugins\\DiagnosticServicePlugin\\Welletec.AU.DiagnosticNotificationPlugin.dll")).FileVersion;
                PluginVersion = "Версия плагина: " + version;
            }
            catch (Exception ex)
            {
                PluginVersion = "";
                Logger.Error(ex.Message + " " + ex.StackTrace);
            }

            try
            {
                // Runs in the background, and its task sets Enabled once the file is written. A
                // failure of the task is caught inside GetDxDiagAsync, which also sets Enabled.
                GetDxDiagAsync();
            }
            catch (Exception ex)
            {
                // Reached only if starting GetDxDiagAsync throws synchronously; the control is
                // then enabled at once.
                Enabled = true;
                Logger.Error(ex.Message + " " + ex.StackTrace);
            }
            
            // 300000 ms is five minutes. AutoReset false makes the timer fire at most once per
            // Start.
            Timer = new System.Timers.Timer() { Interval = 300000, AutoReset = false };
            Timer.Elapsed += new ElapsedEventHandler(TimedEvent);
            
        }

        /// <summary>
        /// Declared async void so the constructor can start it without waiting. An exception from
        /// WriteDxDiagIntoFile surfaces at the await and lands in the catch, which still enables
        /// the control. On success Enabled is set on a thread-pool thread.
        /// </summary>
        private async void GetDxDiagAsync()
        {
            try
            {
                await Task.Run(() =>
                {
                    DxDiagInfo.WriteDxDiagIntoFile();
                    Enabled = true;
                });
            }
            catch (Exception ex)
            {
                Enabled = true;
                Logger.Error(ex.Message + " " + ex.StackTrace);
            }
        }

       
        // Обработчик события, указанного в Timer.Elapsed
        private void TimedEvent(Object Source, ElapsedEventArgs e)
        {
            try
            {
                // Logs the configured interval in milliseconds, e.g. 300000, then starts a
                // one-time actor to handle the timeout.
                Logger.Error(string.Format("Истекло время ожидания сбора отчета ({0} мсек.)", Timer.Interval));
                NotificationSystem.ActorOf(Props.Create(() => new DiagErrorTimeoutTimedEventOneTimeActor()));
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Создает актор-систему и актор-супервизор
        /// </summary>
        private bool CreateActorSystem()
        {
            // Any exception, whether from creating the system or the supervisor, is logged and
            // reported as false rather than thrown.
            try
            {
                // Uses the remote provider on localhost with port 0, so the operating system
                // assigns a free TCP port on each run. Akka logging goes through NLog at WARNING
                // level, with debug logging of received messages, lifecycle and unhandled messages
                // switched on.
                NotificationSystem = ActorSystem.Create("NotificationSystem", ConfigurationFactory.ParseString(
                @"
                akka 
                { 
                    stdout-loglevel = WARNING
                    loglevel = WARNING
                    log-config-on-start = on
                    loggers = [""Akka.Logger.NLog.NLogLogger, Akka.Logger.NLog""]
                    actor.provider = remote
                    remote 
                    {
                        dot-netty.tcp 
                        {
                            maximum-frame-size = 4000000b
                            hostname = localhost
                            port = 0         
                        }
                    }
                    actor
                    {
                        debug 
                        {
                            receive = on # log any received message
                            autoreceive= on # log automatically received messages, e.g. PoisonPill
                            lifecycle = on # log actor lifecycle changes
                            event-stream = on # log subscription changes for Akka.NET event stream
                            unhandled = on # log unhandled messages sent to actors
                        }
                    }
                }"));
                NotificationSystem.ActorOf(Props.Create(() => new NotificationSupervisor()), "NotificationSupervisor");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + " " + ex.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// Запуск сбора отчета по требованию
        /// </summary>
        public void CollectDiagnosticUponRequest()
        {
            try
            {
                Logger.Info("Запущен сбор отчета по требованию");
                // The collection actor is created first. If that throws, the mutex, InProgress and
                // the timer are left untouched and the error is only logged.
                NotificationSystem.ActorOf(Props.Create(() => new CollectMinidumpsUponRequestOneTimeActor()));
                onwork = PluginMutex.AddWorkMutex();
                // Disables the control through the InProgress setter, clears the previous message
                // and starts the five-minute timeout.
                InProgress = true;
                MessageHeader = "";
                MessageText = "";
                Timer.Start();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + ex.StackTrace);
            }
        }

        public void AddReport(DiagnosticReportContainer Report)
        {
            // Index 0 keeps the list newest-first. Reports must already be set, which
            // ReadDatabaseReports does. The in-memory insert happens before, and independently of,
            // the database insert.
            Reports.Insert(0, Report);
            try
            {
                // Parameters feed the ReportTable_Insert statement stored in the project
                // resources; the new row is written as not deleted.
                SQLEngine.ExecuteNonQuery(Properties.Resources.ReportTable_Insert,
                    new SQLiteParameter("@collectiontype", Report.CollectionType),
                    new SQLiteParameter("@servertype", Report.ServerType),
                    new SQLiteParameter("@reportdatetime", Report.ReportDateTime),
                    new SQLiteParameter("@path", Report.ReportPath),
                    new SQLiteParameter("@errorid", Report.ErrorID),
                    new SQLiteParameter("@sentflag", Report.IsSent),
                    new SQLiteParameter("@result", Report.IsCollected),
                    new SQLiteParameter("@processname", Report.ProcessName),
                    new SQLiteParameter("@info", Report.ReportInformation),
                    new SQLiteParameter("isdeleted", false)
                );
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + ex.StackTrace);
            }
        }

        public void RemoveReport(DiagnosticReportContainer Report)
        {
            // The report leaves the list first. The ReportTable_Remove statement then receives
            // isdeleted = true along with the report's path, process name, info and report time.
            Reports.Remove(Report);
            try
            {
                SQLEngine.ExecuteNonQuery(Properties.Resources.ReportTable_Remove,
                    new SQLiteParameter("@isdeleted", true),
                    new SQLiteParameter("@path", Report.ReportPath),
                    new SQLiteParameter("@processname", Report.ProcessName),
                    new SQLiteParameter("@info", Report.ReportInformation),
                    new SQLiteParameter("@reportdatetime", Report.ReportDateTime)
                );
                // The folder is deleted recursively only when a path is stored and the directory
                // still exists. Errors other than access denial, such as a file in use, reach the
                // outer catch and are logged.
                if (!string.IsNullOrEmpty(Report.ReportPath) && Directory.Exists(Report.ReportPath))
                {
                    try { Directory.Delete(Report.ReportPath, true); }
                    catch (UnauthorizedAccessException)
                    {
                        // Папки отчетов создает служба диагностики: то, что пользователю удалить нельзя, удаляет она
                        var dir = new DirectoryInfo(Report.ReportPath);
                        NotificationSystem.ActorOf(Props.Create(() => new DeleteDirectoryOneTimeActor(dir)));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Чтение отчетов из базы данных 
        ///</summary>
        public void ReadDatabaseReports(int LimitSize = -1)
        {
            // An end earlier than the start returns at once and leaves Reports unchanged.
            if (EndReportDateTime < StartReportDateTime) return;
            // LimitSize is passed to ReportTable_SelectAll unchanged; -1 is the value of the "Все"
            // entry in Periods.
            var table = SQLEngine.ExecuteReader(Properties.Resources.ReportTable_SelectAll,
                                                new SQLiteParameter("@limitsize", LimitSize),
                                                new SQLiteParameter("@endreportdatetime", EndReportDateTime),
                                                new SQLiteParameter("@startreportdatetime", StartReportDateTime)
                                               );
            // A new collection replaces the old one and raises PropertyChanged for Reports so
            // bound views pick it up. Rows are then added to it one by one.
            Reports = new ObservableCollection<DiagnosticReportContainer>();
            foreach (System.Data.DataRow row in table.Rows)
            {
                try
                {
                    var RDateTime = DateTime.Parse(row["ReportDateTime"].ToString());
                    // Rebuilding the DateTime drops fractions of a second: 14:05:09.734 becomes
                    // 14:05:09.
                    RDateTime = new DateTime(RDateTime.Year, RDateTime.Month, RDateTime.Day, RDateTime.Hour, RDateTime.Minute, RDateTime.Second);
                    DateTime SDateTime;
                    try
                    {
                        // A missing or unparsable sending time falls back to default(DateTime),
                        // which is DateTime.MinValue.
                        SDateTime = DateTime.Parse(row["SendingDateTime"].ToString());
                        SDateTime = new DateTime(SDateTime.Year, SDateTime.Month, SDateTime.Day, SDateTime.Hour, SDateTime.Minute, SDateTime.Second);
                    }
                    catch
                    {
                        SDateTime = new DateTime();
                    }
                    // Flags are stored as integers where 1 means true, and an empty ErrorID
                    // becomes 0. Enum columns accept either the member name or its number. A row
                    // that fails any conversion is logged and skipped, while the other rows still
                    // load.
                    Reports.Add(new DiagnosticReportContainer()
                    {
                        IsCollected = int.Parse(row["Result"].ToString()) == 1,
                        IsSent = int.Parse(row["SentFlag"].ToString()) == 1,
                        ProcessName = row["ProcessName"].ToString(),
                        ReportDateTime = RDateTime,
                        SendingDateTime = SDateTime,
                        ErrorID = string.IsNullOrEmpty(row["ErrorID"].ToString()) ? 0 : int.Parse(row["ErrorID"].ToString()),
                        ReportInformation = row["Info"].ToString(),
                        ReportPath = row["Path"].ToString(),
                        CollectionType = (DiagnosticCollectionType)Enum.Parse(typeof(DiagnosticCollectionType), row["CollectionType"].ToString()),
                        ServerType = (DiagnosticServerType)Enum.Parse(typeof(DiagnosticServerType), row["ServerType"].ToString()),
                        IsNew = false
                    });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message + ex.StackTrace);
                }

            }
        }

        /// <summary>
        /// Открытия папки с отчетом
        /// </summary>
        /// <param name="Report"></param>
        public void OpenReportFolder(DiagnosticReportContainer Report)
        {
            try
            {
                // Starts Windows Explorer with the report path as its argument; failures are only
                // logged.
                System.Diagnostics.Process.Start("explorer.exe", Report.ReportPath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + ex.StackTrace);
            }
        }

        public void SendReport(DiagnosticReportContainer Report)
        {
            try
            {
                // Shows the send window non-modally, so this method returns right away.
                new SendSDReportWindow(Report, true).Show();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + ex.StackTrace);
            }
        }

        public void UpdateReportSentFlag(DiagnosticReportContainer Report)
        {
            try
            {
                // Enums are passed as their integer values. The statement receives the sent flag
                // and sending time together with the fields that describe the report.
                SQLEngine.ExecuteNonQuery(Properties.Resources.ReportTable_UpdateSentFlag,
                    new SQLiteParameter("@sentflag", Report.IsSent),
                    new SQLiteParameter("@sendingdatetime", Report.SendingDateTime),
                    new SQLiteParameter("@collectiontype", (int)Report.CollectionType),
                    new SQLiteParameter("@servertype", (int)Report.ServerType),
                    new SQLiteParameter("@path", Report.ReportPath),
                    new SQLiteParameter("@result", Report.IsCollected),
                    new SQLiteParameter("@processname", Report.ProcessName),
                    new SQLiteParameter("@info", Report.ReportInformation)
                );
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + ex.StackTrace);
            }
        }
    }
}
