using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FenbeTra.App;

/// <summary>
/// Shows a side panel only while its kind (the <c>ConverterParameter</c>) matches the bound
/// <c>ActiveDockPanel</c> value; any other value collapses the panel.
/// </summary>
public sealed class DockPanelVisibilityConverter : IValueConverter
{
    public static readonly DockPanelVisibilityConverter Instance = new();

    /// <summary>
    /// A null value or a null parameter counts as a match only when both are null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Equals(value, parameter) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
