using System.Text.RegularExpressions;

namespace FenbeTra.App.Markdown.FrontMatter;

/// <summary>
/// Extracts simple key: "value" variables from a leading YAML-style front-matter block.
/// Deliberately minimal - only flat key/value pairs, not general YAML.
/// </summary>
public static class FrontMatterParser
{
    private static readonly Regex KeyValueLine = new(
        @"^([A-Za-z0-9_]+):\s*(.*)$",
        RegexOptions.Compiled);

    private static readonly IReadOnlyDictionary<string, string> EmptyVariables =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The body keeps LF line endings when front matter is found, but the original text is returned
    /// unchanged otherwise.
    /// </summary>
    public static (IReadOnlyDictionary<string, string> Variables, string Body) Extract(string markdownText)
    {
        string text = markdownText.Replace("\r\n", "\n");
        // The opener must be exactly "---" on the first line, with no leading whitespace and
        // nothing after it.
        if (!text.StartsWith("---\n", StringComparison.Ordinal))
        {
            return (EmptyVariables, markdownText);
        }

        // Any line starting with "---" closes the block, including "----" or "---x". The search
        // starts at the opener's newline, so a closer right after it gives an empty block.
        int closeIndex = text.IndexOf("\n---", 3, StringComparison.Ordinal);
        if (closeIndex < 0)
        {
            return (EmptyVariables, markdownText);
        }

        string header = closeIndex > 4 ? text.Substring(4, closeIndex - 4) : string.Empty;
        int afterClose = text.IndexOf('\n', closeIndex + 4);
        // The body is everything after the line holding the closing delimiter.
        string body = afterClose >= 0 ? text.Substring(afterClose + 1) : string.Empty;

        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in header.Split('\n'))
        {
            Match match = KeyValueLine.Match(line);
            if (!match.Success)
            {
                continue;
            }

            // A key that appears again overwrites the earlier value. The comparison ignores case,
            // so "Title" and "title" are the same key.
            variables[match.Groups[1].Value] = StripQuotes(match.Groups[2].Value.Trim());
        }

        return (variables, body);
    }

    private static string StripQuotes(string value)
    {
        if (value.Length >= 2 &&
            ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
        {
            return value[1..^1];
        }

        return value;
    }
}
