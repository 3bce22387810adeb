using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DravoLix.Shell.Views;

/// <summary>Visible for false, collapsed for true: the other half of <see cref="BooleanToVisibilityConverter"/>.</summary>
public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility.Collapsed;
}
