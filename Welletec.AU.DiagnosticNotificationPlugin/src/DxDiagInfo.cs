using System;
using System.Diagnostics;
using System.IO;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Сведения DirectX о системе для отчетов диагностики
    /// </summary>
    public static class DxDiagInfo
    {
        /// <summary>
        /// Записывает текстовый отчет dxdiag в DxDiag.txt папки ApplicationCrashReports, откуда его
        /// забирает сбор системной информации сервиса диагностики
        /// </summary>
        public static void WriteDxDiagIntoFile()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "ApplicationCrashReports");
            Directory.CreateDirectory(dir);
            using (var process = Process.Start(new ProcessStartInfo("dxdiag", "/t \"" + Path.Combine(dir, "DxDiag.txt") + "\"") { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
            }
        }
    }
}
