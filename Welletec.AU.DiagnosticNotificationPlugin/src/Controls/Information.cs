/*
 * User control that binds to itself to show the agent id, service and plugin versions and a public
 * info text. Each setter raises PropertyChanged so the XAML bindings refresh.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Welletec.AU.DiagnosticNotificationPlugin.Controls
{
    /// <summary>
    /// Логика взаимодействия для Information.xaml
    /// </summary>
    public partial class Information : UserControl, INotifyPropertyChanged
    {
        private string agentid;
        private string assemblyversion;
        private string pluginversion;
        private string welletecpublicinfo;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscribers the null-conditional call does nothing.
        /// </summary>
        public void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public string AgentId
        {
            get
            {
                return agentid;
            }
            set
            {
                agentid = value;
                NotifyPropertyChanged("AgentId");
            }
        }

        public string AssemblyVersion
        {
            get
            {
                return assemblyversion;
            }
            set
            {
                assemblyversion = value;
                NotifyPropertyChanged("AssemblyVersion");
            }
        }

        public string PluginVersion
        {
            get
            {
                return pluginversion;
            }
            set
            {
                pluginversion = value;
                NotifyPropertyChanged("PluginVersion");
            }
        }

        public string WelletecPublicInfo
        {
            get
            {
                return welletecpublicinfo;
            }
            set
            {
                welletecpublicinfo = value;
                NotifyPropertyChanged("WelletecPublicInfo");
            }
        }

        /// <summary>
        /// InitializeComponent builds the XAML tree first. DataContext = this then lets its
        /// bindings resolve against this control's own four properties, with no separate view
        /// model.
        /// </summary>
        public Information()
        {
            InitializeComponent();
            this.DataContext = this;
        }
    }
}
