/*
 * Watches the Windows Application event log for MsiInstaller entries and, when an installer run
 * ends after an error, turns it into a report. log_EntryWritten runs under a lock for each new
 * entry. It records a start entry (instance ID 1040), a later error entry and a later closing
 * entry whose instance ID is in failEventId, and clears that state through ResetEvent once a
 * closing entry is accepted. If an error was recorded, it calls CollectInformation, which matches
 * the closing entry's write time to an MSI*.LOG file in the temp folder and parses it through
 * SearchInfoProduct. On the WPF dispatcher it then shows ReportWindow through PrepareWindow and
 * inserts the product into ParentControl.ProductCollection, so ParentControl must be set by then.
 * The static CollectEventLogs separately exports Application and System events around a product's
 * recording window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Collections.ObjectModel;
using System.IO;
using Welletec.AU.InstallLogPlugin.SdControls;
using System.Windows.Forms;

namespace Welletec.AU.InstallLogPlugin
{
    /// <summary>
    /// Фиксирует момент события инсталляции и дальнейший сбор лог-файла.
    /// </summary>
    class EventLogHelper : IDisposable
    {
        /// <summary>
        /// Static, so every helper instance shares one timer. Each PrepareWindow call adds its
        /// Tick handler and removes it once its window is done.
        /// </summary>
        static Timer timer = new Timer();
        
        /// <summary>
        /// Контрол восстановления/удаления
        /// </summary>
        public LogMainControl ParentControl;
        /// <summary>
        /// Application log watched from construction until Dispose, which sets it to null.
        /// </summary>
        private EventLog log;
        /// <summary>
        /// Set by log_EntryWritten as start, error and closing entries arrive and cleared by
        /// ResetEvent; their combination decides whether a run is reported.
        /// </summary>
        private bool isStartEvent;
        private bool isErrorEvent;
        private bool isEndEvent;

        /// <summary>
        /// Собираем список событий из журнала приложений Windows и записываем их в файл.
        /// </summary>
        public static void CollectEventLogs(ProductLogFile product, DirectoryInfo logTempDir)
        {
            using (EventLogSession session = new EventLogSession())
            {
                // Получаем границы времени для выборки.
                var startDate = product.StartRecording.AddMinutes(-5);
                // Widens the recording window by five minutes on each side, so a log spanning
                // 10:00 to 10:20 local time queries 09:55 to 10:25; both ends are then converted
                // to UTC, the time base of SystemTime with its Z suffix in the query.
                var endDate = product.EndRecording.AddMinutes(5);
                var startUtc = startDate.ToUniversalTime();
                var endUtc = endDate.ToUniversalTime();
                string startDateStr = startUtc.Date.ToString("yyyy-MM-dd");
                string startTimeStr = startUtc.TimeOfDay.ToString();
                string endDateStr = endUtc.Date.ToString("yyyy-MM-dd");
                string endTimeStr = endUtc.TimeOfDay.ToString();

                // Получаем события приложения.
                string query = $"<QueryList><Query Id=\"0\" Path=\"Application\"><Select Path=\"Application\">*[System[TimeCreated[@SystemTime&gt;='{startDateStr}T{startTimeStr}.000Z' and @SystemTime&lt;='{endDateStr}T{endTimeStr}.999Z']]]</Select></Query></QueryList>";
                // ExportLog writes only the events matching the XPath filter into
                // Application.evtx; the comparison signs are escaped as &gt; and &lt; because the
                // filter sits inside XML.
                session.ExportLog("Application", PathType.LogName, query, Path.Combine(logTempDir.FullName, "Application.evtx"));

                // Получаем события системы.
                query = $"<QueryList><Query Id=\"0\" Path=\"System\"><Select Path=\"System\">*[System[TimeCreated[@SystemTime&gt;='{startDateStr}T{startTimeStr}.000Z' and @SystemTime&lt;='{endDateStr}T{endTimeStr}.999Z']]]</Select></Query></QueryList>";
                session.ExportLog("System", PathType.LogName, query, Path.Combine(logTempDir.FullName, "System.evtx"));

                // Добавляем информацию о часовом поясе, чтобы можно было смещать время логов.
                File.WriteAllText(Path.Combine(logTempDir.FullName, "TimeZone.info"), TimeZoneInfo.Local.BaseUtcOffset.ToString());
            }
        }

        #region Слежка за событиями

        /// <summary>
        /// Serializes log_EntryWritten so the state fields below are read and changed for one entry
        /// at a time.
        /// </summary>
        private readonly object locker = new object();
        /// <summary>
        /// Created without an Entry, so a null Entry in the checks of log_EntryWritten means that
        /// kind of entry has not been seen since the last reset.
        /// </summary>
        private EntryWrittenEventArgs eventStart = new EntryWrittenEventArgs();
        private EntryWrittenEventArgs eventError = new EntryWrittenEventArgs();
        private EntryWrittenEventArgs eventEnd = new EntryWrittenEventArgs();
        List<long> successEventId = new List<long> { 11707, 11724, 11728 };
        /// <summary>
        /// Instance IDs that log_EntryWritten accepts as the closing entry of an installer run.
        /// </summary>
        List<long> failEventId = new List<long> { 11708, 11725, 11728 };

        /// <summary>
        /// Конструктор.
        /// </summary>
        public EventLogHelper()
        {
            log = new EventLog("Application");
            log.EntryWritten += new EntryWrittenEventHandler(log_EntryWritten);
            log.EnableRaisingEvents = true;
        }
        /// <summary>
        /// Гасим и уничтожаем объект log.
        /// </summary>
        public void Dispose()
        {
            // A new delegate for the same method and instance compares equal, so this removes the
            // handler added in the constructor.
            log.EntryWritten -= new EntryWrittenEventHandler(log_EntryWritten);
            log.Dispose();
            log = null;
        }

        /// <summary>
        /// Очищаем переменные состояния.
        /// </summary>
        private void ResetEvent()
        {
            // Replaced with Entry-less args so the next run's time comparisons do not use entries
            // of the finished one.
            eventStart = new EntryWrittenEventArgs();
            eventError = new EntryWrittenEventArgs();
            eventEnd = new EntryWrittenEventArgs();
            this.isStartEvent = false;
            this.isErrorEvent = false;
            this.isEndEvent = false;
        }
        /// <summary>
        /// Это метод подготавливает отображение окна выбора ошибки
        /// </summary>
        private void PrepareWindow(ProductLogFile selectedProduct, bool userInteractive)
        {
            
            ReportWindow newReportWindow = new ReportWindow(selectedProduct); // initialization.

            //Запускается, когда пользователь не закрывает окно в течении 30мин
            EventHandler closeWindow = (e, f) => { newReportWindow.Close(); };
            // The timer is static and shared, so each window adds its own closing handler and
            // removes it again below; a handler left attached would also close windows of later
            // calls.
            timer.Tick += closeWindow;
            
            // Runs whether or not the session is interactive; when it is not, the window is never
            // shown and only its report state is read below.
            newReportWindow.PreparingOfReport();
            if (userInteractive)
            {
                // 1,800,000 ms is 30 minutes; a Tick after that closes the window and so ends
                // ShowDialog.
                timer.Interval = 1800000; //30 минут
                timer.Start();
                if (selectedProduct.ProductFamily == "КОМПАС-3D Study")
                {
                    newReportWindow.MinHeight = 400;
                    newReportWindow.Height = 400;
                }
                // Blocks until the user or the timer's handler closes the window.
                newReportWindow.ShowDialog();

                if (!timer.Enabled) { newReportWindow.Close(); }
                timer.Stop();
            }
            timer.Tick -= closeWindow;

            // reportSentSuccess decides IsSent, while IsAutoColl is set for every product that
            // passes through here, sent or not.
            selectedProduct.IsSent = newReportWindow.reportSentSuccess;
            selectedProduct.IsAutoColl = true;
            
            if (selectedProduct.IsSent)
            {
                ParentControl.ShowMessage("Отправка журнала", "Успешно", TimeSpan.FromSeconds(10), PluginConnector.ToastNotificationType.Success);
            }
        }
        /// <summary>
        /// async void, so log_EntryWritten regains control at the first await and cannot observe
        /// exceptions thrown after it.
        /// </summary>
        private async void CollectInformation(EntryWrittenEventArgs e)
        {
            SearchInfoProduct search = new SearchInfoProduct();
            ProductLogFile certainLog = new ProductLogFile();
            string foundedLog = null;
            
            // Read here, before the dispatcher call, and passed to PrepareWindow to decide whether
            // the window is shown.
            bool userInteractive = Environment.UserInteractive;
            DateTime edt = e.Entry.TimeWritten;
            ObservableCollection<ProductLogFile> ProductCollection = new ObservableCollection<ProductLogFile>();

            // Candidates are top-level MSI*.LOG files in the temp folder last written on the same
            // day and month as the entry (the year is not compared), newest first.
            foreach (string logLocation in Directory.GetFiles(Path.GetTempPath(), "MSI*.LOG", SearchOption.TopDirectoryOnly).Where(path => (File.GetLastWriteTime(path).Day == edt.Day && File.GetLastWriteTime(path).Month == edt.Month)).OrderByDescending(f => File.GetLastWriteTime(f)).ToList())
            {
                DateTime lastModified = System.IO.File.GetLastWriteTime(logLocation);
                // Needs the same date, hour, minute and second: an entry written at 14:05:33
                // matches a file last written at 14:05:33 but not one written at 14:05:32. The
                // loop does not stop on a match, so among equal times the last one visited, the
                // oldest, is kept.
                if (lastModified.Date == edt.Date &&
                   lastModified.Hour == edt.Hour &&
                   lastModified.Minute == edt.Minute &&
                   lastModified.Second == edt.Second &&
                   lastModified.ToString("hh-mm") == edt.ToString("hh-mm"))
                {
                    foundedLog = logLocation;
                }
            }

            // With no matching file nothing is parsed, ProductCollection stays empty and no window
            // or message appears.
            if (!string.IsNullOrWhiteSpace(foundedLog))
                await search.ProductDefinition(foundedLog, "-", ProductCollection, true);
            
            // ProductDefinition only adds a product whose UpgradeCode is listed in KitProduct, so
            // logs of other products stop here.
            if (ProductCollection.Count != 0)
            {
                certainLog = ProductCollection[0];
                ParentControl.ShowMessage($"Ошибка при инсталляции {certainLog.Name}", "Идёт сбор информации", TimeSpan.FromSeconds(10), PluginConnector.ToastNotificationType.Error);
                // ReportWindow and ParentControl.ProductCollection are used on the UI thread,
                // hence the dispatcher call.
                await System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
                {
                    PrepareWindow(certainLog, userInteractive);
                    // The index keeps ParentControl.ProductCollection ordered newest
                    // StartRecording first; IndexOf compares through ProductLogFile.Equals, so a
                    // log whose start time is already listed is neither added nor serialized
                    // again.
                    int index = SearchInfoProduct.BinarySearch(ParentControl.ProductCollection, certainLog, 0, ParentControl.ProductCollection.Count);
                    if (ParentControl.ProductCollection.IndexOf(certainLog) == -1)
                    {
                        ParentControl.ProductCollection.Insert(index, certainLog);
                        ParentControl.TrySerializeCollection(true);
                    }
                    
                }));
                
            }
        }

        /// <summary>
        /// Основное событие отлова.
        /// </summary>
        private void log_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            // The lock is held through both Thread.Sleep calls, so entries arriving meanwhile wait
            // their turn.
            lock (locker)
            {

                if (e.Entry.Source.Equals("MsiInstaller"))
                {
                    System.Threading.Thread.Sleep(1000);

                    // Если найдено событие ID 1040, это событие начала инсталляции.
                    if (e.Entry.InstanceId == 1040)
                    {
                        eventStart = e;
                        isStartEvent = true;
                    }

                    // Если событие является ошибкой, и было генерировано позже события начала инсталляции, это событие ошибки.
                    if ((e.Entry.EntryType.ToString() == "Error") && (eventStart.Entry == null || e.Entry.TimeGenerated > eventStart.Entry.TimeGenerated))
                    {
                        // An error counts if no start entry is recorded or the error is newer than
                        // the recorded one.
                        eventError = e;
                        isErrorEvent = true;
                    }

                    // Проверяем на соответствие событию конца инсталляции.
                    if (failEventId.Contains(e.Entry.InstanceId))
                    {
                        // A closing entry counts only if it is newer than a recorded start or a
                        // recorded error; with neither recorded it is ignored and the flags stay
                        // as they were.
                        if ((eventStart.Entry != null && e.Entry.TimeGenerated > eventStart.Entry.TimeGenerated) || (eventError.Entry != null && e.Entry.TimeGenerated > eventError.Entry.TimeGenerated))
                        {
                            eventEnd = e;
                            isEndEvent = true;
                        }
                    }

                    // Успешная инсталляция/удаление.
                    if ((this.isStartEvent && !this.isErrorEvent && this.isEndEvent) || (!this.isErrorEvent && this.isEndEvent))
                    {
                        // Both branches reduce to a closing entry with no error, which only clears
                        // the state.
                        ResetEvent();
                    }

                    // Инсталляция/удаление осуществлялось с ошибками.
                    if ((this.isEndEvent && this.isErrorEvent) || (this.isStartEvent && this.isEndEvent && this.isErrorEvent))
                    {
                        // Waits five more seconds before looking for the log file;
                        // CollectInformation is not awaited, so ResetEvent runs as soon as it
                        // reaches its first await.
                        System.Threading.Thread.Sleep(5000);
                        CollectInformation(e);
                        ResetEvent();
                    }
                }
            }
        }
        #endregion
    }
}
