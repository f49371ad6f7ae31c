using Markdig.Parsers;
using Markdig.Syntax;

namespace FenbeTra.App.Markdown.Math;

/// <summary>
/// Block of math on its own lines between <c>$$</c> fences.
/// </summary>
public sealed class MathBlock : LeafBlock
{
    /// <summary>
    /// Lines joined with "\n", without the $$ fences.
    /// </summary>
    public string Content { get; set; } = string.Empty;

    public MathBlock(BlockParser parser) : base(parser)
    {
        ProcessInlines = false;
    }
}
