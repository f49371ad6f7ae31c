/*
 * Maps an admonition marker's kind to its category, ignoring case and surrounding spaces, so "
 * warning " gives Warning; any unknown kind falls back to Note.
 */
namespace FenbeTra.App.Markdown.Admonition;

public static class AdmonitionClassifier
{
    public static AdmonitionCategory Classify(string rawKind)
        => rawKind.Trim().ToUpperInvariant() switch
        {
            "NOTE" => AdmonitionCategory.Note,
            "TIP" => AdmonitionCategory.Tip,
            "IMPORTANT" => AdmonitionCategory.Important,
            "WARNING" => AdmonitionCategory.Warning,
            "CAUTION" => AdmonitionCategory.Caution,
            _ => AdmonitionCategory.Note
        };
}
