using System.Text.RegularExpressions;

namespace FenbeTra.App.Markdown.FrontMatter;

/// <summary>
/// Applies front-matter variables as Mustache-style {{key}} values. Unknown keys are left as written.
/// </summary>
public static class FrontMatterInterpolator
{
    private static readonly Regex VariablePattern = new(
        @"\{\{\s*([A-Za-z0-9_]+)\s*\}\}",
        RegexOptions.Compiled);

    public static string Interpolate(string text, IReadOnlyDictionary<string, string> variables)
    {
        // With no variables there is nothing to look up, so the regex pass is skipped.
        if (variables.Count == 0)
        {
            return text;
        }

        // Keys are looked up case-insensitively when the dictionary comes from FrontMatterParser.
        // Unknown keys keep their braces.
        return VariablePattern.Replace(
            text,
            m => variables.TryGetValue(m.Groups[1].Value, out string? value) ? value : m.Value);
    }
}
