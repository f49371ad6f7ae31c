/*
 * Leaf node marking a page break; its line never gets inline parsing.
 */
using Markdig.Parsers;
using Markdig.Syntax;

namespace FenbeTra.App.Markdown.PageBreak;

public sealed class PageBreakBlock : LeafBlock
{
    public PageBreakBlock(BlockParser parser) : base(parser)
    {
        ProcessInlines = false;
    }
}
