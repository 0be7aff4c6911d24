/*
 * Delivers a finished report folder either to a reports folder on disk or to an FTP server.
 * SendToFtp is the entry point: it reads DestinationType itself and hands off to SendToDisk when
 * the value is 1. The disk path copies the folder recursively through CopyDirectory. The FTP path
 * creates the agent and report folders, then uploads only the files directly inside the report
 * folder.
 */
using System;
using System.IO;
using System.Net;

namespace Welletec.GARVANEX.DiagnosticService.Common
{
    /// <summary>
    /// Отправка отчета: копия в папку отчетов или выгрузка на FTP-сервер поддержки
    /// </summary>
    public static class SendReport
    {
        /// <summary>
        /// Копирует reportDir в reportsPath\agentId\&lt;папка над отчетом&gt;\&lt;папка отчета&gt;;
        /// отчет, который уже лежит там, остается как есть
        /// </summary>
        public static void SendToDisk(string agentId, string reportsPath, DirectoryInfo reportDir)
        {
            // For example, a report in Temp\Welletec.AU.InstallLog\<stamp> with agent A and
            // reports path R is copied to R\A\Welletec.AU.InstallLog\<stamp>.
            var target = new DirectoryInfo(Path.Combine(reportsPath, agentId, reportDir.Parent.Name, reportDir.Name));
            // When the target is the report folder itself, copying would read and write the same
            // files, so nothing is done. The comparison ignores case and a trailing separator.
            if (string.Equals(target.FullName.TrimEnd(Path.DirectorySeparatorChar), reportDir.FullName.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                return;
            CopyDirectory(reportDir, target);
        }

        /// <summary>
        /// Отправляет отчет туда, куда указывает DestinationType: 1 — в папку localPath,
        /// иначе на FTP-сервер поддержки (значение FtpServer в DiagnosticSettings) в agentId/&lt;папка отчета&gt;/
        /// </summary>
        public static void SendToFtp(string agentId, string localPath, DirectoryInfo reportDir)
        {
            // A missing value converts to 0, which selects FTP.
            if (Convert.ToInt32(RegistryData.GetLocalMachineReadOnly("DestinationType", "DiagnosticSettings")) == 1)
            {
                SendToDisk(agentId, localPath, reportDir);
                return;
            }

            string server = RegistryData.GetLocalMachineReadOnly("FtpServer", "DiagnosticSettings")?.ToString();
            if (string.IsNullOrEmpty(server))
                throw new InvalidOperationException("Не задан адрес FTP-сервера поддержки (DiagnosticSettings\\FtpServer)");

            // A trailing slash is forced so that relative URIs add a segment. Without it,
            // resolving "agent/" against a base ending in "in" would replace "in".
            Uri root = new Uri(server.TrimEnd('/') + "/");
            // Names are escaped, so the braces of a GUID agent id become %7B and %7D.
            Uri agentUri = new Uri(root, Uri.EscapeDataString(agentId) + "/");
            Uri reportUri = new Uri(agentUri, Uri.EscapeDataString(reportDir.Name) + "/");
            // One MKD command creates one level, so the agent folder is made before the report
            // folder.
            MakeFtpDirectory(agentUri);
            MakeFtpDirectory(reportUri);

            foreach (FileInfo file in reportDir.GetFiles())
            {
                var request = (FtpWebRequest)WebRequest.Create(new Uri(reportUri, Uri.EscapeDataString(file.Name)));
                request.Method = WebRequestMethods.Ftp.UploadFile;
                using (Stream target = request.GetRequestStream())
                using (FileStream source = file.OpenRead())
                    source.CopyTo(target);
                // GetResponse completes the transfer and throws WebException if the server rejects
                // the file. An exception stops the loop, and files uploaded earlier remain on the
                // server.
                using (request.GetResponse()) { }
            }
        }

        /// <summary>
        /// Создает папку на сервере; папка, которая уже есть, ошибкой не считается
        /// </summary>
        private static void MakeFtpDirectory(Uri uri)
        {
            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = WebRequestMethods.Ftp.MakeDirectory;
            try
            {
                // Status 550 is taken to mean the folder already exists; any other failure
                // propagates to the caller.
                using (request.GetResponse()) { }
            }
            catch (WebException ex) when (ex.Response is FtpWebResponse r && r.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
            {
            }
        }

        private static void CopyDirectory(DirectoryInfo source, DirectoryInfo target)
        {
            // Create does nothing if the folder already exists. Files with the same name are
            // overwritten, and extra files in the target are left in place.
            target.Create();
            foreach (FileInfo file in source.GetFiles())
                file.CopyTo(Path.Combine(target.FullName, file.Name), true);
            foreach (DirectoryInfo dir in source.GetDirectories())
                CopyDirectory(dir, new DirectoryInfo(Path.Combine(target.FullName, dir.Name)));
        }
    }
}
