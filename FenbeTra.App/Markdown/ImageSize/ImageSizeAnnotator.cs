using System.Text.RegularExpressions;

namespace FenbeTra.App.Markdown.ImageSize;

/// <summary>
/// Converts the image size suffix (`=WxH`, `=W` or `=N%`) into a marker inside the standard CommonMark
/// image title, so the size survives parsing and can be recovered from the AST.
/// </summary>
public static class ImageSizeAnnotator
{
    /// <summary>
    /// Matches ![alt](url "title" =WxH), =Wx or =W (a width with an empty height) or =N%. A URL
    /// that contains whitespace or ')' does not match, and its suffix is left as written.
    /// </summary>
    private static readonly Regex SizeSuffixPattern = new(
        @"!\[([^\]]*)\]\(([^\s\)]+)(?:\s+""([^""]*)"")?\s+=(?:(\d+)x?(\d*)|(\d+)%)\)",
        RegexOptions.Compiled);
    /// <summary>
    /// The marker has to be at the end of the title. P introduces a percentage. An empty height
    /// means the height is derived from the width.
    /// </summary>
    private static readonly Regex EmbeddedSizeMarker = new(
        @"\s*@@(?:(\d+)x(\d*)|P(\d+))@@$", RegexOptions.Compiled);

    public static string Annotate(string markdownText)
    {
        return SizeSuffixPattern.Replace(markdownText, match =>
        {
            string alt = match.Groups[1].Value;
            string url = match.Groups[2].Value;
            // An existing title is kept; the size rides after it in the title as `@@...@@`.
            string? existingTitle = match.Groups[3].Success ? match.Groups[3].Value : null;
            string sizeMarker = match.Groups[6].Success
                ? "@@P" + match.Groups[6].Value + "@@"
                : $"@@{match.Groups[4].Value}x{match.Groups[5].Value}@@";
            string title = existingTitle is null ? sizeMarker : existingTitle + " " + sizeMarker;
            // Because the title is rebuilt inside double quotes, a title containing '"' could not
            // have matched group 3 in the first place.
            return $"![{alt}]({url} \"{title}\")";
        });
    }

    /// <summary>
    /// Reverses Annotate and returns the user-visible title without the marker. When the title is
    /// only the marker, the title returned is null.
    /// </summary>
    public static (string? Title, int? Width, int? Height, int? Percentage) TryExtractSize(string? title)
    {
        if (string.IsNullOrEmpty(title))
        {
            return (null, null, null, null);
        }

        Match marker = EmbeddedSizeMarker.Match(title);
        if (!marker.Success)
        {
            return (title, null, null, null);
        }

        string visibleTitle = title[..marker.Index];
        string? strippedTitle = visibleTitle.Length == 0 ? null : visibleTitle;

        if (marker.Groups[3].Success)
        {
            // The \d+ groups can overflow int on very long digit runs, and int.Parse then throws.
            return (strippedTitle, null, null, int.Parse(marker.Groups[3].Value));
        }

        int width = int.Parse(marker.Groups[1].Value);
        string height = marker.Groups[2].Value;
        int? parsedHeight = height.Length == 0
            ? null
            : int.Parse(height);
        return (strippedTitle, width, parsedHeight, null);
    }
}
