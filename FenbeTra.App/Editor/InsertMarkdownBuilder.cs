using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using FenbeTra.App.Markdown.CrossReferences;

namespace FenbeTra.App.Editor;

/// <summary>
/// Builds the Markdown that the Insert Images and Insert Chart commands put at the caret. Kept apart
/// from the dialogs and the window, which are WPF types, so the text they insert can be checked
/// without a window.
/// </summary>
public static class InsertMarkdownBuilder
{
    /// <summary>
    /// One paragraph per image, or one table holding them all. Outside a table every image of a
    /// batch gets its own paragraph, because only the first labelled image of a paragraph is
    /// numbered. <paramref name="documentText" /> is read for the figure labels already taken.
    /// </summary>
    public static string BuildImages(IReadOnlyList<string> filePaths, ImageInsertOptions options,
                                     string? documentDirectory, string documentText)
    {
        var images = filePaths
            .Select(path => ImageMarkdown(path, options, documentDirectory))
            .ToList();

        if (options.InsertAsTable)
        {
            return options.TableLayout == ImageTableLayout.ImageWithNotes
                ? BuildNotesTable(images, options.TableIncludeHeader)
                : BuildGridTable(images, options.TableColumns, options.TableIncludeHeader);
        }

        var labels = ImageCrossReferenceLabelPlanner.BuildLabels(filePaths, options.CrossReferenceLabel, documentText);
        var paragraphs = images.Select((image, i) => image + Attributes(labels[i], options.Center));
        return string.Join("\n\n", paragraphs) + "\n";
    }

    /// <summary>
    /// A ```chart block in the keys that <see cref="Markdown.Chart.ChartSpecParser" /> reads. Type and
    /// scale are always written, so the block says what it draws; the label rides on the fence as
    /// a <c>{#fig:...}</c> attribute, where the cross-reference index looks for it.
    /// </summary>
    public static string BuildChart(ChartInsertResult chart, string? documentDirectory)
    {
        var block = new StringBuilder("```chart");
        if (chart.CrossReferenceLabel is not null)
        {
            block.Append(" {#fig:").Append(chart.CrossReferenceLabel).Append('}');
        }

        block.Append('\n');
        AppendKey(block, "x", chart.XColumn);
        AppendKey(block, "y", string.Join(", ", chart.YColumns));
        AppendKey(block, "data", DocumentRelativePath(chart.CsvFilePath, documentDirectory));
        AppendKey(block, "type", chart.Type.ToString().ToLowerInvariant());
        AppendKey(block, "scale", chart.Scale.ToString().ToLowerInvariant());
        AppendKey(block, "title", chart.Title);
        AppendKey(block, "xlabel", chart.XLabel);
        AppendKey(block, "ylabel", chart.YLabel);
        AppendKey(block, "xlim", Range(chart.XMin, chart.XMax));
        AppendKey(block, "ylim", Range(chart.YMin, chart.YMax));
        // An empty entry keeps a series' place in the legend and reads back as null, so the
        // series falls back to its column name.
        AppendKey(block, "legend", chart.SeriesLabels is null ? null : string.Join(", ", chart.SeriesLabels.Select(l => l ?? "")));
        block.Append("```\n");
        return block.ToString();
    }

    private static void AppendKey(StringBuilder block, string key, string? value)
    {
        if (value is not null)
        {
            block.Append(key).Append(": ").Append(value).Append('\n');
        }
    }

    /// <summary>
    /// "min,max" with a blank side left automatic, the form the parser reads; null when both are
    /// automatic. The invariant culture keeps "1.5" from being written as "1,5".
    /// </summary>
    private static string? Range(double? min, double? max) =>
        min is null && max is null
            ? null
            : $"{min?.ToString(CultureInfo.InvariantCulture)},{max?.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// <c>![alt](path =Wx)</c>: "=Wx" with an empty height is the width-only size that
    /// ImageSizeAnnotator reads, the height following the image's own proportions. It reads a size
    /// only after a destination without spaces or parentheses, so with a size those are
    /// percent-encoded, which LocalFileLoader.ResolvePath decodes.
    /// </summary>
    private static string ImageMarkdown(string filePath, ImageInsertOptions options, string? documentDirectory)
    {
        var path = DocumentRelativePath(filePath, documentDirectory);
        var destination = options.Width is null
            ? MarkdownLinkFormatting.FormatDestination(path)
            : path.Replace("%", "%25").Replace(" ", "%20").Replace("(", "%28").Replace(")", "%29");
        var size = options.Width is int width ? $" ={width}x" : "";
        return $"![{options.AltText}]({destination}{size})";
    }

    private static string Attributes(string? label, bool center)
    {
        var parts = new List<string>();
        if (label is not null)
        {
            parts.Add("#fig:" + label);
        }

        if (center)
        {
            parts.Add(".center");
        }

        return parts.Count == 0 ? "" : "{" + string.Join(" ", parts) + "}";
    }

    /// <summary>
    /// Images fill the rows left to right, the last row padded with empty cells. The header names
    /// the columns as the /table command does; a Markdown table always has a header row, so without
    /// the header option the first row of images takes its place.
    /// </summary>
    private static string BuildGridTable(IReadOnlyList<string> images, int columns, bool includeHeader)
    {
        var rows = images.Chunk(columns)
            .Select(row => row.Concat(Enumerable.Repeat("", columns - row.Length)).ToList())
            .ToList();
        var header = includeHeader
            ? Enumerable.Range(1, columns).Select(i => $"Column {i}").ToList()
            : rows[0];
        return Table(header, includeHeader ? rows : rows.Skip(1));
    }

    /// <summary>One row per image with an empty notes cell beside it to type into.</summary>
    private static string BuildNotesTable(IReadOnlyList<string> images, bool includeHeader)
    {
        var rows = images.Select(image => (IReadOnlyList<string>)[image, ""]).ToList();
        var header = includeHeader ? ["Image", "Notes"] : rows[0];
        return Table(header, includeHeader ? rows : rows.Skip(1));
    }

    private static string Table(IReadOnlyList<string> header, IEnumerable<IReadOnlyList<string>> rows)
    {
        var table = new StringBuilder();
        table.Append(Row(header));
        table.Append(Row(header.Select(_ => "---").ToList()));
        foreach (var row in rows)
        {
            table.Append(Row(row));
        }

        return table.ToString();
    }

    private static string Row(IReadOnlyList<string> cells) => "| " + string.Join(" | ", cells) + " |\n";

    /// <summary>
    /// The path relative to the document's folder, so the document keeps working when the folder
    /// moves; absolute while the document is unsaved. Forward slashes, because a backslash before
    /// punctuation is an escape in Markdown.
    /// </summary>
    private static string DocumentRelativePath(string filePath, string? documentDirectory) =>
        (documentDirectory is null ? filePath : Path.GetRelativePath(documentDirectory, filePath)).Replace('\\', '/');
}
