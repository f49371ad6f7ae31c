using System.Globalization;
using System.Windows;
using System.Windows.Data;
using FenbeTra.App.ViewModels;

namespace FenbeTra.App;

/// <summary>
/// Collapses either the editor or preview column of the two-pane grid to zero
/// width, depending on <see cref="EditorPreviewLayout"/> - and conversely gives the other
/// column the remaining space (star ratio).
///
/// The converter receives the current <see cref="EditorPreviewLayout"/> as its value and
/// the column's own name ("Editor" or "Preview") as its <c>ConverterParameter</c>, rather
/// than using two near-identical converters.
/// </summary>
public sealed class EditorPreviewColumnWidthConverter : IValueConverter
{
    public static readonly EditorPreviewColumnWidthConverter Instance = new();

    /// <summary>
    /// Hidden is a zero star ratio rather than a collapsed column, so the other column keeps all
    /// the space while its own Full stays 1*.
    /// </summary>
    private static readonly GridLength Full = new(1, GridUnitType.Star);
    private static readonly GridLength Hidden = new(0, GridUnitType.Star);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unknown inputs show the column, so a bad binding never hides both panes.
        if (value is not EditorPreviewLayout layout || parameter is not string pane)
        {
            return Full;
        }

        // A pane is hidden only by the layout that shows the other pane alone; any other layout
        // keeps both columns at 1*.
        return pane switch
        {
            "Editor" => layout == EditorPreviewLayout.PreviewOnly ? Hidden : Full,
            "Preview" => layout == EditorPreviewLayout.EditorOnly ? Hidden : Full,
            _ => Full,
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
