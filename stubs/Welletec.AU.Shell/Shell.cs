// Заглушка (stand-in): вместо настольной оболочки, которая загружает плагины и которой нет в этом
// репозитории. Делает только часть оболочки: создает общую папку метаданных, создает и
// инициализирует три плагина, показывает их во вкладках, выводит их уведомления строкой текста,
// вызывает UpdateCommand и ExpressPanelCommand показанного плагина и Terminate при закрытии.
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Welletec.AU.PluginConnector;

namespace Welletec.AU.Shell
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welletec.AU.MetaData"));

            var app = new Application();
            // Плагины создаются, когда приложение уже запущено: продолжения их await возвращаются в поток окна
            app.Startup += (sender, args) =>
            {
                IPlugin[] plugins =
                {
                    new Welletec.AU.Announce.UserControl1(),
                    new Welletec.AU.DiagnosticNotificationPlugin.Controls.DiagnosticNotificationControl(),
                    new Welletec.AU.InstallLogPlugin.SdControls.LogMainControl()
                };

                var toast = new TextBlock { Margin = new Thickness(4) };
                var tabs = new TabControl();
                foreach (IPlugin plugin in plugins)
                {
                    plugin.OnShowToastNotification += (s, e) => toast.Text = $"{e.Title}: {e.Message}";
                    plugin.Initialize();
                    tabs.Items.Add(new TabItem { Header = plugin.DisplayName, Content = plugin.GetPlugin(), Tag = plugin });
                }

                var update = new Button { Content = "Обновить", Margin = new Thickness(4) };
                update.Click += (s, e) => ((tabs.SelectedItem as TabItem)?.Tag as IPlugin)?.UpdateCommand();
                var express = new Button { Content = "Экспресс-панель", Margin = new Thickness(4) };
                express.Click += (s, e) => ((tabs.SelectedItem as TabItem)?.Tag as IPlugin)?.ExpressPanelCommand();

                var bar = new StackPanel { Orientation = Orientation.Horizontal };
                bar.Children.Add(update);
                bar.Children.Add(express);
                bar.Children.Add(toast);
                var root = new DockPanel();
                DockPanel.SetDock(bar, Dock.Top);
                root.Children.Add(bar);
                root.Children.Add(tabs);

                var window = new Window { Title = "Welletec AU", Width = 900, Height = 600, Content = root };
                window.Closed += (s, e) => plugins.ToList().ForEach(p => p.Terminate());
                window.Show();
            };
            app.Run();
        }
    }
}
