/*
 * Shows one failed installation's details and lets the user send a report about it.
 * PreparingOfReport must run before the send button is used, because it builds the folder that
 * send_btn_Click passes to SendReport. SendReport then chooses disk or FTP according to
 * DestinationType.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.InstallLogPlugin.SdControls
{
    /// <summary>
    /// Окно отчета о неудачной инсталляции: ошибки из журнала MSI и отправка собранного отчета.
    /// </summary>
    public partial class ReportWindow : Window
    {
        /// <summary>
        /// true, если отчет отправлен.
        /// </summary>
        public bool reportSentSuccess;
        private readonly ProductLogFile product;
        private DirectoryInfo reportDir;

        public ReportWindow(ProductLogFile product)
        {
            InitializeComponent();
            this.product = product;
            // Bindings read the product's properties directly.
            DataContext = product;
        }

        /// <summary>
        /// Собирает отчет во временной папке: копия журнала MSI, журналы событий за время инсталляции и описание продукта.
        /// </summary>
        public void PreparingOfReport()
        {
            try
            {
                // The folder is named after the install start time, to the second, so preparing
                // the same product again reuses it, and the log copy overwrites the earlier one.
                reportDir = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "Welletec.AU.InstallLog", product.StartRecording.ToString("yyyy-MM-dd_HH-mm-ss")));
                reportDir.Create();
                File.Copy(product.Location, Path.Combine(reportDir.FullName, Path.GetFileName(product.Location)), true);
                // Product.txt holds the summary lines followed by any error lines; a null Error
                // list adds nothing.
                File.WriteAllLines(Path.Combine(reportDir.FullName, "Product.txt"), new[]
                {
                    product.BasicInfo,
                    "ProductCode: " + product.ProductCode,
                    "UpgradeCode: " + product.UpgradeCode,
                    "Windows Installer: " + product.MsiInstallerVersion,
                    "Начало: " + product.StartRecording + ", окончание: " + product.EndRecording,
                    "Итог: " + product.FinalState
                }.Concat(product.Error ?? Enumerable.Empty<string>()));
                EventLogHelper.CollectEventLogs(product, reportDir);
            }
            catch (Exception ex)
            {
                // A failure keeps whatever was already collected and shows its message in the
                // window, and sending is still possible.
                status_txtblck.Text = "Отчет собран не полностью: " + ex.Message;
            }
        }

        private void send_btn_Click(object sender, RoutedEventArgs e)
        {
            Cursor = System.Windows.Input.Cursors.Wait;
            try
            {
                // Идентификатор агента берется так же, как в плагине диагностики.
                string agentId = RegistryData.GetLocalMachineReadOnly("AgentSupervisor")?.ToString() ?? Guid.NewGuid().ToString("B");
                // Without AgentSupervisor, each click makes a new braced GUID, so each send uses a
                // different agent folder. The DiagnosticSettings folder is used only when
                // DestinationType is 1.
                SendReport.SendToFtp(agentId, RegistryData.GetLocalMachineReadOnly("ReportsPath", "DiagnosticSettings")?.ToString(), reportDir);
                // The flag is set only after SendToFtp returns without throwing, so the caller can
                // read it once the window has closed.
                reportSentSuccess = true;
                Close();
            }
            catch (Exception ex)
            {
                status_txtblck.Text = ex.Message;
            }
            // The cursor is restored on both paths, because the catch does not rethrow.
            Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void close_btn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
