/*
 * The plugin's user control for the host's IPlugin contract: the host reads the display
 * properties, calls Initialize, routes its toolbar commands here, and finally calls Terminate.
 * Initialize creates the static Model, which other classes also reach through
 * DiagnosticNotificationControl.Model, and makes it the DataContext. Because of this, Initialize
 * must run before any button handler or command that uses Model. The report buttons take the
 * DiagnosticReportContainer from the clicked element's DataContext and pass it to Model.
 * ShowMessage raises the toast event on the UI dispatcher.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Welletec.AU.PluginConnector;

namespace Welletec.AU.DiagnosticNotificationPlugin.Controls
{
    /// <summary>
    /// Логика взаимодействия для DiagnosticNotificationControl.xaml
    /// </summary>
    public partial class DiagnosticNotificationControl : System.Windows.Controls.UserControl, IPlugin
    {
        /// <summary>
        /// Static, so every instance and outside classes share one model; it stays null until
        /// Initialize assigns it.
        /// </summary>
        public static DiagnosticNotificationModel Model;

        public DiagnosticNotificationControl()
        {

            InitializeComponent();


        }

        public UserControl GetPlugin() => this;
        public string DisplayName { get; set; } = "Диагностика";
        public string Description { get; set; } = "Диагностика";
        public string PluginID { get; set; } = "DiagnosticNotificationPlugin";
        public int DisplayIconCode { get; set; } = 0xe009;
        public string HelpLink { get; set; } = "diag.html";

        /// <summary>
        /// Описание команды 'Обновить'
        /// </summary>
        public string UpdateCommandDescription { get; set; } = Properties.Resources.UpdateCommandDescription;
        /// <summary>
        /// Описание команды вызова экспресс-панели для формирования архива диагностических данных
        /// </summary>
        public string ExpressPanelCommandDescription { get; set; } = Properties.Resources.ExpressPanelDescription;
        /// <summary>
        /// Описание команды 'Описание команды 1' - выводит окно с текущей информацией о состоянии машины состояний
        /// </summary>
        public string Command1Description { get; set; } = Properties.Resources.Command1Description;
        /// <summary>
        /// Описание команды 'Описание команды 2' – характеристика работы команды 2
        /// </summary>
        public string Command2Description { get; set; } = Properties.Resources.Command2Description;
        /// <summary>
        /// Описание команды 'Описание команды 3' – характеристика работы команды 3
        /// </summary>
        public string Command3Description { get; set; } = Properties.Resources.Command3Description;
        /// <summary>
        /// Описание команды 'Описание команды 4' – характеристика работы команды 4
        /// </summary>
        public string Command4Description { get; set; } =Properties.Resources.Command4Description;
        /// <summary>
        /// Описание команды 'Описание команды 5' – характеристика работы команды 5
        /// </summary>
        public string Command5Description { get; set; } = Properties.Resources.Command5Description;


        // событие для отправки сообщений. обрабатывается каждым плагином
        public event EventHandler<ToastNotificationEventArgs> OnShowToastNotification;

      
        // метод, которым будет происходить показ уведомлений 
        public void ShowMessage(string Title, string Message, TimeSpan ExpirationTime, ToastNotificationType Type)
        {
            
                // BeginInvoke queues the work on the UI thread and returns at once, so ShowMessage
                // can be called from any thread. The subscriber check runs when the queued work
                // executes, not when ShowMessage is called.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (OnShowToastNotification != null)
                    {
                        OnShowToastNotification(this, new ToastNotificationEventArgs(PluginID, Title, Message, ExpirationTime,
                            Type));
                    }
                    
                }));
        }

        /// <summary>
        /// Performs the same action as ExpressPanelCommand.
        /// </summary>
        private void Collect_Diag_btn_Click(object sender, RoutedEventArgs e)
        {
            Model.CollectDiagnosticUponRequest();
        }


        public void Initialize()
        {
            //Для сообщений об ошибках сервиса
            NotificationDispatcher.ParentControl = this;

            //пример создания модели через MVVM формат
            Model = new DiagnosticNotificationModel();
            // Gives the model a back reference to this control before the control is bound to the
            // model.
            Model.Owner = this;
            this.DataContext = Model;
            //пример создания модели для окна настроек
            DiagSettings.Model = new SettingsModel(DiagSettings);
            DiagSettings.DataContext = DiagSettings.Model;

            // The end is set first because the start is derived from it. The default window is the
            // 30 days ending now, so the start falls at the same time of day, 30 × 24 hours
            // earlier.
            Model.EndReportDateTime = DateTime.Now;
            Model.StartReportDateTime = Model.EndReportDateTime.AddDays(-30);

        }
        public void UpdateCommand()
        {
            
        }
        /// <summary>
        /// Starts diagnostic collection the same way the collect button does.
        /// </summary>
        public void ExpressPanelCommand()
        {
            Model.CollectDiagnosticUponRequest();
        }
        public void Command1()
        {
           
        }
        public void Command2()
        {
        }
        public void Command3()
        {
        }
        public void Command4()
        {
         
        }
        public void Command5()
        {
        }

        //выгружает плагин
        public void Terminate()
        {
          
            // Shuts down the model's NotificationSystem, which SendInfoDlgModel also uses to spawn
            // actors. This relies on Initialize having created Model.
            Model.NotificationSystem.Terminate();
            

        }

        /// <summary>
        /// Inside the report list template, each button's DataContext is the report row it belongs
        /// to.
        /// </summary>
        private void deletereport_btn_Click(object sender, RoutedEventArgs e)
        {
            Model.RemoveReport((sender as Button).DataContext as DiagnosticReportContainer);
        }

        private void openreportfolder_btn_Click(object sender, RoutedEventArgs e)
        {
            Model.OpenReportFolder((sender as Button).DataContext as DiagnosticReportContainer);
        }

        private void sendreport_btn_Click(object sender, RoutedEventArgs e)
        {
            Model.SendReport((sender as Button).DataContext as DiagnosticReportContainer);
        }

        private void period_cmbbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking a period reloads the reports from the database using that PeriodContainer's
            // Period.
            Model.ReadDatabaseReports(((sender as ComboBox).SelectedItem as PeriodContainer).Period);
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            // ToList copies the reports into a List so that List.ForEach can be used; entering the
            // control clears the new flag on every report.
            Model.Reports.ToList().ForEach(c => c.IsNew = false);
        }

        /// <summary>
        /// Hovering over a single report row clears the new flag on that row only.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            ((sender as Grid).DataContext as DiagnosticReportContainer).IsNew = false;
        }

        private void start_dtpckr_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change of start date reloads the reports using the period currently selected in
            // the combo box.
            Model.ReadDatabaseReports((period_cmbbx.SelectedItem as PeriodContainer).Period);
        }

        private void sln_txtblck_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Climbs a fixed nesting (TextBlock in InlineUIContainer in Hyperlink in TextBlock,
            // then that TextBlock's parent) and looks up msg_txtblck by name from there. If the
            // template's nesting changes, one of the casts returns null and this line throws.
            TextBlock msg_txtblck = (((((sender as TextBlock).Parent as InlineUIContainer).Parent as Hyperlink).Parent as TextBlock).Parent 
                as FrameworkElement).FindName("msg_txtblck") as TextBlock;

            // Switches Collapsed to Visible; any other state, including Hidden, becomes Collapsed.
            msg_txtblck.Visibility = msg_txtblck.Visibility == Visibility.Collapsed ? msg_txtblck.Visibility = Visibility.Visible : msg_txtblck.Visibility = Visibility.Collapsed;
        }

        private void sln_link_Click(object sender, RoutedEventArgs e)
        {
            using (Process myProcess = new Process())
            {
                // The link's absolute URI is used as the file to start, so the system's handler
                // for that URI opens it. The using block disposes only the Process object, not the
                // program it launched.
                myProcess.StartInfo.FileName = (sender as Hyperlink).NavigateUri.AbsoluteUri;
                myProcess.Start();
            }
            


        }
    }
}
