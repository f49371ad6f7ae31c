/*
 * Assembles one Markdig pipeline from the advanced extensions and alert blocks plus the app's
 * math, comment, page-break and cross-reference syntax.
 */
using Markdig;
using FenbeTra.App.Markdown.CrossReferences;
using FenbeTra.App.Markdown.Math;

namespace FenbeTra.App.Markdown;

public sealed class MarkdownPipelineFactory
{
    /// <summary>
    /// Built once at construction and returned on every read.
    /// </summary>
    public Markdig.MarkdownPipeline Pipeline { get; } =
        new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .UseAlertBlocks()
            .Use<MathExtension>()
            .Use<FenbeTra.App.Markdown.Comment.CommentExtension>()
            .Use<PageBreak.PageBreakExtension>()
            .Use<CrossReferenceExtension>()
            .Build();
}
