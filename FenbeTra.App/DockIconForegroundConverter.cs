using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace FenbeTra.App;

/// <summary>
/// Colours an icon-rail button with the active brush (<c>DockIconActiveBrush</c>) when the
/// bound <c>ActiveDockPanel</c> value equals the button's <c>CommandParameter</c>, and the
/// default rail brush (<c>DockIconBrush</c>) otherwise. Falls back to gray when the chosen
/// resource cannot be found.
/// </summary>
public sealed class DockIconForegroundConverter : IValueConverter
{
    /// <summary>
    /// A shared instance, because the converter holds no state.
    /// </summary>
    public static readonly DockIconForegroundConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Equals compares by value, so a boxed enum matches a parameter of the same enum type and
        // value; a string parameter would not match an enum value.
        var resourceKey = Equals(value, parameter) ? "DockIconActiveBrush" : "DockIconBrush";
        // Brushes are looked up on each conversion, so a theme switch that replaces these
        // resources takes effect at the next update.
        return Application.Current.TryFindResource(resourceKey) as Brush ?? Brushes.Gray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
