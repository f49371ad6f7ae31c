/*
 * Turns CSV rows, with the header first, into a chart image for the columns named in the spec, or
 * null when nothing can be charted. Column names are matched to header positions. Each data row is
 * parsed into per-series point lists, and each series with at least one point is added as a
 * scatter, bar or line plot. Log scales are applied by plotting log10 of each value and swapping
 * the axis ticks for decade labels. Spec axis bounds go through the same transform, and running
 * extremes across all series fill in any bound the spec leaves out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FenbeTra.App.Markdown.Chart;
using ScottPlot;

namespace FenbeTra.App.Rendering
{
    /// <summary>
    /// Renders CSV data as a chart image using ScottPlot and returns the
    /// encoded image bytes. Returns null when the data cannot be charted so
    /// the caller can skip the chart image.
    /// </summary>
    public static class ChartBitmapRenderer
    {
        /// <summary>
        /// Pixel size passed to GetImageBytes for every rendered chart.
        /// </summary>
        internal const int ImageWidth = 700;
        internal const int ImageHeight = 420;

        /// <summary>
        /// Uses the legend entry at the series position when it exists and is not blank, otherwise
        /// the y column name; e.g. legend ["A", " "] with YColumns ["p", "q"] names the series "A"
        /// and "q".
        /// </summary>
        internal static string ResolveSeriesName(ChartSpec spec, int seriesIndex)
        {
            var legend = spec.Legend;
            if (legend is not null &&
                seriesIndex < legend.Count &&
                !string.IsNullOrWhiteSpace(legend[seriesIndex]))
            {
                return legend[seriesIndex];
            }

            return spec.YColumns[seriesIndex];
        }

        public static byte[]? TryRender(
            ChartSpec spec,
            IReadOnlyList<IReadOnlyList<string>> csvRows)
        {
            // Needs the header plus at least one data row.
            if (csvRows.Count < 2)
            {
                return null;
            }

            var header = csvRows[0];
            var xIndex = FindColumnIndex(header, spec.XColumn);
            if (xIndex < 0)
            {
                return null;
            }

            // A single unknown y column aborts the whole chart rather than dropping only that
            // series.
            var yIndices = spec.YColumns.Select(y => FindColumnIndex(header, y)).ToList();
            if (yIndices.Any(i => i < 0))
            {
                return null;
            }

            // LogLog sets both flags.
            var logX = spec.Scale is ChartScale.SemilogX or ChartScale.LogLog;
            var logY = spec.Scale is ChartScale.SemilogY or ChartScale.LogLog;

            var plot = new Plot();
            var anySeries = false;

            // Extremes are shared by all series and kept in plotted units, so they are log10
            // values on a log axis.
            double? dataMinX = null;
            double? dataMaxX = null;
            double? dataMinY = null;
            double? dataMaxY = null;

            for (var seriesIndex = 0; seriesIndex < spec.YColumns.Count; seriesIndex++)
            {
                var yIndex = yIndices[seriesIndex];
                var xs = new List<double>();
                var ys = new List<double>();

                // Row 0 is the header.
                for (var row = 1; row < csvRows.Count; row++)
                {
                    var cols = csvRows[row];
                    // A row too short for this y column is skipped for this series only.
                    if (yIndex >= cols.Count)
                    {
                        continue;
                    }
                    if (!double.TryParse(
                            cols[yIndex],
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out var yRawValue))
                    {
                        continue;
                    }

                    // A missing or unparsable x falls back to the number of points already kept
                    // for this series, so skipped rows do not advance it; e.g. after two kept
                    // rows, a third row with a bad x gets x = 2.
                    var xRawValue = xIndex < cols.Count &&
                                   double.TryParse(
                                       cols[xIndex],
                                       NumberStyles.Float,
                                       CultureInfo.InvariantCulture,
                                       out var parsedX)
                        ? parsedX
                        : xs.Count;

                    // log10 is undefined for zero and negatives, so such points are dropped on a
                    // log axis.
                    if (logX && xRawValue <= 0)
                    {
                        continue;
                    }

                    if (logY && yRawValue <= 0)
                    {
                        continue;
                    }

                    // The axis itself stays linear; the decade tick labels later make it read as
                    // logarithmic.
                    var x = logX ? Math.Log10(xRawValue) : xRawValue;
                    var y = logY ? Math.Log10(yRawValue) : yRawValue;
                    xs.Add(x);
                    ys.Add(y);

                    dataMinX = dataMinX == null ? x : Math.Min(dataMinX.Value, x);
                    dataMaxX = dataMaxX == null ? x : Math.Max(dataMaxX.Value, x);
                    dataMinY = dataMinY == null ? y : Math.Min(dataMinY.Value, y);
                    dataMaxY = dataMaxY == null ? y : Math.Max(dataMaxY.Value, y);
                }

                // A series with no usable points adds no plottable or legend entry, but the other
                // series still render.
                if (xs.Count == 0)
                {
                    continue;
                }

                anySeries = true;

                var seriesName = ResolveSeriesName(spec, seriesIndex);

                switch (spec.Type)
                {
                    case ChartType.Scatter:
                        var scatter = plot.Add.Scatter(xs.ToArray(), ys.ToArray());
                        scatter.LineWidth = 0; // points only, no connecting line
                        scatter.LegendText = seriesName;
                        break;

                    case ChartType.Bar:
                        plot.Add.Bars(xs.ToArray(), ys.ToArray()).LegendText = seriesName;
                        break;

                    default:
                        var scatterLine = plot.Add.Scatter(xs.ToArray(), ys.ToArray());
                        scatterLine.MarkerSize = 0; // line only, no markers
                        scatterLine.LegendText = seriesName;
                        break;
                }
            }

            // Every series came up empty.
            if (!anySeries)
            {
                return null;
            }

            // Each spec bound overrides the matching data extreme on its own. Because at least one
            // point was kept, the data extremes are non-null here, so both results are too.
            var (xMin, xMax) = ResolveAxisRange(spec.XMin, spec.XMax, dataMinX, dataMaxX, logX);
            var (yMin, yMax) = ResolveAxisRange(spec.YMin, spec.YMax, dataMinY, dataMaxY, logY);

            if (logX && xMin.HasValue)
            {
                plot.Axes.Bottom.TickGenerator = BuildDecadeTickGenerator(xMin.Value, xMax!.Value);
            }
            if (logY && yMin.HasValue)
            {
                plot.Axes.Left.TickGenerator = BuildDecadeTickGenerator(yMin.Value, yMax!.Value);
            }

            // Limits are forced only when the spec gave a bound and the range is non-empty; equal
            // or inverted bounds leave ScottPlot's autoscaling in place.
            if ((spec.XMin.HasValue || spec.XMax.HasValue) && xMin.HasValue && xMax.HasValue &&
                xMin.Value < xMax.Value)
            {
                plot.Axes.SetLimitsX(xMin.Value, xMax.Value);
            }

            if ((spec.YMin.HasValue || spec.YMax.HasValue) && yMin.HasValue && yMax.HasValue &&
                yMin.Value < yMax.Value)
            {
                plot.Axes.SetLimitsY(yMin.Value, yMax.Value);
            }

            // Depends on the spec's column count, so the legend shows even if only one series
            // ended up with points.
            if (spec.YColumns.Count > 1)
            {
                plot.ShowLegend();
            }

            if (spec.Title is not null)
            {
                plot.Title(spec.Title);
            }

            plot.XLabel(spec.XLabel ?? spec.XColumn);
            // "Value" labels a y axis that is shared by several columns.
            plot.YLabel(spec.YLabel ?? (spec.YColumns.Count == 1 ? spec.YColumns[0] : "Value"));

            // PNG, as every caller embeds or decodes it as PNG; the library default is BMP.
            return plot.GetImageBytes(ImageWidth, ImageHeight, ImageFormat.Png);
        }

        /// <summary>
        /// Converts optional spec bounds into plotted units and falls back to the data extremes. On
        /// a log axis, a spec bound of 100 becomes 2, while a bound of 0 or below becomes null and
        /// the data extreme is used instead.
        /// </summary>
        private static (double? Min, double? Max) ResolveAxisRange(
            double? specifiedMin,
            double? specifiedMax,
            double? dataMin,
            double? dataMax,
            bool isLog)
        {
            double? Transform(double? value)
            {
                if (value is not double raw)
                {
                    return null;
                }

                if (isLog && raw <= 0)
                {
                    return null;
                }

                return isLog ? Math.Log10(raw) : raw;
            }

            return (Transform(specifiedMin) ?? dataMin, Transform(specifiedMax) ?? dataMax);
        }

        /// <summary>
        /// Case-insensitive; the first matching header wins, and -1 means absent.
        /// </summary>
        private static int FindColumnIndex(IReadOnlyList<string> header, string columnName)
        {
            for (var i = 0; i < header.Count; i++)
            {
                if (string.Equals(header[i], columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Places one major tick at each integer exponent from floor(logMin) to ceil(logMax),
        /// capped at 12 decades above the start so there are at most 13 ticks; e.g. logMin 0.3 and
        /// logMax 2.7 give exponents 0 to 3, labelled 1, 10, 100 and 1000.
        /// </summary>
        private static ScottPlot.TickGenerators.NumericManual BuildDecadeTickGenerator(
            double logMin,
            double logMax)
        {
            var start = (int)Math.Floor(logMin);
            var end = (int)Math.Ceiling(logMax);

            if (end - start > 12)
            {
                end = start + 12;
            }

            var generator = new ScottPlot.TickGenerators.NumericManual();
            for (var exponent = start; exponent <= end; exponent++)
            {
                generator.AddMajor(exponent, FormatDecadeLabel(exponent));
            }

            return generator;
        }

        /// <summary>
        /// Writes plain decimals for exponents of -6 and above and scientific form below that, e.g.
        /// 3 gives "1000", -2 gives "0.01" and -7 gives "1e-7".
        /// </summary>
        private static string FormatDecadeLabel(int exponent)
        {
            return exponent switch
            {
                > 0 => "1" + new string('0', exponent),
                0 => "1",
                >= -6 => "0." + new string('0', -exponent - 1) + "1",
                _ => $"1e{exponent}",
            };
        }
    }
}
