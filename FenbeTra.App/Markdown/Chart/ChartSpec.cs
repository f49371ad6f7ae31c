/*
 * Chart settings read from a chart block: a required x column, y columns and data path, plus
 * optional labels, limits and legend.
 */
using System.Collections.Generic;

namespace FenbeTra.App.Markdown.Chart;

public sealed record ChartSpec(
    ChartType Type,
    string? Title,
    string XColumn,
    IReadOnlyList<string> YColumns,
    string DataPath,
    string? XLabel = null,
    string? YLabel = null,
    ChartScale Scale = ChartScale.Linear,
    double? XMin = null,
    double? XMax = null,
    double? YMin = null,
    double? YMax = null,
    IReadOnlyList<string>? Legend = null);
