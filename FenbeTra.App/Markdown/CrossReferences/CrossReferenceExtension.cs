using Markdig;
using Markdig.Renderers;

namespace FenbeTra.App.Markdown.CrossReferences;

/// <summary>
/// Adds @fig:&lt;name&gt;, @eq:&lt;name&gt; and @tbl:&lt;name&gt; inline syntax for cross-references
/// to numbered figures, equations and tables.
/// </summary>
public sealed class CrossReferenceExtension : IMarkdownExtension
{
    public void Setup(MarkdownPipelineBuilder pipeline)
    {
        // Checking first keeps the parser from being registered twice when the extension is added
        // more than once.
        if (!pipeline.InlineParsers.Contains<CrossReferenceInlineParser>())
        {
            // Insert at 0 so "@fig:x" is claimed by this parser before the built-in inline parsers see the '@'.
            pipeline.InlineParsers.Insert(0, new CrossReferenceInlineParser());
        }
    }

    public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
    {
    }
}
