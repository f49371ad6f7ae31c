/*
 * Chart kinds, and axis scales that say which axes, if any, are logarithmic.
 */
namespace FenbeTra.App.Markdown.Chart;

public enum ChartType { Line, Scatter, Bar }

public enum ChartScale { Linear, SemilogX, SemilogY, LogLog }
