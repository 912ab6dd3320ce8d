using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace QuameTec.Desktop.Wpf.Views
{
    /// <summary>
    /// Visible when the bound value, as text, equals the ConverterParameter; collapsed otherwise.
    /// Used where the view model offers a value (for example OfflineSetupSelectedMode) rather than
    /// a flag.
    /// </summary>
    public sealed class EqualsToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.Equals(value?.ToString(), parameter as string, StringComparison.Ordinal)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
