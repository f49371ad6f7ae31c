using System.Collections.Generic;

namespace FenbeTra.App.Editor;

/// <summary>
/// Completions shown the instant "[!" is typed in a blockquote (an Alert /
/// Admonition) - the five alert types, each completed into a bare "[!NOTE]"
/// marker line (replacing the word typed so far, up to and including the "]").
/// </summary>
public static class AdmonitionSuggestions
{
    /// <summary>
    /// Each entry's third argument is the inserted text and ends with "]", so accepting a
    /// completion closes the marker; the label alone omits the bracket.
    /// </summary>
    public static IReadOnlyList<SlashCommandCompletionData> All { get; } =
    [
        new("NOTE", "Neutral informational note", "NOTE]"),
        new("TIP", "Helpful suggestion", "TIP]"),
        new("IMPORTANT", "Crucial information the reader must not miss", "IMPORTANT]"),
        new("WARNING", "Risk or negative outcome to be aware of", "WARNING]"),
        new("CAUTION", "Possible consequence of an action", "CAUTION]"),
    ];
}
