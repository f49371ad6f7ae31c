using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FenbeTra.App;

/// <summary>
/// Collapses the element when the bound value is null and shows it for any other value, including
/// an empty string or zero.
/// </summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public static readonly NullToVisibilityConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is null ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed class PreviewLoadingVisibilityConverter : IMultiValueConverter
{
    public static readonly PreviewLoadingVisibilityConverter Instance = new();

    /// <summary>
    /// Shows the loading indicator only while loading is true and no preview has rendered yet (render count 0).
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        bool isLoading = values.Length > 0 && values[0] is bool b && b;
        // A missing or non-int second value counts as render count 0, so a bool binding alone can still
        // show the indicator.
        int renderCount = values.Length > 1 && values[1] is int i ? i : 0;
        return isLoading && renderCount == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed class StringNotEmptyToVisibilityConverter : IValueConverter
{
    public static readonly StringNotEmptyToVisibilityConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-string values count as empty and collapse the element, the same as null or "".
        return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
