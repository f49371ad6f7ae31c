using Markdig;
using Markdig.Parsers;

namespace FenbeTra.App.Markdown.Comment;

/// <summary>
/// Hidden inline comment syntax: everything between "%%" and "%%" is consumed at
/// parse time and produces no output at all — until the closing delimiter is typed
/// as well, so a comment can be opened mid-typing without hiding the rest of the
/// line yet. Single "%" still renders as a literal percent sign.
/// </summary>
public sealed class CommentExtension : IMarkdownExtension
{
    public void Setup(MarkdownPipelineBuilder pipeline)
    {
        // The guard makes calling Setup more than once harmless, so the parser is never registered
        // twice.
        if (pipeline.InlineParsers.Contains<CommentInlineParser>())
        {
            return;
        }
        // Inserted at the front so it takes precedence over the other inline parsers.
        pipeline.InlineParsers.Insert(0, new CommentInlineParser());
    }

    public void Setup(MarkdownPipeline pipeline, Markdig.Renderers.IMarkdownRenderer renderer)
    {
        // Nothing to render: a comment produces no output.
    }
}
