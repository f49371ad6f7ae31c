/*
 * Inline math node holding the text between single dollar signs.
 */
using Markdig.Syntax.Inlines;

namespace FenbeTra.App.Markdown.Math;

public sealed class MathInline : LeafInline
{
    public string Content { get; set; } = string.Empty;
}
