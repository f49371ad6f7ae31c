// TEMP placeholder: replaced by the `pdf` helper before merge.
using FenbeTra.App.Services;
using Markdig;

namespace FenbeTra.App.Export;

public sealed class QuestPdfRenderer
{
    public QuestPdfRenderer(FenbeTra.App.Rendering.BlockImageCache cache) { }

    public Task<QuestPDF.Fluent.Document> BuildAsync(string markdown, MarkdownPipeline pipeline, PageSetupSettings pageSetup, string? documentDirectory,
        DocumentStyleProfile styleProfile, DateTime lastWriteTime, char csvDelimiter) => throw new InvalidOperationException("TEMP");
}
