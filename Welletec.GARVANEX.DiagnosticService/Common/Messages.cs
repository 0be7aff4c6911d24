using System;
using System.IO;

namespace Welletec.GARVANEX.DiagnosticService.Common
{
    /// <summary>
    /// Включение или отключение автозапуска модуля уведомлений
    /// </summary>
    public class AutostartData
    {
        public bool Autostart { get; set; }
        public string AutostartModule { get; set; }
    }

    /// <summary>
    /// Запрос на сбор минидампов и информации о запущенных приложениях
    /// </summary>
    public class CollectMinidumps
    {
    }

    /// <summary>
    /// Удаление папки отчета. Через удаленный канал передается только путь, поэтому
    /// DirectoryInfo на стороне получателя создается заново и знает, есть ли папка сейчас.
    /// </summary>
    public class DeleteDirectory
    {
        private string path;

        public DirectoryInfo Path
        {
            get => path == null ? null : new DirectoryInfo(path);
            set => path = value?.FullName;
        }
    }

    /// <summary>
    /// Всплывающее сообщение от сервиса
    /// </summary>
    public class ShowBalloonMessage
    {
        public string Header { get; set; }
        public string Message { get; set; }
        public int Icon { get; set; }
        public bool? IsServiceDone { get; set; }
    }

    /// <summary>
    /// Состояние таймера ожидания ответа сервиса
    /// </summary>
    public class ServiceTimerData
    {
        public bool HasTimerStarted { get; set; }
    }

    /// <summary>
    /// Данные о готовом отчете
    /// </summary>
    public class SendReportData
    {
        public string ReportPath { get; set; }
        public string InterfaceMessage { get; set; }
        public DateTime CollectionTime { get; set; }
        public bool CollectionType { get; set; }
        public bool IsReportCollected { get; set; }
        public bool ServerType { get; set; }
        public string ProcessName { get; set; }
        public string ErrorInformation { get; set; }
    }

    /// <summary>
    /// Настройки места назначения отчетов
    /// </summary>
    public class DiagnosticServerConfiguration
    {
        public int ServerType { get; set; }
        public string ReportPath { get; set; }
    }
}
