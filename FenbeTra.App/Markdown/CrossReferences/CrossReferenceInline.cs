using Markdig.Parsers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace FenbeTra.App.Markdown.CrossReferences;

/// <summary>Inline reference to a captioned item: @fig:id, @eq:id or @tbl:id.</summary>
public sealed class CrossReferenceInline : LeafInline
{
    public required CrossReferenceCategory Category { get; init; }
    public required string Label { get; init; }
}

/// <summary>
/// Parses "@fig:id", "@eq:id" and "@tbl:id" as inline cross-references.
/// </summary>
public sealed class CrossReferenceInlineParser : InlineParser
{
    private static readonly (string Prefix, CrossReferenceCategory Category)[] Prefixes =
    [
        ("fig:", CrossReferenceCategory.Figure),
        ("eq:", CrossReferenceCategory.Equation),
        ("tbl:", CrossReferenceCategory.Table),
    ];

    public CrossReferenceInlineParser()
    {
        // The parser only runs at '@'. Match then checks the prefix itself and returns false to
        // give the text back when it does not fit.
        OpeningCharacters = ['@'];
    }

    public override bool Match(InlineProcessor processor, ref Markdig.Helpers.StringSlice slice)
    {
        var start = slice.Start;

        foreach (var (prefix, category) in Prefixes)
        {
            if (!MatchesPrefix(slice, prefix))
            {
                continue;
            }

            // Consume the '@' and the "fig:"/"eq:"/"tbl:" prefix.
            slice.NextChar();
            for (int i = 0; i < prefix.Length; i++)
            {
                slice.NextChar();
            }

            // Consume the identifier itself.
            var idStart = slice.Start;
            while (!slice.IsEmpty && IsIdentifierChar(slice.CurrentChar))
            {
                slice.NextChar();
            }
            // The slice is rewound to '@' so the other parsers see the text as it was.
            if (slice.Start == idStart)
            {
                // Bare prefix with no identifier ("@fig:") — not ours to handle.
                slice.Start = start;
                return false;
            }

            // The stored label keeps its prefix (for example "fig:x") so it matches the ids kept
            // in CrossReferenceIndex.
            var label = prefix + slice.Text.Substring(idStart, slice.Start - idStart);
            processor.Inline = new CrossReferenceInline
            {
                Category = category,
                Label = label,
                Span = new SourceSpan(start, slice.Start - 1),
            };
            return true;
        }

        return false;
    }

    private static bool MatchesPrefix(Markdig.Helpers.StringSlice slice, string prefix)
    {
        // slice.CurrentChar is '@' itself (the opening character), not an offset —
        // check the content after it instead.
        for (int i = 0; i < prefix.Length; i++)
        {
            // PeekChar(i + 1) skips the '@', so prefix character i is compared at offset i + 1.
            if (slice.PeekChar(i + 1) != prefix[i])
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsIdentifierChar(char c) =>
        char.IsLetterOrDigit(c) || c == '-' || c == '_';
}
