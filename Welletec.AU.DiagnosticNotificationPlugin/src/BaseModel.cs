using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Базовый класс моделей окон: уведомление привязок об изменении свойств
    /// </summary>
    public class BaseModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
