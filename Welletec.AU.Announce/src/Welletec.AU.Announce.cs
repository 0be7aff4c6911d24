/*
 * Shows an announcement card as a WPF plugin control and raises toast notifications for it. On
 * construction it writes default local metadata, loads content through ContentModel and binds the
 * card image and link to the control itself. Two shared DispatcherTimers drive it: one refetches
 * content every 12 hours, and the other shows one pending toast on its first tick with a nonzero
 * counter. A per-version XML file holds a counter of toasts still owed; new content resets it to
 * 5, and each shown toast lowers it by one. Clicking the card opens the current link only when it
 * is an absolute http or https address.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using Welletec.AU.PluginConnector;
using Welletec.AU.WhatsNew;

namespace Welletec.AU.Announce
{
    [Serializable()]
    public partial class UserControl1 : UserControl, IPlugin, System.ComponentModel.INotifyPropertyChanged
    {
        #region IPlugin // айдой и т.п.
        public string DisplayName { get; set; } = "Анонс";
        public string Description { get; set; } = "Описание";
        public string PluginID { get; set; } = "Anounce-Id";
        public int DisplayIconCode { get; set; } = 57442;
        #endregion
        public string HelpLink { get; set; } = "announce.html";

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string prop = "")
        {
            // Copying the delegate to a local means a handler removed on another thread between
            // the null check and the call cannot cause a null reference. With CallerMemberName, a
            // call made without arguments reports the calling member's name.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// The last model returned by ContentModel.GetNewContent. It stays null until the first
        /// GetContent finishes, and the toast timer reads its title and body.
        /// </summary>
        private ContentModel AnnounceContent;
        /// <summary>
        /// Link, title and body are copied here from each fetched model, and the card click reads
        /// its link from here rather than from AnnounceContent.
        /// </summary>
        private Content RelevantContent = new Content();
        public string UpdateCommandDescription { get; set; }
        public string ExpressPanelCommandDescription { get; set; }
        public string Command1Description { get; set; }
        public string Command2Description { get; set; }
        public string Command3Description { get; set; }
        public string Command4Description { get; set; }
        public string Command5Description { get; set; }

        public event EventHandler<ToastNotificationEventArgs> OnShowToastNotification;

        /// <summary>
        /// Основное
        /// </summary>
        public UserControl GetPlugin()
        {
            return this;
        }

        [XmlElement]
        public int SetCount { get; set; }

        /// <summary>
        /// Base folder for announce.json and announce.png. It ends with a backslash, so file names
        /// are appended to it directly.
        /// </summary>
        string m_metadatapath = System.Environment.GetEnvironmentVariable("LocalAppData") + "\\Welletec.AU.MetaData\\Announce\\";

        public UserControl1()
        {
            // Initialize runs before InitializeComponent. Its synchronous part writes the default
            // announce.json, and the rest may finish after the constructor returns, once its first
            // await yields.
            Initialize();

            InitializeComponent();
            // Bindings resolve against this control's own properties.
            DataContext = this;

            // The stored counter means toasts still to show. It is written as 5 on first run and
            // after each content update, and each timer-driven toast writes the value lowered by
            // one.
            int stEvent = 5; // событие: запуск приложения
            int numEvent = 0; // событие: просмотр карточки

            // Таймер проверки о новостях
            timerUpdate.Tick += async (e, ai) =>
            {
                // Only a fetch with new content makes the image be re-read and resets the stored
                // counter to 5; the in-memory numEvent is left unchanged.
                var Updated = await GetContent();
                if (Updated == true)
                {
                    OnPropertyChanged(nameof(ContentBitImage));
                    TrySerialize(stEvent); // событие: обновление карточки
                }
            };
            timerUpdate.Interval = TimeSpan.FromHours(12);
            timerUpdate.Start();

            // Таймер показа уведомления
            timer.Tick += (e, ai) =>
            {
                // The lambda captures numEvent itself, so it sees the value loaded from the file
                // after the handler was attached. With a counter of 0 the timer keeps ticking and
                // does nothing.
                if (numEvent != 0)
                {
                    numEvent--;
                    // AnnounceContent is assigned by GetContent. Example: a stored 3 shows one
                    // toast and saves 2.
                    ShowMessage(AnnounceContent.Title, AnnounceContent.Body, TimeSpan.FromSeconds(30), ToastNotificationType.Information);
                    TrySerialize(numEvent); // событие: вывод окна на показ
                    // After one toast the timer stays stopped until Start is called again.
                    timer.Stop();
                }
            };
            timer.Interval = TimeSpan.FromMinutes(3);
            timer.Start();

            // first=true writes 5 only when the file is absent, so an existing counter survives
            // restarts.
            TrySerialize(stEvent, true, true);
            // Reads the saved counter. A missing or unreadable file leaves 0, so no toast is
            // shown.
            numEvent = TrySerialize(numEvent, false);
        }
        
        string m_contentLayout = System.Environment.GetEnvironmentVariable("LocalAppData") + "\\Welletec.AU.MetaData\\Announce\\announce.png";
        public string ContentLayout
        {
            get { return m_contentLayout; }
            set
            {
                m_contentLayout = value;
                OnPropertyChanged(nameof(ContentLayout));
            }
        }

        BitmapImage m_contentBitImage;
        /// <summary>
        /// Изображение
        /// </summary>
        public BitmapImage ContentBitImage
        {  
            get
            {
                // A new BitmapImage is built on every get, so a PropertyChanged for
                // ContentBitImage makes the binding pick up a replaced announce.png.
                m_contentBitImage = new BitmapImage();
                m_contentBitImage.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open and can
                // be overwritten later. IgnoreImageCache stops WPF from reusing an earlier decode
                // of the same URI.
                m_contentBitImage.CacheOption = BitmapCacheOption.OnLoad;
                m_contentBitImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;

                try
                {
                    if (System.IO.File.Exists($"{m_metadatapath}announce.png"))
                    {
                        m_contentBitImage.UriSource = new Uri($"{m_metadatapath}announce.png");
                    }
                    else
                    {
                        // Fallback relative URI used when no announce.png has been saved yet.
                        m_contentBitImage.UriSource = new Uri($"Resources/TestImageN.png", UriKind.Relative);
                    }

                    m_contentBitImage.EndInit();
                }
                catch (Exception e)
                {
                    // Недочитанный или поврежденный файл: привязка получает null, а не недостроенное изображение
                    return null;
                }
                
                return m_contentBitImage;
            }
            set
            {
                // The getter ignores this field and always rebuilds the image, so a value set here
                // is not what later gets return.
                m_contentBitImage = value;
            }
        }

        /// <summary>
        /// Если нет json (первый запуск), то создаем json и заполняет AnnounceContent данными с него.
        /// </summary>
        public async void Initialize()
        {
            // CreateDirectory does nothing if the folder already exists, so it can run on every
            // start.
            System.IO.Directory.CreateDirectory(m_metadatapath);
            // On first run a default Content is serialized to JSON, so a default announcement
            // exists on disk before the first fetch.
            if (System.IO.File.Exists($"{m_metadatapath}\\announce.json") == false)
            {
                Content content = new Content("Бета-тестирование КОМПАС-3D v22", "Приглашаем принять участие.\r\nПодробнее...", "https://product.example/support/betatesting/?utm_source=update&utm_medium=banner&utm_campaign=beta_v22");
                System.IO.File.WriteAllText(m_metadatapath + "\\announce.json", System.Text.Json.JsonSerializer.Serialize(content));
            }

            await GetContent();
            OnPropertyChanged(nameof(ContentBitImage));
            // Repeats the copy that GetContent already made.
            UpdateRelevantContent(AnnounceContent);
        }

        /// <summary>
        /// Выполнить обновление контента
        /// </summary>
        public async void UpdateCommand()
        {
            // The wait cursor covers the awaited fetch, and the arrow is restored afterwards
            // whether or not the content changed.
            this.Cursor = System.Windows.Input.Cursors.Wait;
            // Raised before fetching so the card re-reads whatever announce.png is currently on
            // disk.
            OnPropertyChanged(nameof(ContentBitImage));

            var Updated = await GetContent();
            if (Updated == true)
            {
                OnPropertyChanged(nameof(ContentBitImage));
                UpdateRelevantContent(AnnounceContent);
                // Resets the stored counter to 5, as the 12-hour timer does.
                TrySerialize(5); // событие: обновление карточки
            }
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        public void ExpressPanelCommand()
        {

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

        public void Terminate()
        {

        }

        /// <summary>
        /// Static, so every instance of the control shares these two timers.
        /// </summary>
        static System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
        static System.Windows.Threading.DispatcherTimer timerUpdate = new System.Windows.Threading.DispatcherTimer();

        #region AnnounceDataClass

        /// <summary>
        /// Reads or writes one int under
        /// LocalAppData\Welletec.AU.MetaData\Announce\&lt;major.minor&gt;\AnnounceData.xml and
        /// returns it. When writing it returns the value it was given. When reading it returns the
        /// stored value, or the argument unchanged if the file is missing or any step throws.
        /// </summary>
        public static int TrySerialize(int data, bool serialize = true, bool first = false)
        {
            try
            {
                string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(2);
                string companyFolderName = "Welletec.AU.MetaData";
                string clsName = "Announce";
                string OutFolder = System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetEnvironmentVariable("LocalAppData"), companyFolderName), clsName, version);
                string OutFilePath = System.IO.Path.Combine(OutFolder, $"AnnounceData.xml");

                XmlSerializer serializer = new XmlSerializer(typeof(int));

                if (serialize == true)
                {
                    // При первом запуске данные сохраняются, только если файла ещё нет
                    if (first == true)
                    {
                        if (System.IO.File.Exists(OutFilePath) == false)
                        {
                            System.IO.Directory.CreateDirectory(OutFolder);
                            using (System.IO.FileStream fs = System.IO.File.Create(OutFilePath))
                            {
                                serializer.Serialize(fs, data);
                            }
                        }
                    }
                    else
                    {
                        // File.Exists is false for a folder path, so CreateDirectory is reached
                        // every time; it changes nothing when the folder already exists.
                        if (System.IO.File.Exists(OutFolder) == false)
                        {
                            System.IO.Directory.CreateDirectory(OutFolder);
                        }

                        // File.Create truncates an existing file, so the new value replaces the
                        // old one.
                        using (System.IO.FileStream fs = System.IO.File.Create(OutFilePath))
                        {
                            serializer.Serialize(fs, data);
                        }
                    }
                }
                else // десериализация
                {
                    if (System.IO.File.Exists(OutFilePath) == true)
                    {
                        using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(OutFilePath))
                        {
                            if (reader != null)
                            {
                                data = (int)serializer.Deserialize(reader);
                            }
                            else // если ошибка десериализации
                            {
                                return data;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure the caller's value comes back, so a bad file reads as the default
                // passed in.
                return data;
            }

            return data;
        }



        #endregion AnnounceDataClass

        /// <summary>
        /// Показать контент из HTTP с обновлением окна карточки
        /// </summary>
        private async Task<bool> GetContent()
        {
            // The model comes from ContentModel.GetNewContent with the metadata folder, and its
            // flags decide the result below.
            AnnounceContent = await new ContentModel().GetNewContent(m_metadatapath);
            // Copied even when the fetch reported an HTTP error, so RelevantContent always mirrors
            // the latest model.
            UpdateRelevantContent(AnnounceContent);

            // Если нет ошибок подключения, то возвращаем сообщение
            if (AnnounceContent.IsHTTPError == false)
            {
                // The result is true only with no HTTP error and IsUpdateContent set, and only
                // that case shows a 30-second toast.
                if (AnnounceContent.IsUpdateContent == true)
                {
                    ShowMessage(AnnounceContent.Title, AnnounceContent.Body, TimeSpan.FromSeconds(30), ToastNotificationType.Information);
                    return true;
                }
                else return false;
            }
            return false;
        }

        /// <summary>
        /// Обновляет ссылку и текст из метаданных чтобы ничего не ломалось
        /// </summary>
        private void UpdateRelevantContent(ContentModel contentModel)
        {
            RelevantContent.Link = contentModel.Link;
            RelevantContent.Title = contentModel.Title;
            RelevantContent.Body = contentModel.Body;  
        }

        /// <summary>
        /// Уведомление
        /// </summary>
        public void ShowMessage(string Title, string Message, TimeSpan ExpirationTime, ToastNotificationType Type)
        {
            // BeginInvoke queues the raise on this control's dispatcher and returns at once, so
            // callers on any thread do not block. With no subscribers nothing happens.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                OnShowToastNotification?.Invoke(this, new ToastNotificationEventArgs(PluginID, Title, Message, ExpirationTime, Type));
            }));
        }

        /// <summary>
        /// Нажатие на карточку 1 списка
        /// </summary>
        private void btnImage_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // TryCreate is false for null, relative or malformed links, and the scheme check drops
            // others such as file, so only web addresses reach Process.Start.
            if (Uri.TryCreate(RelevantContent.Link, UriKind.Absolute, out Uri link)
                && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(link.AbsoluteUri);
            }
        }
    }
}
