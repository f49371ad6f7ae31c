using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FenbeTra.App.Markdown.Mermaid;

/// <summary>
/// Per-diagram Mermaid options carried on the fence line:
/// <code>
/// ```mermaid scale=0.6
/// ```
/// </code>
/// </summary>
public static class MermaidBlockOptions
{
    public const double DefaultScale = 1.0;
    private const double MinScale = 0.1;
    private const double MaxScale = 5.0;

    /// <summary>
    /// Only unsigned decimals match, so "scale=-1" does not match at all, while "scale=.5" gives
    /// 0.5.
    /// </summary>
    private static readonly Regex ScalePattern = new(
        @"scale\s*=\s*([0-9]*\.?[0-9]+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <param name="arguments">The text after the language tag on the fence line.</param>
    public static double ParseScale(string? arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments))
            return DefaultScale;

        var match = ScalePattern.Match(arguments);
        if (!match.Success
            || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return DefaultScale;

        // Out-of-range values are clamped, e.g. 9 becomes 5.0 and 0.01 becomes 0.1.
        return System.Math.Clamp(value, MinScale, MaxScale);
    }

    /// <summary>
    /// Prepends a Mermaid init directive with the given theme, or returns the source
    /// unchanged when no theme is given or the diagram already brings its own directive.
    /// </summary>
    public static string ApplyDocumentTheme(string source, string? mermaidTheme)
    {
        // Only a directive at the very start of the source (after whitespace) counts as the
        // diagram's own.
        if (string.IsNullOrWhiteSpace(mermaidTheme) || HasOwnInitDirective.IsMatch(source))
            return source;
        // The theme text is inserted verbatim between quotes.
        return "%%{init: {'theme': '" + mermaidTheme + "'}}%%\n" + source;
    }

    /// <summary>A per-diagram <c>%%{init}%%</c> always wins over the document theme.</summary>
    private static readonly Regex HasOwnInitDirective = new(@"^\s*%%\{", RegexOptions.Compiled);
}
