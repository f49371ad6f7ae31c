using System.Collections.Generic;
using FenbeTra.App.Markdown.Chart;

namespace FenbeTra.App;

/// <summary>The validated output of <see cref="InsertChartDialog" />: a ready-to-insert chart reference.</summary>
/// <param name="YColumns">The chosen Y columns, one per series.</param>
/// <param name="SeriesLabels">Parallel to <paramref name="YColumns" />; an element is <c>null</c> when
/// that series' legend entry simply repeats its column name.</param>
public sealed record ChartInsertResult(
    ChartType Type,
    ChartScale Scale,
    string? Title,
    string XColumn,
    IReadOnlyList<string> YColumns,
    string? XLabel,
    string? YLabel,
    string CsvFilePath,
    string? CrossReferenceLabel,
    double? XMin = null,
    double? XMax = null,
    double? YMin = null,
    double? YMax = null,
    IReadOnlyList<string>? SeriesLabels = null);
