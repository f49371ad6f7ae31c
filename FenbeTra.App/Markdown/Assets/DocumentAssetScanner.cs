/*
 * Lists the images and data files a markdown document refers to, in order of first appearance.
 * Scan applies front matter extraction, interpolation and image size annotation before parsing, so
 * URLs are read after placeholders are filled in. It then walks every block. Blank URLs are
 * dropped, and so are repeats, compared ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using FenbeTra.App.Markdown.Chart;
using FenbeTra.App.Markdown.FrontMatter;
using FenbeTra.App.Markdown.ImageSize;

namespace FenbeTra.App.Markdown.Assets;

public static class DocumentAssetScanner
{
    public static IReadOnlyList<DocumentAsset> Scan(string markdownText, MarkdownPipeline pipeline)
    {
        var (frontMatter, body) = FrontMatterParser.Extract(markdownText);
        var interpolatedBody = FrontMatterInterpolator.Interpolate(body, frontMatter);
        var annotatedBody = ImageSizeAnnotator.Annotate(interpolatedBody);

        var document = Markdig.Markdown.Parse(annotatedBody, pipeline);

        var seenUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var results = new List<DocumentAsset>();

        // Shares seenUrls and results, so a URL first met as an image keeps IsImage true even if a
        // csv block names it later.
        void Add(string url, bool isImage)
        {
            if (string.IsNullOrWhiteSpace(url) || !seenUrls.Add(url))
            {
                return;
            }

            results.Add(new DocumentAsset(Url: url, IsImage: isImage));
        }

        foreach (var block in MarkdownAstWalker.EnumerateAllBlocks(document))
        {
            if (block is LeafBlock { Inline: { } inline })
            {
                foreach (var image in MarkdownAstWalker.EnumerateInlineTree(inline)
                             .OfType<LinkInline>()
                             .Where(l => l.IsImage))
                {
                    Add(image.Url!, isImage: true);
                }
            }

            // Info must be exactly csv, so a tag in another case is not matched, and the whole
            // trimmed block body becomes one URL.
            if (block is FencedCodeBlock { Info: "csv" } csv)
            {
                Add(csv.Lines.ToString().Trim(), isImage: false);
            }

            if (block is FencedCodeBlock { Info: "chart" } chart)
            {
                // Returns null when x, y or data is missing, so such a chart adds no asset.
                var spec = ChartSpecParser.Parse(chart.Lines.ToString());
                if (spec is not null)
                {
                    Add(spec.DataPath, isImage: false);
                }
            }
        }

        return results;
    }
}
