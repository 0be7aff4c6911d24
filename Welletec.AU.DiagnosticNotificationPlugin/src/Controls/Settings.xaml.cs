/*
 * Hosts the settings panel and passes the report-folder button to its model, which must be
 * assigned to Model before the button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welletec.AU.DiagnosticNotificationPlugin.Controls
{
    /// <summary>
    /// Логика взаимодействия для Settings.xaml
    /// </summary>
    public partial class Settings : UserControl
    {
        public SettingsModel Model;

        public Settings()
        {
            InitializeComponent();
        }

        private void ReportsPath_btn_Click(object sender, RoutedEventArgs e)
        {
            Model.SelectReportsPath();
        }
    }
}
