/*
 * Holds a single completion entry that inserts "scale=1.5" and selects "1.5" for overtyping.
 */
using System.Collections.Generic;

namespace FenbeTra.App.Editor;

public static class MermaidScaleSuggestions
{
    public static IReadOnlyList<SlashCommandCompletionData> All { get; } =
    [
        new("scale=1.5", "Diagram size - 1.0 is natural size, e.g. 1.5 for 50% larger, 0.5 for half size", "scale=1.5", 6, 3),
    ];
}
