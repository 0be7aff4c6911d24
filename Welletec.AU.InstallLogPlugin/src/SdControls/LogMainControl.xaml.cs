/*
 * Implements the plugin contract for installation logs. Initialize restores the saved list of
 * failed installations from XML and creates the event-log helper, and Terminate disposes that
 * helper. ProductCollection holds the failed-installation list, and TrySerializeCollection(true)
 * writes it back. ExplorerCollection is refilled from MSI*.LOG files in the temp folder whenever
 * the family combo box selection changes. ShowMessage lets code on any thread raise a toast
 * through the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Xml.Serialization;
using Welletec.AU.PluginConnector;

namespace Welletec.AU.InstallLogPlugin.SdControls
{
    /// <summary>
    /// Плагин журналов установки: список неудачных установок и просмотр журналов по семейству продуктов.
    /// </summary>
    public partial class LogMainControl : UserControl, IPlugin
    {
        public LogMainControl()
        {
            InitializeComponent();
            // XAML bindings resolve against this control, so ProductCollection, ExplorerCollection
            // and Families bind directly.
            DataContext = this;
        }

        /// <summary>
        /// The plugin serves as its own view.
        /// </summary>
        public UserControl GetPlugin() => this;
        public string DisplayName { get; set; } = "Журналы установки";
        public string Description { get; set; } = "Журналы установки";
        public string PluginID { get; set; } = "InstallLogPlugin";
        public int DisplayIconCode { get; set; } = 0xe896;
        public string HelpLink { get; set; } = "installlog.html";
        public string UpdateCommandDescription { get; set; }
        public string ExpressPanelCommandDescription { get; set; }
        public string Command1Description { get; set; }
        public string Command2Description { get; set; }
        public string Command3Description { get; set; }
        public string Command4Description { get; set; }
        public string Command5Description { get; set; }

        public event EventHandler<ToastNotificationEventArgs> OnShowToastNotification;

        /// <summary>
        /// Неудачные установки, новые первыми; сохраняются в XML.
        /// </summary>
        public ObservableCollection<ProductLogFile> ProductCollection { get; } = new ObservableCollection<ProductLogFile>();
        /// <summary>
        /// Журналы выбранного семейства продуктов (режим исследователя).
        /// </summary>
        public ObservableCollection<ProductLogFile> ExplorerCollection { get; } = new ObservableCollection<ProductLogFile>();
        /// <summary>
        /// The combo box items are key-value pairs from this dictionary; the handler below treats
        /// the key "-" as all logs.
        /// </summary>
        public Dictionary<string, string> Families { get; } = new SearchInfoProduct().KitProduct;

        private EventLogHelper eventLogHelper;

        public void ShowMessage(string Title, string Message, TimeSpan ExpirationTime, ToastNotificationType Type)
        {
            // BeginInvoke queues the event on the UI thread without waiting, so callers on worker
            // threads return at once and handlers run on the dispatcher.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                OnShowToastNotification?.Invoke(this, new ToastNotificationEventArgs(PluginID, Title, Message, ExpirationTime, Type));
            }));
        }

        public void Initialize()
        {
            // The saved list is restored before the helper is created and given this control as
            // its parent.
            TrySerializeCollection(false);
            eventLogHelper = new EventLogHelper { ParentControl = this };
        }

        public void Terminate()
        {
            // The null check and the reset let Terminate run without a prior Initialize, or run
            // twice, without throwing.
            eventLogHelper?.Dispose();
            eventLogHelper = null;
        }

        public void UpdateCommand() { }
        public void ExpressPanelCommand() { }
        public void Command1() { }
        public void Command2() { }
        public void Command3() { }
        public void Command4() { }
        public void Command5() { }

        /// <summary>
        /// true — сохраняет ProductCollection в XML в папке Welletec.AU.MetaData пользователя, false — загружает его обратно.
        /// </summary>
        public void TrySerializeCollection(bool serialize)
        {
            try
            {
                // The file is stored per user under local application data, in
                // Welletec.AU.MetaData\InstallLog\ProductCollection.xml.
                string OutFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welletec.AU.MetaData", "InstallLog");
                string OutFilePath = Path.Combine(OutFolder, "ProductCollection.xml");
                // The serializer targets the collection type itself, so saving and loading agree
                // on the XML root.
                XmlSerializer serializer = new XmlSerializer(typeof(ObservableCollection<ProductLogFile>));

                if (serialize)
                {
                    // The folder is created only when saving, and File.Create truncates any
                    // existing file.
                    Directory.CreateDirectory(OutFolder);
                    using (FileStream fs = File.Create(OutFilePath))
                        serializer.Serialize(fs, ProductCollection);
                }
                else if (File.Exists(OutFilePath))
                {
                    using (FileStream fs = File.OpenRead(OutFilePath))
                    {
                        // Deserialization runs after Clear, so an unreadable file leaves the list
                        // empty, and the empty catch below hides the error.
                        ProductCollection.Clear();
                        foreach (ProductLogFile product in (ObservableCollection<ProductLogFile>)serializer.Deserialize(fs))
                            ProductCollection.Add(product);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Перечитывает журналы MSI*.LOG из временной папки для выбранного семейства ("-" — все журналы).
        /// </summary>
        private async void family_cmbbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // For the "-" entry the filter is "-" itself; for any other entry it is the entry's
            // value, not its key.
            var family = (KeyValuePair<string, string>)family_cmbbx.SelectedItem;
            string filter = family.Key == "-" ? "-" : family.Value;
            SearchInfoProduct search = new SearchInfoProduct();
            // Old results are cleared first. Each log is then processed in turn, awaiting one
            // before starting the next, and only logs directly in the temp folder are read.
            ExplorerCollection.Clear();
            foreach (string logLocation in Directory.GetFiles(Path.GetTempPath(), "MSI*.LOG", SearchOption.TopDirectoryOnly))
                await search.ProductDefinition(logLocation, filter, ExplorerCollection, false);
        }
    }
}
