/*
 * Backs the settings panel with three values. The constructor reads autostart from the HKLM Run
 * key and reads the report destination and folder from DiagnosticSettings. It then copies agent
 * details onto the owner's info and sends the current configuration. Each setter updates its
 * field, raises PropertyChanged for bindings and creates a one-shot actor in the shared
 * notification actor system to carry the change. Nothing here writes the registry itself.
 */
using System;
using System.Reflection;
using Akka.Actor;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.DiagnosticNotificationPlugin.Controls
{
    /// <summary>
    /// Модель окна настроек: автозапуск, место назначения отчетов и папка для отчетов.
    /// Значения читаются из реестра, изменения передаются сервису диагностики, который их сохраняет.
    /// </summary>
    public class SettingsModel : BaseModel
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string AutostartValue = "Welletec.GARVANEX.AgentNotification";

        private bool autostart;
        private int destinationtype;
        private string reportspath;

        public SettingsModel(Settings Owner)
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(RunKey, false))
            {
                // Autostart counts as on whenever the Run value exists, whatever it contains; a
                // missing Run key also means off.
                autostart = key?.GetValue(AutostartValue) != null;
            }
            // A missing DestinationType reaches Convert.ToInt32 as null and becomes 0, which is
            // the support server.
            destinationtype = Convert.ToInt32(RegistryData.GetLocalMachineReadOnly("DestinationType", "DiagnosticSettings"));
            // A missing folder becomes an empty string, which SelectReportsPath treats as no
            // folder chosen.
            reportspath = RegistryData.GetLocalMachineReadOnly("ReportsPath", "DiagnosticSettings")?.ToString() ?? "";

            Owner.Info.AgentId = DiagnosticNotificationControl.Model.AgentId;
            Owner.Info.AssemblyVersion = DiagnosticNotificationControl.Model.AssemblyVersion;
            Owner.Info.PluginVersion = DiagnosticNotificationControl.Model.PluginVersion;
            // Сервис узнает порт плагина из отправителя: без этого о сбое он не сообщит, пока плагин ничего не отправил
            SendConfiguration();
        }

        /// <summary>
        /// Автозапуск модуля уведомлений (программы, загрузившей плагин)
        /// </summary>
        public bool Autostart
        {
            get => autostart;
            set
            {
                autostart = value;
                NotifyPropertyChanged("Autostart");
                // The host executable's path is sent with the flag; it is null when there is no
                // managed entry assembly.
                string module = Assembly.GetEntryAssembly()?.Location;
                // A new actor is created for every change, with value and module captured in the
                // Props closure.
                DiagnosticNotificationControl.Model.NotificationSystem.ActorOf(Props.Create(() => new AutostartDataOneTimeActor(value, module)));
            }
        }

        /// <summary>
        /// 0 - сервер технической поддержки, 1 - папка для отчетов
        /// </summary>
        public int DestinationType
        {
            get => destinationtype;
            set
            {
                destinationtype = value;
                NotifyPropertyChanged("DestinationType");
                SendConfiguration();
            }
        }

        public string ReportsPath
        {
            get => reportspath;
            set
            {
                reportspath = value;
                NotifyPropertyChanged("ReportsPath");
                SendConfiguration();
            }
        }

        /// <summary>
        /// Выбор папки для отчетов
        /// </summary>
        public void SelectReportsPath()
        {
            using (var dialog = new CommonOpenFileDialog())
            {
                dialog.IsFolderPicker = true;
                // Without a saved folder the dialog opens at This PC.
                dialog.InitialDirectory = string.IsNullOrEmpty(ReportsPath) ? Environment.GetFolderPath(Environment.SpecialFolder.MyComputer) : ReportsPath;
                dialog.Multiselect = false;
                dialog.RestoreDirectory = true;
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    // Assigning through the property rather than the field also notifies bindings
                    // and sends the new configuration.
                    ReportsPath = dialog.FileName;
                }
            }
        }

        private void SendConfiguration()
        {
            // The fields are copied to locals so that the Props closure captures the current
            // values, not the model, whose fields may change before the actor is constructed.
            int type = destinationtype;
            string path = reportspath;
            DiagnosticNotificationControl.Model.NotificationSystem.ActorOf(Props.Create(() => new SendReportDataOneTimeActor(type, path)));
        }
    }
}
