/*
 * Turns the text of a chart block into a ChartSpec, or null when the block lacks a usable x
 * column, y column list or data path. Parse collects key: value lines into a dictionary that
 * ignores case, checks the required keys, then reads the optional ones. Axis limits and the legend
 * are handed to helpers that read the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenbeTra.App.Markdown.Chart;

public static class ChartSpecParser
{
    /// <summary>
    /// The key is letters, digits or underscores, followed by a colon and the rest of the line as
    /// the value; for example "xlim: 0, 10" gives key xlim and value "0, 10".
    /// </summary>
    private static readonly Regex KeyValueLine = new(
        @"^([A-Za-z0-9_]+):\s*(.*)$",
        RegexOptions.Compiled);

    public static ChartSpec? Parse(string blockText)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Lines that do not match are ignored, and a key given twice keeps its last value, even
        // when the two spellings differ only in case.
        foreach (var rawLine in blockText.Replace("\r\n", "\n").Split('\n'))
        {
            var match = KeyValueLine.Match(rawLine.Trim());
            if (match.Success)
            {
                values[match.Groups[1].Value] = match.Groups[2].Value.Trim();
            }
        }

        if (!values.TryGetValue("x", out var xColumn) || string.IsNullOrWhiteSpace(xColumn))
        {
            return null;
        }

        if (!values.TryGetValue("y", out var yRaw) || string.IsNullOrWhiteSpace(yRaw))
        {
            return null;
        }

        if (!values.TryGetValue("data", out var dataPath) || string.IsNullOrWhiteSpace(dataPath))
        {
            return null;
        }

        // "a, ,b" gives [a, b], while a value made only of commas leaves nothing and returns null.
        var yColumns = yRaw
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (yColumns.Length == 0)
        {
            return null;
        }

        // An unknown or missing type falls back to Line rather than failing; scale likewise falls
        // back to Linear. Only a member's own name counts, not a number or a comma list.
        var type = values.TryGetValue("type", out var typeRaw) && Enum.TryParse<ChartType>(typeRaw, ignoreCase: true, out var parsedType)
            && string.Equals(Enum.GetName(parsedType), typeRaw, StringComparison.OrdinalIgnoreCase)
            ? parsedType
            : ChartType.Line;
        var scale = values.TryGetValue("scale", out var scaleRaw) && Enum.TryParse<ChartScale>(scaleRaw, ignoreCase: true, out var parsedScale)
            && string.Equals(Enum.GetName(parsedScale), scaleRaw, StringComparison.OrdinalIgnoreCase)
            ? parsedScale
            : ChartScale.Linear;

        // Missing keys leave these null, and NullIfBlank below turns blank values into null as
        // well.
        values.TryGetValue("title", out var title);
        values.TryGetValue("xlabel", out var xLabel);
        values.TryGetValue("ylabel", out var yLabel);
        var (xMin, xMax) = ParseLimitPair(values, "xlim");
        var (yMin, yMax) = ParseLimitPair(values, "ylim");
        var legend = ParseLegend(values);

        return new ChartSpec(
            Type: type,
            Title: NullIfBlank(title),
            XColumn: xColumn,
            YColumns: yColumns,
            DataPath: dataPath,
            XLabel: NullIfBlank(xLabel),
            YLabel: NullIfBlank(yLabel),
            Scale: scale,
            XMin: xMin,
            XMax: xMax,
            YMin: yMin,
            YMax: yMax,
            Legend: legend);
    }

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    // legend が無いか空なら null を返し、Y列名を凡例にする従来の動きに任せる。
    // "売上, , 比率" のように空の要素は null になる。
    private static IReadOnlyList<string>? ParseLegend(Dictionary<string, string> values)
    {
        if (!values.TryGetValue("legend", out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // There is one entry for each comma-separated piece, so "a,b,c" gives three entries
        // whatever the y list holds.
        return raw.Split(',').Select(e => e.Trim()).Select(e => string.IsNullOrEmpty(e) ? null : e).ToList();
    }

    // "5,10" は (5, 10)。後ろを省略した "5," は (5, null)。数値に直せない側は null。
    // キーが無いか 2要素でないものは (null, null) で自動化へ譲る。
    private static (double? Min, double? Max) ParseLimitPair(Dictionary<string, string> values, string key)
    {
        if (!values.TryGetValue(key, out var raw))
        {
            return (null, null);
        }

        // The value is split only on commas, so ",10" gives (null, 10).
        var parts = raw.Split(',');
        if (parts.Length != 2)
        {
            return (null, null);
        }

        // Invariant culture fixes the dot as the decimal separator, and NumberStyles.Float also
        // accepts exponents such as 1e3 but not thousands separators.
        double? min = double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedMin)
            ? parsedMin
            : null;
        double? max = double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedMax)
            ? parsedMax
            : null;
        return (min, max);
    }
}
