/*
 * Registers the dollar-sign math block and inline parsers with a Markdig pipeline; the renderer
 * hook does nothing.
 */
using Markdig;
using Markdig.Renderers;

namespace FenbeTra.App.Markdown.Math;

public sealed class MathExtension : IMarkdownExtension
{
    public void Setup(MarkdownPipelineBuilder pipeline)
    {
        // Index 0 puts these parsers ahead of the built-in ones, and Contains stops a repeated
        // Setup from adding duplicates.
        if (!pipeline.BlockParsers.Contains<MathBlockParser>())
            pipeline.BlockParsers.Insert(0, new MathBlockParser());

        if (!pipeline.InlineParsers.Contains<MathInlineParser>())
            pipeline.InlineParsers.Insert(0, new MathInlineParser());
    }

    public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
    {
    }
}
