/*
 * A window that shows one error's header, message and solution link, bound to an ExpressViewModel
 * built from the constructor arguments. Its expand and link handlers work like those in
 * DiagnosticNotificationControl, except that following the link also closes the window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Welletec.AU.DiagnosticNotificationPlugin.Controls
{
    /// <summary>
    /// Логика взаимодействия для ExpressSolutionWindow.xaml
    /// </summary>
    public partial class ExpressSolutionWindow : Window
    {
        public ExpressViewModel ViewModel;
        public ExpressSolutionWindow(string Message, string Url, string Header)
        {
            InitializeComponent();
            ViewModel = new ExpressViewModel(Message, Url, Header);
            this.DataContext = ViewModel;
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void sln_txtblck_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Depends on the same TextBlock, InlineUIContainer, Hyperlink, TextBlock nesting as
            // the control's handler.
            TextBlock msg_txtblck = (((((sender as TextBlock).Parent as InlineUIContainer).Parent as Hyperlink).Parent as TextBlock).Parent
                as FrameworkElement).FindName("msg_txtblck") as TextBlock;

            msg_txtblck.Visibility = msg_txtblck.Visibility == Visibility.Collapsed ? msg_txtblck.Visibility = Visibility.Visible : msg_txtblck.Visibility = Visibility.Collapsed;
        }

        private void sln_link_Click(object sender, RoutedEventArgs e)
        {
            using (Process myProcess = new Process())
            {
                myProcess.StartInfo.FileName = (sender as Hyperlink).NavigateUri.AbsoluteUri;
                myProcess.Start();
            }
            // The window closes once the solution link has been handed to the system.
            this.Close();
        }
    }
}
