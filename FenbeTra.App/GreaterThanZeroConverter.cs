using System.Globalization;
using System.Windows.Data;

namespace FenbeTra.App;

/// <summary>
/// True when the bound value is a positive integer.
/// </summary>
public sealed class GreaterThanZeroConverter : IValueConverter
{
    public static readonly GreaterThanZeroConverter Instance = new();

    /// <summary>
    /// Only a boxed int passes; a long or a numeric string gives false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int i && i > 0;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
