/*
 * Returns true when the bound value's text contains "Removing an update", the prefix SearchStatus
 * gives update removals; a null value throws, and ConvertBack is unsupported, so the binding is
 * one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Welletec.AU.InstallLogPlugin
{
    /// <summary>
    /// Определяет, связано ли обновление с процессом удаления.
    /// </summary>
    public class RemovingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.ToString().Contains("Removing an update");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
