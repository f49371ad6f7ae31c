/*
 * Adds the page-break parser to a Markdig pipeline, first in order and only once, with no renderer
 * setup.
 */
using Markdig;
using Markdig.Renderers;

namespace FenbeTra.App.Markdown.PageBreak;

public sealed class PageBreakExtension : IMarkdownExtension
{
    public void Setup(MarkdownPipelineBuilder pipeline)
    {
        if (!pipeline.BlockParsers.Contains<PageBreakParser>())
            pipeline.BlockParsers.Insert(0, new PageBreakParser());
    }

    public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
    {
    }
}
