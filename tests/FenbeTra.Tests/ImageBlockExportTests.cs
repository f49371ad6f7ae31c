/*
 * Renders small Markdown documents to HTML or DOCX through one helper and checks which images end
 * up embedded. Export resolves relative paths against the test's temporary folder and returns the
 * output text along with the bytes of every embedded PNG: data URIs in the HTML, image parts in
 * the DOCX. The tests count those images, compare their bytes, and search the text for fallback
 * messages and sizes.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using FenbeTra.App.Export;
using FenbeTra.App.Markdown;
using FenbeTra.App.Markdown.Mermaid;
using FenbeTra.App.Rendering;
using Xunit;

namespace FenbeTra.Tests;

/// <summary>Formulas, charts and Mermaid diagrams as images in the DOCX and HTML exports.</summary>
public sealed class ImageBlockExportTests : IDisposable
{
    /// <summary>
    /// The same body builds the Markdown and the cache entry, so both lead to one key.
    /// </summary>
    private const string MermaidBody = "graph TD\nA-->B";
    /// <summary>
    /// Every embedded image must begin with these eight bytes.
    /// </summary>
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private readonly string _dir = Directory.CreateTempSubdirectory("fenbetra-images-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData("docx")]
    [InlineData("html")]
    public void FormulasAndChartAreEmbeddedAsPngImages(string format)
    {
        File.WriteAllText(Path.Combine(_dir, "data.csv"), "t,v\n1,2\n2,4\n3,9\n");
        var markdown = "$$\n\\frac{a+b}{2} \\le \\sqrt{x}\n$$\n\nInline $\\alpha^2$ here.\n\n" +
                       "```chart\ntype: line\nx: t\ny: v\ndata: data.csv\n```\n";

        var (text, images) = Export(format, markdown, new BlockImageCache());

        // The display formula, the inline formula and the chart give three images.
        Assert.Equal(3, images.Count);
        Assert.All(images, png => Assert.Equal(PngSignature, png.Take(PngSignature.Length)));
        Assert.DoesNotContain("[invalid LaTeX", text);
    }

    [Theory]
    [InlineData("docx")]
    [InlineData("html")]
    public void UnbalancedBracesGiveTheInvalidLatexText(string format)
    {
        var (text, images) = Export(format, "$$\n\\frac{a}{b\n$$\n\nand $x}$ inline\n", new BlockImageCache());

        Assert.Empty(images);
        // One fallback for the block formula and one for the inline one.
        Assert.Equal(2, Regex.Matches(text, Regex.Escape("[invalid LaTeX")).Count);
    }

    [Theory]
    [InlineData("docx")]
    [InlineData("html")]
    public void ImageTheBitmapDecoderCannotReadFallsBackToItsText(string format)
    {
        File.WriteAllText(Path.Combine(_dir, "logo.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"10\" height=\"10\"/>");

        var (text, images) = Export(format, "![Logo](logo.svg)\n\nInline ![Logo](logo.svg) too.\n", new BlockImageCache());

        Assert.Empty(images);
        // An image that cannot be decoded leaves its path in the text, once for the block image
        // and once for the inline one.
        Assert.Equal(2, Regex.Matches(text, Regex.Escape("logo.svg")).Count);
    }

    [Theory]
    [InlineData("docx", "cx=\"1905000\" cy=\"952500\"")]
    [InlineData("html", "width=\"200\" height=\"100\"")]
    public void MermaidDiagramIsEmbeddedOnlyFromTheCacheAtItsCachedSize(string format, string sizeMarkup)
    {
        var markdown = "```mermaid\n" + MermaidBody + "\n```\n";
        var cache = new BlockImageCache();

        var (before, none) = Export(format, markdown, cache);
        Assert.Contains("not yet rendered", before);
        Assert.Empty(none);

        // Stored as the preview's renderer stores it: any PNG, with a logical size unlike its
        // pixel size, under the themed source. The export's own renderer must find both.
        var png = new MathBitmapRenderer(new BlockImageCache()).TryRender("x", 12)!;
        // The export looks up the source themed with "default", so the entry must be stored under
        // that same text.
        var source = MermaidBlockOptions.ApplyDocumentTheme(MermaidBody, "default");
        MermaidBitmapRenderer.StoreRendered(cache, source, png, 200, 100);

        var (after, images) = Export(format, markdown, cache);
        Assert.DoesNotContain("not yet rendered", after);
        // The exact stored bytes are embedded, not a fresh render.
        Assert.Equal([png], images);
        // In DOCX the logical size goes in EMUs at 9525 per pixel: 200 px gives 1905000 and 100 px
        // gives 952500.
        Assert.Contains(sizeMarkup, after);
    }

    private (string Text, List<byte[]> Images) Export(string format, string markdown, BlockImageCache cache)
    {
        var pipeline = new MarkdownPipelineFactory().Pipeline;
        if (format == "html")
        {
            var html = new HtmlRenderer(cache).Build(markdown, pipeline, _dir);
            // Only PNG data URIs are picked up and decoded from base64.
            var images = Regex.Matches(html, "src=\"data:image/png;base64,([^\"]+)\"")
                .Select(m => Convert.FromBase64String(m.Groups[1].Value))
                .ToList();
            return (html, images);
        }

        var docx = new DocxRenderer(cache).Build(markdown, pipeline, _dir);
        // The DOCX bytes are opened read-only from memory.
        using var package = WordprocessingDocument.Open(new MemoryStream(docx), isEditable: false);
        var main = package.MainDocumentPart!;
        var parts = main.ImageParts.Select(part =>
        {
            using var stream = part.GetStream();
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }).ToList();
        // The main document's XML is returned as the text, so the size check can find the cx and
        // cy attributes there.
        return (main.Document.OuterXml, parts);
    }
}
