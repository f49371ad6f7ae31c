using System.Collections.Generic;

namespace FenbeTra.App.Editor;

/// <summary>
/// Completions shown while typing a ```chart block's info string (the
/// "```chart x: ... data: ..." line after the three back-ticks). Restricted
/// values (type/scale) are listed in each entry's description; the inserted
/// text is only the bare "key: " shape.
/// </summary>
public static class ChartKeySuggestions
{
    /// <summary>
    /// Keys are inserted with a trailing ": " so the caret lands ready for the value; allowed
    /// values for type and scale live only in the description text.
    /// </summary>
    public static IReadOnlyList<SlashCommandCompletionData> All { get; } =
    [
        new("x", "X-axis column name (required)", "x: "),
        new("y", "Y-axis column name(s) - comma-separated for multiple series (required)", "y: "),
        new("data", "Path to the CSV file to plot (required)", "data: "),
        new("type", "Chart type: line, bar, or scatter (default: line)", "type: "),
        new("scale", "Axis scale: linear, semilogx, semilogy, or loglog (default: linear)", "scale: "),
        new("title", "Chart title (optional)", "title: "),
        new("xlabel", "X-axis label (optional, defaults to the column name)", "xlabel: "),
        new("ylabel", "Y-axis label (optional, defaults to the column name / \"Value\")", "ylabel: "),
        new("xlim", "X-axis range \"min,max\" (optional - either side blank keeps it automatic)", "xlim: "),
        new("ylim", "Y-axis range \"min,max\" (optional - either side blank keeps it automatic)", "ylim: "),
    ];
}
