using System;
using System.Runtime.CompilerServices;
using System.Data.SQLite;
using System.ComponentModel;
using System.Data;
using Welletec.AU.DiagnosticNotificationPlugin.Controls;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Объект класса служит представлением данных отчета о происхождении ошибки
    /// </summary>
    public class DiagnosticReportContainer : INotifyPropertyChanged
    {
        #region privatefields
        /// <summary>
        /// Every setter below raises PropertyChanged even when the new value equals the old one.
        /// </summary>
        private DiagnosticCollectionType collectiontype;
        private DiagnosticServerType servertype;
        private string reportpath;
        private bool issent;
        private bool iscollected;
        private DateTime reportdatetime;
        private string reportinformation;
        private string processname;
        /// <summary>
        /// Zero is the default and means no error text has been loaded.
        /// </summary>
        private int errorid = 0;
        private bool isnew;
        private DateTime sendingdatetime;
        private string errorMessage;
        private string errorUrl;
        private string errorHeader;
        #endregion

        /// <summary>
        /// Stays null until a view subscribes. The ?. call in NotifyPropertyChanged covers that
        /// case.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Setters pass their names explicitly, so renaming a property requires updating its string
        /// too.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName]string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        #region properties

        /// <summary>
        /// Cвойство для получения или установки типа сбланного отчета
        /// </summary>
        public DiagnosticCollectionType CollectionType
        {
            get => this.collectiontype;
            set
            {
                this.collectiontype = value;
                NotifyPropertyChanged("CollectionType");
            }
        }

        /// <summary>
        /// Свойство для получения или установки типа сервера в случае отчета транспортного сервера
        /// </summary>
        public DiagnosticServerType ServerType
        {
            get => this.servertype;
            set
            {
                this.servertype = value;
                NotifyPropertyChanged("ServerType");
            }
        }

        /// <summary>
        /// Свойство для получения или установки пути к отчету об ошибке
        /// </summary>
        public string ReportPath
        {
            get => this.reportpath;
            set
            {
                this.reportpath = value;
                NotifyPropertyChanged("ReportPath");
            }
        }

        /// <summary>
        /// Свойство, возвращающее признак отправлен ли отчет или нет
        /// </summary>
        public bool IsSent
        {
            get => this.issent;
            set
            {
                this.issent = value;
                NotifyPropertyChanged("IsSent");
            }
        }

        /// <summary>
        /// Свойство, возвращающее признак собран ли отчет или нет
        /// </summary>
        public bool IsCollected
        {
            get => this.iscollected;
            set
            {
                this.iscollected = value;
                NotifyPropertyChanged("IsCollected");
            }
        }

        /// <summary>
        /// Свойство, возвращающее дату и время возникновения ошибки
        /// </summary>
        public DateTime ReportDateTime
        {
            get => this.reportdatetime;
            set
            {
                this.reportdatetime = value;
                NotifyPropertyChanged("ReportDateTime");
            }
        }

        /// <summary>
        /// Свойство, возвращающее информацию об ошибке
        /// </summary>
        public string ReportInformation
        {
            get => this.reportinformation;
            set
            {
                this.reportinformation = value;
                NotifyPropertyChanged("ReportInformation");
            }
        }

        /// <summary>
        /// Свойство, возвращающее имя процесса создавший данную ошибку
        /// </summary>
        public string ProcessName
        {
            get => this.processname;
            set
            {
                this.processname = value;
                NotifyPropertyChanged("ProcessName");
            }
        }

        /// <summary>
        /// Свойство, возвращающее уникальный идентификатор ошибки
        /// </summary>
        public int ErrorID
        {
            get => this.errorid;
            set
            {
                // The ID is stored before the lookup, so it reflects the new value even when the
                // lookup fails.
                this.errorid = value;
                // Zero is treated as "no error": no lookup runs, and ErrorMessage, ErrorHeader and
                // ErrorUrl keep whatever values they had before.
                if (value != 0)
                {
                    // If the query throws or returns no rows, the catch clears all three texts, so
                    // no text of an earlier error is shown as this one's.
                    try
                    {
                        // Only the first returned row is read. Column 0 is the message, 1 the
                        // header and 2 the link.
                        DataTable dt = DiagnosticNotificationControl.Model.SQLEngine.ExecuteReader(Properties.Resources.MessageAndErrorTables_SelectMessage, new SQLiteParameter("@errorid", value));
                        // Removes every occurrence of the literal phrase from the message. The
                        // link itself is kept separately in ErrorUrl.
                        ErrorMessage = dt.Rows[0].ItemArray[0].ToString().Replace("по ссылке.", "");
                        ErrorUrl = dt.Rows[0].ItemArray[2].ToString();
                        ErrorHeader = dt.Rows[0].ItemArray[1].ToString();
                    }
                    catch
                    {
                        ErrorMessage = null;
                        ErrorUrl = null;
                        ErrorHeader = null;
                    }
                    
                }
                // Raised after the three Error* properties, so bound views get the new message,
                // header and link before the ErrorID change.
                NotifyPropertyChanged("ErrorID");
            }
        }

        /// <summary>
        /// Свойство, возвращающее признак новый отчет или нет
        /// </summary>
        public bool IsNew
        {
            get => this.isnew;
            set
            {
                this.isnew = value;
                NotifyPropertyChanged("IsNew");
            }
        }

        /// <summary>
        /// Свойство, возвращающее дату и время отправки отчета
        /// </summary>
        public DateTime SendingDateTime
        {
            get => this.sendingdatetime;
            set
            {
                this.sendingdatetime = value;
                NotifyPropertyChanged("SendingDateTime");
            }
        }

        /// <summary>
        /// Normally filled by the ErrorID setter. Setting it directly does not change ErrorID.
        /// </summary>
        public string ErrorMessage 
        {
            get {return this.errorMessage; }
            
            set
            {
                this.errorMessage = value;
                NotifyPropertyChanged("ErrorMessage");
            }
        }

        public string ErrorUrl
        {
            get { return this.errorUrl; }
            
            set
            {
                this.errorUrl = value;
                NotifyPropertyChanged("ErrorUrl");
            }
        }

        public string ErrorHeader
        {
            get { return this.errorHeader; }

            set
            {
                this.errorHeader = value;
                NotifyPropertyChanged("ErrorHeader");
            }
        }
        #endregion

    }
}
