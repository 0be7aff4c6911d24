using System.IO;

namespace Welletec.GARVANEX.DiagnosticService
{
    /// <summary>
    /// Создать сборщик отчета "Creator"+ReportId для процесса
    /// </summary>
    public class CreateReport
    {
        public CreateReport(int processId, string processName, string displayName)
        {
            ProcessId = processId;
            ProcessName = processName;
            DisplayName = displayName;
        }

        public int ProcessId { get; }
        public string ProcessName { get; }
        public string DisplayName { get; }
        public int ReportId => ProcessId;
    }

    /// <summary>
    /// Команда сборщику начать сбор: по запросу (в общую папку TempDirName) или при сбое
    /// </summary>
    public class Go
    {
        public bool IsUponRequest { get; set; }
        /// <summary>
        /// Сведения о системе собирает только этот сборщик запроса
        /// </summary>
        public bool IsOnce { get; set; }
        public string TempDirName { get; set; }
        public string ErrorInformation { get; set; }
    }

    /// <summary>
    /// Сборщик закончил сбор по запросу
    /// </summary>
    public class CreatorCompleted
    {
        public DirectoryInfo ReportDir { get; set; }
        public DirectoryInfo UserAppdataPath { get; set; }
        public bool IsUponRequest { get; set; }
        public string ErrorInformation { get; set; }
    }

    /// <summary>
    /// Сведения о системе собраны
    /// </summary>
    public class IsSDInfoComplete
    {
        public bool IsComplete { get; set; }
    }
}
