/*
 * Bindable state for the dialog that sends diagnostic information. Each setter stores its value
 * and calls BaseModel's NotifyPropertyChanged with the property name so that WPF bindings refresh.
 * The string setters skip the notification when the value is unchanged, while ReportContainer
 * notifies on every set. The model also owns a repeating timer; once it is started, each tick
 * spawns an UnsentReportTimedEventOneTimeActor on the plugin's shared NotificationSystem.
 * DiagnosticNotificationControl.Initialize must therefore have created the static Model before the
 * first tick.
 */
using Akka.Actor;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    //класс связывает данные с элементами управления для диалогового окна отправки диагностической информации
    public class SendInfoDlgModel : BaseModel
    {

        private string _failureText;
        private string _processName;
        private string _reportInformation;
        private string _detailsInformation;
        private DiagnosticReportContainer _reportContainer;

        public System.Timers.Timer Timer;

        public SendInfoDlgModel()
        {
            // An interval of 600000 ms is 10 minutes, and AutoReset makes the timer repeat. A new
            // System.Timers.Timer starts disabled, so nothing fires until other code starts it.
            Timer = new System.Timers.Timer() { Interval = 600000, AutoReset = true };
            Timer.Elapsed += TimedEvent;
        }

        public string ProcessName
        {
            get => _processName;
            set
            {
                // The name string passed to NotifyPropertyChanged must match the property name
                // exactly, or bound controls will not update.
                if (_processName != value)
                {
                    _processName = value;
                    NotifyPropertyChanged("ProcessName");
                }
            }
        }
        public string ReportInformation
        {
            get => _reportInformation;
            set
            {
                if (_reportInformation != value)
                {
                    _reportInformation = value;
                    NotifyPropertyChanged("ReportInformation");
                }
            }
        }

        public string DetailsInformation
        {
            get => _detailsInformation;
            set
            {
                if (_detailsInformation != value)
                {
                    _detailsInformation = value;
                    NotifyPropertyChanged("DetailsInformation");
                }
            }
        }
        public DiagnosticReportContainer ReportContainer
        {
            get => _reportContainer;
            set
            {
                _reportContainer = value;
                NotifyPropertyChanged("ReportContainer");
            }
        }
        public string FailureText
        {
            get => _failureText;
            set
            {
                if (_failureText != value)
                {
                    _failureText = value;
                    NotifyPropertyChanged("FailureText");
                }
            }
        }



        /// <summary>
        /// Runs on a thread-pool thread rather than the UI thread, and creates a new actor from
        /// Props on every tick.
        /// </summary>
        private void TimedEvent(object Source, System.Timers.ElapsedEventArgs e)
        {
            Controls.DiagnosticNotificationControl.Model.NotificationSystem.ActorOf(
                Props.Create<UnsentReportTimedEventOneTimeActor>());
        }
    }
}
