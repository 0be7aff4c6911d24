/*
 * Shows a crash report to the user and, once they choose to send, writes their email and problem
 * text next to the report files and passes the report folder to an upload routine. The constructor
 * reads the destination type, the local reports folder and the saved email from registry settings,
 * then fills the dialog model that becomes the DataContext. Sending may first ask for a reports
 * folder, then writes UserInformation.txt, uploads and records the outcome in IsSuccess. Both
 * close paths end in CloseSendWindow, which marks the container as sent after a successful upload,
 * stops the model's timer and may open a follow-up window.
 */
using Welletec.GARVANEX.DiagnosticService.Common;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net.Mail;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.WindowsAPICodePack.Dialogs;


namespace Welletec.AU.DiagnosticNotificationPlugin.Controls
{
    /// <summary>
    /// Логика взаимодействия для SendSDReportWindow.xaml
    /// </summary>
    public partial class SendSDReportWindow : Window
    {
        /// <summary>
        /// Bound as the DataContext; its timer is started in the constructor and stopped after a
        /// successful send or on close, and its FailureText collects each caught exception message
        /// on a new line.
        /// </summary>
        public SendInfoDlgModel dlgModel = new SendInfoDlgModel();

        /// <summary>
        /// Copied from the constructor argument; when true, CloseSendWindow also asks the shared
        /// notification model to persist the sent flag.
        /// </summary>
        private bool IsUponClick { get; set; } = false;
        /// <summary>
        /// Reports folder read from the registry; its existence matters only when ServerType is 1,
        /// and SendButton_Click replaces it with the user's folder choice and writes that back to
        /// the registry.
        /// </summary>
        public String LocalPath = "";

        /// <summary>
        /// Becomes true only after SendToFtp returns without throwing; CloseSendWindow reads it to
        /// decide whether the container gets IsSent and a sending time.
        /// </summary>
        private bool ReportSended = false;

        static SendSDReportWindow()
        {
            // Makes WPF look up this window's default style by its own type, which is where
            // OnApplyTemplate expects to find btn_Close.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SendSDReportWindow), new FrameworkPropertyMetadata(typeof(SendSDReportWindow)));
        }

        public DirectoryInfo ReportPath { get; set; }


        /// <summary>
        /// Destination type from the registry; the value 1 makes sending depend on an existing
        /// local reports folder.
        /// </summary>
        public int ServerType { get; set; }

        /// <summary>
        /// Any exception while reading settings or report data is caught: IsSuccess becomes false,
        /// the message is appended to FailureText and logged, and the Loaded handler is still
        /// attached.
        /// </summary>
        public SendSDReportWindow(DiagnosticReportContainer Data, bool IsUponClick = false)
        {
            InitializeComponent();
            try
            {
                dlgModel.Timer.Start();
                // Convert.ToInt32 turns a missing (null) registry value into 0, so a missing
                // setting never selects the local-folder mode.
                ServerType = Convert.ToInt32(RegistryData.GetLocalMachineReadOnly("DestinationType", "DiagnosticSettings"));
                LocalPath = RegistryData.GetLocalMachineReadOnly("ReportsPath", "DiagnosticSettings")?.ToString();
                // Prefills the previously entered email; SendButton_Click stores it back only
                // after a successful send.
                EMail = RegistryData.Get("EMail", "", RegistryValueKind.String, "DiagnosticSettings")?.ToString();
                this.IsUponClick = IsUponClick;
                ReportPath = new DirectoryInfo(Data.ReportPath);
                // A null process name becomes empty so the comparison below and the bound model
                // value never see null.
                ProcessName = Data.ProcessName ?? "";
                // One specific process name gets a fixed 400-pixel height and minimum height.
                if (ProcessName == "kStudy")
                {
                    MinHeight = 400;
                    Height = 400;
                }
                dlgModel.ReportInformation = Data.ReportInformation ?? "";
                dlgModel.ReportContainer = Data;
                dlgModel.ProcessName = ProcessName;

                // Fixed explanatory text for the details view, which ShowDetails switches on from
                // the details link.
                dlgModel.DetailsInformation = "Отчет о сбое содержит следующую информацию:\r\n\r\n" +
                                "- снимки состояния (дампы) приложений в момент сбоя;\r\n" +
                                "- настройки и логи приложений АСКОН;\r\n" +
                                "- сведения о подключенных КОМПАС-приложениях;\r\n" +
                                "- версию операционной системы;\r\n" +
                                "- модель процессора и видеокарты;\r\n" +
                                "- сведения о мониторах и их настройках;\r\n" +
                                "- версии драйверов оборудования;\r\n" +
                                "- сведения об установленных и работающих приложениях;\r\n" +
                                "- имя компьютера и домена;\r\n" +
                                "- записи журналов Windows.\r\n\r\n" +
                                "Кроме того, в отчет могут входить другие сведения, см. примеры в папке:\r\n" +
                                "C:\\Program Files (x86)\\WELLETEC\\WELLETEC Diagnostics Service\\Samples\r\n\r\n" +
                                "Отчет о сбое будет отправлен в техническую поддержку АСКОН только с согласия пользователя.\r\n" +
                                "Информация будет использоваться только для анализа проблем в приложении и не будет передана третьей стороне.";

                // Assigned last so bindings see a fully filled model; an exception earlier in the
                // block leaves the DataContext unset.
                DataContext = dlgModel;
            }
            catch (Exception exception)
            {
                IsSuccess = false;
                dlgModel.FailureText += "\n" + exception.Message;
                DiagnosticNotificationControl.Model.Logger.Error(exception.Message + " " + exception.StackTrace);
            }

            Loaded += SendInfoDlg_Loaded;
        }

        void SendInfoDlg_Loaded(object sender, RoutedEventArgs e)
        {
            // Walks the screens to find the primary one's index, keeping 0 when no screen is
            // flagged primary.
            int screen_index = 0;
            int cnt = 0;
            foreach (System.Windows.Forms.Screen scr in System.Windows.Forms.Screen.AllScreens)
            {
                if (scr.Primary)
                {
                    screen_index = cnt;
                    break;
                }
                cnt++;
            }

            System.Windows.Forms.Screen current = System.Windows.Forms.Screen.AllScreens[screen_index];

            // Gives the close button initial keyboard focus once the window is loaded.
            _btnClose.Focus();
        }

   
        /// <summary>
        /// Признак успешной отправки
        /// </summary>
        public bool IsSuccess
        {
            get { return (bool)GetValue(IsSuccessProperty); }
            set { SetValue(IsSuccessProperty, value); }
        }
        /// <summary>
        /// Registered as a nullable bool with a null default, so before any send attempt the value
        /// is neither success nor failure; each change moves focus in OnPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty IsSuccessProperty =
            DependencyProperty.Register("IsSuccess", typeof(bool?), typeof(SendSDReportWindow)
            , new FrameworkPropertyMetadata(null));



        /// <summary>
        ///  Отображение подробного описания информации, которая отправляется
        /// </summary>
        public bool ShowDetails
        {
            get { return (bool)GetValue(ShowDetailsProperty); }
            set { SetValue(ShowDetailsProperty, value); }
        }
        public static readonly DependencyProperty ShowDetailsProperty =
            DependencyProperty.Register("ShowDetails", typeof(bool), typeof(SendSDReportWindow)
            , new FrameworkPropertyMetadata(false));


        /// <summary>
        /// Согласие на отправку
        /// </summary>
        public bool IsAgree
        {
            get { return (bool)GetValue(IsAgreeProperty); }
            set { SetValue(IsAgreeProperty, value); }
        }
        public static readonly DependencyProperty IsAgreeProperty =
            DependencyProperty.Register("IsAgree", typeof(bool), typeof(SendSDReportWindow)
            , new FrameworkPropertyMetadata(false));


        /// <summary>
        /// E-Mail
        /// </summary>
        public string EMail
        {
            get { return (string)GetValue(EMailProperty); }
            set { SetValue(EMailProperty, value); }
        }
        public static readonly DependencyProperty EMailProperty =
            DependencyProperty.Register("EMail", typeof(string), typeof(SendSDReportWindow)
            , new FrameworkPropertyMetadata(""));

        /// <summary>
        /// E-Mail валидность
        /// </summary>
        public bool EMailValid
        {
            get { return (bool)GetValue(EMailValidProperty); }
            set { SetValue(EMailValidProperty, value); }
        }
        /// <summary>
        /// Set by EMailTextBox_TextChanged each time the email text changes.
        /// </summary>
        public static readonly DependencyProperty EMailValidProperty =
            DependencyProperty.Register("EMailValid", typeof(bool), typeof(SendSDReportWindow)
            , new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Детали проблемы
        /// </summary>
        public string ProblemDetails
        {
            get { return (string)GetValue(ProblemDetailsProperty); }
            set { SetValue(ProblemDetailsProperty, value); }
        }
        public static readonly DependencyProperty ProblemDetailsProperty =
            DependencyProperty.Register("ProblemDetails", typeof(string), typeof(SendSDReportWindow)
            , new FrameworkPropertyMetadata(""));

        /// <summary>
        /// Имя процесса
        /// </summary>
        public string ProcessName
        {
            get { return (string)GetValue(ProcessNameProperty); }
            set { SetValue(ProcessNameProperty, value); }
        }
        public static readonly DependencyProperty ProcessNameProperty =
            DependencyProperty.Register("ProcessName", typeof(string), typeof(SendSDReportWindow)
            , new FrameworkPropertyMetadata(""));

        private Button _btnClose;
        /// <summary>
        /// Finds btn_Close in the applied template and wires it to CloseButton_Click; if the
        /// template has no such button the field stays null.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _btnClose = GetTemplateChild("btn_Close") as Button;
            if (_btnClose != null) _btnClose.Click += CloseButton_Click;
        }


        /// <summary>
         /// Вызывается при изменении значения свойств.
         /// </summary>
         /// <param name="e"></param>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // After each success or failure result the close button takes focus; the null check
            // covers a change made before the template is applied.
            if (e.Property == IsSuccessProperty)
            {
                _btnClose?.Focus();
            }
        }

        /// <summary>
        /// Shared exit path for declining, cancelling, closing and finishing; it updates the report
        /// container before the window goes away.
        /// </summary>
        private void CloseSendWindow()
        {
            if (ReportSended)
            {
                dlgModel.ReportContainer.IsSent = true;
                dlgModel.ReportContainer.SendingDateTime = DateTime.Now;
                // The sent flag is persisted through the shared model only when the window was
                // opened with IsUponClick set.
                if (IsUponClick)
                {
                    DiagnosticNotificationControl.Model.UpdateReportSentFlag(dlgModel.ReportContainer);
                }
            }
            try
            {
                // Timer errors are only logged so closing always continues.
                dlgModel.Timer.Stop();
            }
            catch (Exception exception)
            {
                DiagnosticNotificationControl.Model.Logger.Error(exception.Message + " " + exception.StackTrace);
            }
            // A nonzero ErrorID means the container carries a message, URL and header for a
            // follow-up window; it is queued on the dispatcher, so it opens after this handler,
            // including Close, has finished.
            if (dlgModel.ReportContainer.ErrorID != 0)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    new ExpressSolutionWindow(dlgModel.ReportContainer.ErrorMessage, dlgModel.ReportContainer.ErrorUrl, dlgModel.ReportContainer.ErrorHeader).Show();
                }));
            }
            Close();
        }

        /// <summary>
        /// Sends the report; in local-folder mode a usable folder must exist first, otherwise the
        /// user picks one or the window closes without sending.
        /// </summary>
        private void SendButton_Click(object sender, RoutedEventArgs e)
        {

            // Topmost is turned off so the message box and folder picker are not hidden behind
            // this window; it is restored only after a folder is chosen.
            if (!Directory.Exists(LocalPath) && ServerType == 1)
            {
                Topmost = false;
                if (MessageBox.Show("Папка для отчётов недоступна или не выбрана.\n\nНастроить папку?", "Внимание!",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    using (var dialog = new CommonOpenFileDialog())
                    {
                        dialog.IsFolderPicker = true;
                        dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyComputer);
                        dialog.Multiselect = false;
                        dialog.RestoreDirectory = true;
                        if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                        {
                            LocalPath = dialog.FileName;
                            // Stores the chosen folder so later dialogs start with it.
                            RegistryData.Set("ReportsPath", LocalPath, RegistryValueKind.String, "DiagnosticSettings");
                            Topmost = true;
                        }
                        else
                        {
                            CloseSendWindow();
                            return;
                        }
                    }
                }
                else
                {
                    CloseSendWindow();
                    return;
                }
            }


            // The cursor is reset after both outcomes because the catch below does not rethrow.
            Cursor = System.Windows.Input.Cursors.Wait;
            try
            {
                // The report folder is recreated if missing so the user information file can be
                // written.
                if (!Directory.Exists(ReportPath.FullName)) Directory.CreateDirectory(ReportPath.FullName);

                // Overwrites UserInformation.txt with three lines: email, a separator, then the
                // problem text; CloseButton_Click writes the same file, so typed text is kept even
                // without sending.
                File.WriteAllLines(Path.Combine(ReportPath.FullName, "UserInformation.txt"), new[] { EMail, "-----------------------------------------", ProblemDetails });

                // Any exception from the upload skips the success steps and lands in the catch,
                // leaving ReportSended false.
                SendReport.SendToFtp(DiagnosticNotificationControl.Model.AgentId, LocalPath, ReportPath);

                IsSuccess = true;
                ReportSended = true;

                // The email is saved to the registry only after a successful upload.
                if (EMail != null) RegistryData.Set("EMail", EMail, RegistryValueKind.String, "DiagnosticSettings");
                try
                {
                    dlgModel.Timer.Stop();
                }
                catch (Exception exception)
                {
                    DiagnosticNotificationControl.Model.Logger.Error(exception.Message + " " + exception.StackTrace);
                }

            }
            catch (Exception exception)
            {
                IsSuccess = false;
                dlgModel.FailureText += "\n" + exception.Message;
                DiagnosticNotificationControl.Model.Logger.Error(exception.Message + " " + exception.StackTrace);
            }

            Cursor = System.Windows.Input.Cursors.Arrow;

        }

        private bool EmailValidate(string email)
        {

            return false;
        }

        /// <summary>
        /// Saves the user's email and problem text before closing, whether or not the report was
        /// sent.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Directory.Exists(ReportPath.FullName)) Directory.CreateDirectory(ReportPath.FullName);

            File.WriteAllLines(Path.Combine(ReportPath.FullName, "UserInformation.txt"), new[] { EMail, "-----------------------------------------", ProblemDetails });

            CloseSendWindow();
        }

        private void DetailsLinkRun_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowDetails = true;
        }

        private void BackLinkRun_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowDetails = false;
        }

        /// <summary>
        /// Validity comes from whether MailAddress can parse the text: "user@host" parses and sets
        /// true, while "user" or an empty box throws and sets false.
        /// </summary>
        private void EMailTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                new System.Net.Mail.MailAddress(((TextBox)sender).Text);
                EMailValid = true;
            }
            catch
            {
                EMailValid = false;
            }
        }

        /// <summary>
        /// Stops the timer if it is still running, which covers closes that do not go through
        /// CloseSendWindow, such as the window's own close command; errors are only logged.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {

            try
            {
                if (dlgModel.Timer.Enabled)
                {
                    dlgModel.Timer.Stop();
                }
            }
            catch (Exception exception)
            {
                DiagnosticNotificationControl.Model.Logger.Error(exception.Message + " " + exception.StackTrace);
            }
        }
    }
}
