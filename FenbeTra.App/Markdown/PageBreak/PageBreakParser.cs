/*
 * Recognises a page-break marker line and turns it into a PageBreakBlock, discarding the marker
 * text itself.
 */
using System;
using System.Collections.Generic;
using Markdig.Parsers;

namespace FenbeTra.App.Markdown.PageBreak;

/// <summary>
/// Recognises <c>\pagebreak</c>, <c>\newpage</c> and <c>&lt;&lt;&lt;</c> on their own line.
/// </summary>
public sealed class PageBreakParser : BlockParser
{
    private static readonly HashSet<string> Markers = new(StringComparer.Ordinal)
    {
        @"\pagebreak", @"\newpage", "<<<"
    };

    public PageBreakParser()
    {
        // Markdig calls TryOpen only for lines starting with one of these characters.
        OpeningCharacters = ['\\', '<'];
    }

    public override BlockState TryOpen(BlockProcessor processor)
    {
        if (processor.IsCodeIndent)
            return BlockState.None;

        // Surrounding spaces are trimmed, but matching is exact and case-sensitive, so \PageBreak
        // is ignored.
        var line = processor.Line.ToString().Trim();
        if (!Markers.Contains(line))
            return BlockState.None;

        processor.NewBlocks.Push(new PageBreakBlock(this) { Column = processor.Column });
        return BlockState.BreakDiscard;
    }
}
