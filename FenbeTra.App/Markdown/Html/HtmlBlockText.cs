using System.Text.RegularExpressions;

namespace FenbeTra.App.Markdown.Html;

/// <summary>
/// Recovers plain text from raw HTML blocks by stripping tags and decoding common entities.
/// </summary>
public static class HtmlBlockText
{
    /// <summary>
    /// Tags are removed without being parsed. A '&gt;' inside an attribute value ends the match
    /// early and leaves the rest of the tag as text.
    /// </summary>
    private static readonly Regex TagPattern = new(@"<[^>]*>", RegexOptions.Compiled);

    public static string StripTags(string rawHtml)
    {
        return DecodeCommonEntities(TagPattern.Replace(rawHtml, string.Empty)).Trim();
    }

    // &amp; last so a literal "&amp;lt;" in source does not decode twice.
    private static string DecodeCommonEntities(string text)
    {
        return text
            .Replace("&nbsp;", " ")
            .Replace("&lt;", "<")
            .Replace("&gt;", ">")
            .Replace("&quot;", "\"")
            .Replace("&#39;", "'")
            .Replace("&apos;", "'")
            .Replace("&amp;", "&");
    }
}
