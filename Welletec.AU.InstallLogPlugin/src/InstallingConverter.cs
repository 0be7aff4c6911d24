/*
 * Returns true when the bound value's text contains "Installing the update", the prefix
 * SearchStatus gives update installs; a null value throws, and ConvertBack is unsupported, so the
 * binding is one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Welletec.AU.InstallLogPlugin
{
    /// <summary>
    /// Определяет, связано ли обновление с процессом установки.
    /// </summary>
    public class InstallingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.ToString().Contains("Installing the update");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
