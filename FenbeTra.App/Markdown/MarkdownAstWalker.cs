/*
 * Flattens Markdig block and inline trees into lazy depth-first sequences, yielding each node
 * before its descendants, so callers see document order without recursing themselves.
 */
using System.Collections.Generic;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace FenbeTra.App.Markdown;

public static class MarkdownAstWalker
{
    public static IEnumerable<Block> EnumerateAllBlocks(ContainerBlock container)
    {
        foreach (var block in container)
        {
            // A parent comes first, then its whole subtree, then the next sibling.
            yield return block;
            if (block is ContainerBlock nested)
            {
                foreach (var child in EnumerateAllBlocks(nested))
                    yield return child;
            }
        }
    }

    public static IEnumerable<Inline> EnumerateInlineTree(ContainerInline container)
    {
        foreach (var child in container)
        {
            yield return child;
            // Inline containers nest the same way.
            if (child is ContainerInline nested)
            {
                foreach (var grand in EnumerateInlineTree(nested))
                    yield return grand;
            }
        }
    }
}
