using System.Linq;

namespace FenbeTra.App.Editor;

/// <summary>
/// Formats a Markdown link's destination for synthetic
/// <c>[Label](path)</c> text - wraps <paramref name="path"/> in angle
/// brackets (<c>[Label](&lt;path&gt;)</c>) when it contains a character the
/// Markdown link parser would otherwise mis-split as link-destination/title
/// syntax (a space before a hypothetical title, or an unbalanced
/// parenthesis). CommonMark already treats an unwrapped destination with
/// spaces as invalid, so no working Markdown content is changed by this.
/// </summary>
public static class MarkdownLinkFormatting
{
    /// <summary>
    /// Any space or parenthesis triggers wrapping, balanced or not; paths containing "&lt;" or
    /// "&gt;" are not handled here.
    /// </summary>
    public static string FormatDestination(string path) =>
        path.Any(c => c is ' ' or '(' or ')') ? $"<{path}>" : path;
}
