/*
 * Holds one option of the record-count selector, a number and its label, and notifies bindings
 * when either changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Welletec.AU.DiagnosticNotificationPlugin.Controls
{
    public class PeriodContainer: INotifyPropertyChanged
    {
        private int period;
        public int Period
        {
            get { return period; }
            set
            {
                period = value;
                OnPropertyChanged("Period");
            }
        }
        private string periodtext;
        public string PeriodText
        {
            get { return periodtext; }
            set
            {
                periodtext = value;
                OnPropertyChanged("PeriodText");
            }
        }

        /// <summary>
        /// For -1 only the label is shown, e.g. "Все". Otherwise number and label are joined with a
        /// space, so 10 and "записей" give "10 записей".
        /// </summary>
        public override string ToString()
        {
            return Period == -1 ? PeriodText : $"{Period} {PeriodText}";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([CallerMemberName] string prop = "")
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }
}
