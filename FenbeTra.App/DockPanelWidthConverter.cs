using System.Globalization;
using System.Windows.Data;
using FenbeTra.App.ViewModels;

namespace FenbeTra.App;

/// <summary>
/// Gives the shared dock column a fixed width of 280 while a panel is open, and zero
/// when no panel is open.
/// </summary>
public sealed class DockPanelWidthConverter : IValueConverter
{
    public static readonly DockPanelWidthConverter Instance = new();

    private const double PanelWidth = 280;

    /// <summary>
    /// Any value that is not a DockPanelKind, including null, gives zero width just like None.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is DockPanelKind kind && kind != DockPanelKind.None ? PanelWidth : 0d;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
