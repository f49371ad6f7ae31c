/*
 * Converts Markdown text into one self-contained HTML page, with every image, formula, diagram and
 * chart embedded as a base64 data URI. Build resets the per-document state and strips and
 * interpolates front matter. It then parses with the caller's Markdig pipeline and builds the
 * cross-reference index before any block is rendered. RenderBlock then dispatches each top-level
 * block to an Append* method, and AppendRuns does the same for inline content, writing into one
 * shared StringBuilder. Footnotes gathered along the way are written after the body, and the whole
 * body is wrapped in a head whose CSS custom properties come from the style profile.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Markdig;
using Markdig.Extensions.Alerts;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using FenbeTra.App.Markdown.Admonition;
using FenbeTra.App.Markdown.Chart;
using FenbeTra.App.Markdown.Csv;
using FenbeTra.App.Markdown.CrossReferences;
using FenbeTra.App.Markdown.FrontMatter;
using FenbeTra.App.Markdown.Html;
using FenbeTra.App.Markdown.ImageAlignment;
using FenbeTra.App.Markdown.ImageSize;
using FenbeTra.App.Markdown.Math;
using FenbeTra.App.Markdown.PageBreak;
using FenbeTra.App.Markdown.Mermaid;
using FenbeTra.App.Rendering;
using FenbeTra.App.Services;

namespace FenbeTra.App.Export;

public sealed class HtmlRenderer
{
    /// <summary>
    /// CSS pixels per typographic point (96/72, about 1.333). Each of the point-based limits below
    /// becomes pixels through it; for example, 200 pt is about 266.67 px.
    /// </summary>
    private const double PxPerPoint = 96.0 / 72.0;
    private const double MaxNaturalWidthPx = 200 * PxPerPoint;

    /// <summary>
    /// The width, in pixels, that percentage image sizes resolve against: 50% gives 312 px.
    /// </summary>
    private const double DocumentContentWidthPx = 624.0;
    /// <summary>
    /// Block formulas wider than this (400 px) are scaled down with their aspect ratio kept.
    /// </summary>
    private const double BlockMathMaxWidthPx = 300 * PxPerPoint;
    private const double BlockMathFontSize = 16;
    private const double InlineMathFontSize = 12;
    /// <summary>
    /// Both limits below work out to about 533.33 px. Mermaid uses it as a maximum and charts use
    /// it as a fixed width.
    /// </summary>
    private const double MermaidMaxWidthPx = 400 * PxPerPoint;
    private const double ChartWidthPx = 400 * PxPerPoint;

    private readonly MathBitmapRenderer _mathRenderer;
    private readonly MermaidBitmapRenderer _mermaidRenderer;
    /// <summary>
    /// Per-document state set by Build and read by the Append* methods. One instance therefore
    /// carries one document's settings at a time, and each Build call replaces them.
    /// </summary>
    private string? _baseDirectory;
    private char _csvDelimiter = ',';
    private CrossReferenceIndex _crossReferences = CrossReferenceIndex.Empty;
    private DocumentStyleProfile _style = DocumentStyleProfile.BuiltInDefault;
    /// <summary>
    /// Footnote bodies gathered while the body renders, keyed by Markdig's footnote order, and
    /// emitted as a list after the body. Build clears it so footnotes from an earlier document are
    /// not repeated.
    /// </summary>
    private readonly List<(int Order, string Html)> _footnotes = new();

    /// <summary>
    /// Without a cache argument, the math and Mermaid renderers share a new, empty BlockImageCache.
    /// </summary>
    public HtmlRenderer() : this(new BlockImageCache()) { }

    public HtmlRenderer(BlockImageCache cache)
    {
        _mathRenderer = new MathBitmapRenderer(cache);
        _mermaidRenderer = new MermaidBitmapRenderer(cache);
    }

    public string Build(string markdownText, MarkdownPipeline pipeline, string? baseDirectory = null, DocumentStyleProfile? style = null, char csvDelimiter = ',')
    {
        _baseDirectory = baseDirectory;
        _style = style ?? DocumentStyleProfile.BuiltInDefault;
        _csvDelimiter = csvDelimiter;
        // Clearing here matters because the list is only ever appended to during rendering.
        _footnotes.Clear();
        var (frontMatter, content) = FrontMatterParser.Extract(markdownText);
        // The front-matter values are substituted into the text first and the size annotations
        // applied second. Only then is the result parsed, so Markdig sees the final text.
        var document = Markdig.Markdown.Parse(ImageSizeAnnotator.Annotate(FrontMatterInterpolator.Interpolate(content, frontMatter)), pipeline);
        // The index must exist before rendering: RenderBlock skips consumed blocks, and captions,
        // ids and cross-reference links all look entries up in it.
        _crossReferences = CrossReferenceIndex.Build(document);

        var body = new StringBuilder();

        foreach (Block block in document)
        {
            RenderBlock(body, block);
        }

        // Footnote ids fn-N pair with the fnref-N ids written by AppendFootnoteReference, so the ↩
        // link jumps back to the reference.
        if (_footnotes.Count > 0)
        {
            body.Append("<ol class=\"sp-footnotes\">\n");
            foreach ((int order, string footnoteHtml) in _footnotes)
            {
                body.Append($"<li id=\"fn-{order}\">{footnoteHtml} <a href=\"#fnref-{order}\">↩</a></li>\n");
            }
            body.Append("</ol>\n");
        }

        // The title is the literal text of the first top-level level-1 heading, or the fixed
        // fallback when there is none. It is escaped because it goes straight into the title
        // element.
        string title = HtmlEscape(ExtractDocumentTitle(document) ?? "FenbeTra Document");

        var html = new StringBuilder();
        html.Append("<!doctype html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n");
        html.Append($"<title>{title}</title>\n<style>\n").Append(BuildStyle(_style)).Append("</style>\n");
        html.Append("</head>\n<body>\n").Append(body).Append("</body>\n</html>\n");

        return html.ToString();
    }

    private void RenderBlock(StringBuilder body, Block block)
    {
        // Blocks the cross-reference index marks as consumed produce no output of their own.
        if (_crossReferences.IsConsumed(block)) return;

        switch (block)
        {
            case HeadingBlock heading:
                AppendHeading(body, heading);
                break;
            case ParagraphBlock paragraph:
                // A paragraph holding nothing but one image becomes a standalone figure with an
                // optional caption. Any other paragraph renders its inline runs.
                LinkInline? sole = paragraph.Inline is { } inline ? TryGetSoleImage(inline) : null;
                if (sole is not null)
                {
                    AppendImageParagraph(body, paragraph, sole, ImageCentering.ParagraphHasCenteredImage(paragraph));
                    // The caption falls back to the image's literal alt text. For example, a
                    // labeled image whose alt text is "Setup", numbered 2, gets the caption
                    // "{prefix} 2: Setup".
                    AppendCaptionIfLabeled(body, paragraph, ExtractText(sole));
                }
                else
                {
                    body.Append("<p>");
                    AppendRuns(body, paragraph.Inline);
                    body.Append("</p>\n");
                }
                break;
            case ListBlock list:
                AppendList(body, list);
                break;
            // AlertBlock is a QuoteBlock subtype in Markdig, so this case must come before the
            // QuoteBlock case or alerts would render as plain blockquotes.
            case AlertBlock alert:
                AppendAdmonition(body, alert);
                break;
            case QuoteBlock quote:
                body.Append("<blockquote>\n");
                foreach (Block child in quote) RenderBlock(body, child);
                body.Append("</blockquote>\n");
                break;
            case Table table:
                AppendTable(body, table);
                AppendCaptionIfLabeled(body, table, altTextFallback: null);
                break;
            case ThematicBreakBlock:
                body.Append("<hr>\n");
                break;
            case MathBlock math:
                AppendMathParagraph(body, math);
                AppendCaptionIfLabeled(body, math, altTextFallback: null);
                break;
            // These fenced cases must precede CodeBlock, which FencedCodeBlock derives from. They
            // match the exact info string, so a fence tagged "Mermaid" falls through to a plain
            // code block.
            case FencedCodeBlock { Info: "mermaid" } fenced:
                AppendMermaidParagraph(body, fenced);
                AppendCaptionIfLabeled(body, fenced, altTextFallback: null);
                break;
            case FencedCodeBlock { Info: "chart" } chartFenced:
                AppendChartParagraph(body, chartFenced);
                AppendCaptionIfLabeled(body, chartFenced, altTextFallback: null);
                break;
            case FencedCodeBlock { Info: "csv" } csvFenced:
                // No caption: the rendered <table> is its own visible form; a label would only duplicate it.
                AppendCsvTable(body, csvFenced);
                break;
            case CodeBlock code:
                AppendCodeBlock(body, code);
                break;
            case FootnoteGroup group:
                RegisterFootnotes(group);
                break;
            // Link reference definitions and page breaks have no visible HTML form.
            case LinkReferenceDefinitionGroup or PageBreakBlock:
                break;
            case HtmlBlock html:
                // Raw HTML is never passed through: tags are stripped and the remaining text is
                // escaped into a paragraph.
                body.Append("<p>").Append(HtmlEscape(HtmlBlockText.StripTags(html.Lines.ToString()))).Append("</p>\n");
                break;
            default:
                // Any other block type shows a visible placeholder naming the type, instead of
                // being silently dropped.
                body.Append($"<p><em>[{HtmlEscape(block.GetType().Name)} - not yet supported in HTML export]</em></p>\n");
                break;
        }
    }

    private void AppendCaptionIfLabeled(StringBuilder body, Block owner, string? altTextFallback)
    {
        // Unlabeled blocks get no caption at all.
        if (!_crossReferences.TryGetByOwner(owner, out CrossReferenceEntry? entry)) return;

        string prefix = CrossReferenceLabels.Default.For(entry.Category);
        // Tables take their caption text from the index. Other blocks use the alt-text fallback
        // when it is non-empty, and otherwise show just the prefix and number. For example, table
        // 3 with caption "Costs" becomes "{prefix} 3: Costs".
        string caption = entry.Category == CrossReferenceCategory.Table
            ? _crossReferences.GetTableCaption(owner) is { Length: > 0 } tableCaption ? $"{prefix} {entry.Number}: {tableCaption}" : $"{prefix} {entry.Number}"
            : !string.IsNullOrEmpty(altTextFallback) ? $"{prefix} {entry.Number}: {altTextFallback}" : $"{prefix} {entry.Number}";
        body.Append($"<p class=\"sp-caption\">{HtmlEscape(caption)}</p>\n");
    }

    private static LinkInline? TryGetSoleImage(ContainerInline inline)
    {
        Inline? only = null;
        foreach (Inline child in inline)
        {
            // A second child disqualifies the paragraph, so the loop stops early. An empty
            // container leaves only null and also yields null.
            if (only is not null) return null;
            only = child;
        }
        return only is LinkInline { IsImage: true } link ? link : null;
    }

    private void AppendImageParagraph(StringBuilder body, ParagraphBlock paragraph, LinkInline image, bool centeredRequested)
    {
        string idAttr = IdAttr(paragraph);
        // Labeled figures are centered even without an explicit centering request.
        string style = centeredRequested || idAttr.Length > 0 ? " style=\"text-align:center\"" : "";
        // When the image cannot be loaded or sized, the paragraph shows the title text left after
        // the size annotation is removed, or the URL, instead of an img tag.
        if (!TryLoadAndSizeImage(image, out string dataUri, out string name, out double width, out double height))
        {
            string? altCaption = ImageSizeAnnotator.TryExtractSize(image.Title).Title;
            body.Append($"<p{idAttr}>{HtmlEscape(altCaption ?? image.Url ?? "")}</p>\n");
            return;
        }
        // Sizes are computed as doubles and rounded only for the width and height attributes. For
        // example, 266.67 becomes 267.
        int widthPx = (int)Math.Round(width);
        int heightPx = (int)Math.Round(height);
        body.Append($"<p{idAttr}{style}><img src=\"{dataUri}\" alt=\"{HtmlEscape(name)}\" width=\"{widthPx}\" height=\"{heightPx}\"></p>\n");
    }

    private bool TryLoadAndSizeImage(LinkInline image, out string dataUri, out string name, out double widthPx, out double heightPx)
    {
        // The out values stay empty and zero whenever this returns false.
        dataUri = "";
        name = "";
        widthPx = 0;
        heightPx = 0;

        // The path is resolved against the document's base directory first, so the load itself
        // gets no base directory. Missing, unreadable and zero-byte files all count as failure.
        string? resolved = LocalFileLoader.ResolvePath(image.Url, _baseDirectory);
        if (resolved is null || !LocalFileLoader.TryLoadBytes(resolved, baseDirectory: null, out byte[]? imageBytes) || imageBytes.Length == 0)
        {
            return false;
        }

        // HTML export has no layout pass — no measured column width, no page height to clamp
        // against — so both are resolved statically, without waiting for a layout pass.
        (string _, int? width, int? height, int? relativePercent) = ImageSizeAnnotator.TryExtractSize(image.Title);

        double resolvedWidthPx, resolvedHeightPx;
        // The three sizing branches are a percentage of the content width, an explicit width with
        // optional height, and the natural size. A percentage takes precedence over explicit
        // sizes.
        if (relativePercent is { } pct)
        {
            resolvedWidthPx = DocumentContentWidthPx * pct / 100.0;
            (int naturalWidth, int naturalHeight) = GetImagePixelSize(imageBytes);
            // The height follows the natural aspect ratio. For example, 50% of 624 is 312 px, and
            // a 600x400 image then gets a height of 208 px.
            resolvedHeightPx = resolvedWidthPx * (naturalHeight / (double)naturalWidth);
        }
        else if (width is { } explicitWidth)
        {
            resolvedWidthPx = explicitWidth;
            if (height is { } explicitHeight)
            {
                resolvedHeightPx = explicitHeight;
            }
            else
            {
                (int naturalWidth, int naturalHeight) = GetImagePixelSize(imageBytes);
                // A lone width keeps the aspect ratio: width 300 on a 600x400 image gives height
                // 200.
                resolvedHeightPx = resolvedWidthPx * (naturalHeight / (double)naturalWidth);
            }
        }
        else
        {
            (int naturalWidthPx, int naturalHeightPx) = GetImagePixelSize(imageBytes);
            resolvedWidthPx = naturalWidthPx;
            resolvedHeightPx = naturalHeightPx;

            // Only natural sizes are capped. An 800x600 image scales by about 0.333 to 266.67x200,
            // while explicit and percentage sizes are not capped.
            if (resolvedWidthPx > MaxNaturalWidthPx)
            {
                double scale = MaxNaturalWidthPx / resolvedWidthPx;
                resolvedWidthPx *= scale;
                resolvedHeightPx *= scale;
            }
        }

        // An image whose size could not be read (0 x 0) falls back to the text, unless both
        // sizes were given.
        if (!(resolvedWidthPx > 0 && resolvedHeightPx > 0))
        {
            return false;
        }

        // The alt attribute is the file name, not the Markdown alt text.
        name = Path.GetFileName(resolved);
        dataUri = ToDataUri(imageBytes, DetermineMimeType(resolved));
        widthPx = resolvedWidthPx;
        heightPx = resolvedHeightPx;
        return true;
    }

    private void AppendInlineImage(StringBuilder body, LinkInline image)
    {
        // Mirrors AppendImageParagraph, but writes no paragraph wrapper and no centering, so the
        // image sits in the surrounding text.
        if (!TryLoadAndSizeImage(image, out string dataUri, out string name, out double widthPx, out double heightPx))
        {
            string? altCaption = ImageSizeAnnotator.TryExtractSize(image.Title).Title;
            body.Append(HtmlEscape(altCaption ?? image.Url ?? ""));
            return;
        }
        int widthPxInt = (int)Math.Round(widthPx);
        int heightPxInt = (int)Math.Round(heightPx);
        body.Append($"<img src=\"{dataUri}\" alt=\"{HtmlEscape(name)}\" width=\"{widthPxInt}\" height=\"{heightPxInt}\">");
    }

    private void AppendGeneratedImage(StringBuilder body, byte[] png, string altName, double widthPx, double heightPx, string idAttr, bool withFigureBackground = true)
    {
        // Generated images are always PNG.
        string dataUri = ToDataUri(png, "image/png");
        int width = (int)Math.Round(widthPx);
        int height = (int)Math.Round(heightPx);
        string img = $"<img src=\"{dataUri}\" alt=\"{HtmlEscape(altName)}\" width=\"{width}\" height=\"{height}\">";
        // With the figure background the image sits in an sp-figure box. Without it, it is only
        // centered, which is the style block formulas use.
        body.Append(withFigureBackground
            ? $"<div{idAttr} class=\"sp-figure\">{img}</div>\n"
            : $"<div{idAttr} style=\"text-align:center;margin:0 auto 6px\">{img}</div>\n");
    }

    private static string ToDataUri(byte[] bytes, string mimeType) =>
        $"data:{mimeType};base64,{Convert.ToBase64String(bytes)}";

    private static string DetermineMimeType(string resolvedPath)
    {
        string ext = Path.GetExtension(resolvedPath).ToLowerInvariant();
        // The MIME type comes from the extension alone. An unknown extension, or none at all, is
        // labeled image/png.
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".tif" or ".tiff" => "image/tiff",
            ".svg" => "image/svg+xml",
            _ => "image/png",
        };
    }

    /// <summary>
    /// Reads the native pixel size with SkiaSharp, which needs no WPF (so exports run in the
    /// tests); formats it cannot read, such as TIFF, go to WPF's decoder. A file neither can read,
    /// such as an SVG or a corrupt file, gives 0 x 0.
    /// </summary>
    private static (int Width, int Height) GetImagePixelSize(byte[] imageBytes)
    {
        // DecodeBounds reads only the header. A zero width means SkiaSharp could not read the
        // format, so the WPF decoder is tried next.
        var info = SkiaSharp.SKBitmap.DecodeBounds(imageBytes);
        if (info.Width > 0)
            return (info.Width, info.Height);
        try
        {
            return GetImagePixelSizeWithWpf(imageBytes);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FormatException)
        {
            return (0, 0);
        }
    }

    private static (int Width, int Height) GetImagePixelSizeWithWpf(byte[] imageBytes)
    {
        using var stream = new MemoryStream(imageBytes);
        // Only the first frame is measured, so a multi-frame file reports the size of its first
        // frame.
        var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.None,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        return (frame.PixelWidth, frame.PixelHeight);
    }

    private void AppendMathParagraph(StringBuilder body, MathBlock math)
    {
        string idAttr = IdAttr(math);
        byte[]? png = _mathRenderer.TryRender(math.Content, BlockMathFontSize);
        if (png is null)
        {
            // When rendering fails, the LaTeX source is shown escaped in a visible placeholder.
            body.Append($"<p{idAttr}><em>[invalid LaTeX: {HtmlEscape(math.Content)}]</em></p>\n");
            return;
        }

        (int pixelWidth, int pixelHeight) = GetImagePixelSize(png);
        // The PNG's pixel size is divided by three to get the displayed size: a 900x150 PNG shows
        // at 300x50.
        double widthPx = pixelWidth / 3.0;
        double heightPx = pixelHeight / 3.0;

        // For example, a 1500x300 PNG gives 500x100, which is over 400, so it scales by 0.8 to
        // 400x80.
        if (widthPx > BlockMathMaxWidthPx)
        {
            double scale = BlockMathMaxWidthPx / widthPx;
            widthPx *= scale;
            heightPx *= scale;
        }

        AppendGeneratedImage(body, png, "formula", widthPx, heightPx, idAttr, withFigureBackground: false);
    }

    private void AppendInlineMath(StringBuilder body, MathInline math)
    {
        byte[]? png = _mathRenderer.TryRender(math.Content, InlineMathFontSize);
        if (png is null)
        {
            body.Append($"<em>[invalid LaTeX: {HtmlEscape(math.Content)}]</em>");
            return;
        }

        (int pixelWidth, int pixelHeight) = GetImagePixelSize(png);
        // Inline formulas use the same division by three but are rounded immediately and never
        // capped.
        int widthPx = (int)Math.Round(pixelWidth / 3.0);
        int heightPx = (int)Math.Round(pixelHeight / 3.0);
        string dataUri = ToDataUri(png, "image/png");
        body.Append($"<img src=\"{dataUri}\" alt=\"formula\" width=\"{widthPx}\" height=\"{heightPx}\" style=\"vertical-align:middle\">");
    }

    private void AppendMermaidParagraph(StringBuilder body, FencedCodeBlock fenced)
    {
        string idAttr = IdAttr(fenced);
        // The theme is applied to the source before lookup, so the cache key is the themed text. A
        // diagram cached under another theme counts as a miss.
        string themedSource = MermaidBlockOptions.ApplyDocumentTheme(fenced.Lines.ToString(), _style.MermaidTheme);
        // Export never renders Mermaid itself; it only reads PNGs already in the cache.
        if (!_mermaidRenderer.TryGetCached(themedSource, out byte[]? png))
        {
            body.Append($"<p{idAttr}><em>[mermaid diagram not yet rendered - open this document in FenbeTra's own preview first, then export]</em></p>\n");
            return;
        }

        // The PNG is cached at the diagram's natural size; `scale=` is applied here when composing.
        double widthPx, heightPx;
        if (!_mermaidRenderer.TryGetCachedSize(themedSource, out double naturalWidth, out double naturalHeight) || naturalWidth <= 0 || naturalHeight <= 0)
        {
            // Without a usable cached size, fall back to the PNG's own pixel dimensions.
            (int pixelWidth, int pixelHeight) = GetImagePixelSize(png);
            widthPx = pixelWidth;
            heightPx = pixelHeight;
        }
        else
        {
            widthPx = naturalWidth;
            heightPx = naturalHeight;
        }

        // The fence's scale is applied before the width cap. For example, 500x300 at scale 1.5 is
        // 750x450, which shrinks by about 0.711 to 533.33x320.
        double scale = MermaidBlockOptions.ParseScale(fenced.Arguments);
        widthPx *= scale;
        heightPx *= scale;

        if (widthPx > MermaidMaxWidthPx)
        {
            double shrink = MermaidMaxWidthPx / widthPx;
            widthPx *= shrink;
            heightPx *= shrink;
        }

        AppendGeneratedImage(body, png, "diagram", widthPx, heightPx, idAttr);
    }

    private void AppendChartParagraph(StringBuilder body, FencedCodeBlock fenced)
    {
        string idAttr = IdAttr(fenced);
        string fenceText = fenced.Lines.ToString();
        // A null spec means the fence could not be parsed into a complete chart specification.
        ChartSpec? spec = ChartSpecParser.Parse(fenceText);
        if (spec is null)
        {
            body.Append($"<p{idAttr}><em>[chart: invalid or incomplete specification - requires type/x/y/data]</em></p>\n");
            return;
        }

        string? dataPath = LocalFileLoader.ResolvePath(spec.DataPath, _baseDirectory);
        // The data path in the spec is resolved against the document's base directory, like image
        // paths.
        if (dataPath is null || !LocalFileLoader.TryLoadBytes(dataPath, baseDirectory: null, out byte[]? csvBytes))
        {
            body.Append($"<p{idAttr}><em>[chart data file not found: {HtmlEscape(spec.DataPath)}]</em></p>\n");
            return;
        }

        // The bytes are decoded as UTF-8 and split with the delimiter passed to Build.
        IReadOnlyList<IReadOnlyList<string>> rows = CsvParser.Parse(Encoding.UTF8.GetString(csvBytes), _csvDelimiter);
        byte[]? png = ChartBitmapRenderer.TryRender(spec, rows);
        if (png is null)
        {
            body.Append($"<p{idAttr}><em>[chart: could not plot columns '{HtmlEscape(spec.XColumn)}'/'{HtmlEscape(string.Join("', '", spec.YColumns))}' from {HtmlEscape(spec.DataPath)}]</em></p>\n");
            return;
        }

        (int pixelWidth, int pixelHeight) = GetImagePixelSize(png);
        // Charts always show at the fixed width, with height following the PNG's aspect ratio. A
        // 1200x800 PNG becomes 533.33x355.56.
        double widthPx = ChartWidthPx;
        double heightPx = ChartWidthPx * (pixelHeight / (double)pixelWidth);
        AppendGeneratedImage(body, png, "chart", widthPx, heightPx, idAttr);
    }

    private void AppendCsvTable(StringBuilder body, FencedCodeBlock fenced)
    {
        // The fence body, trimmed, is taken as a file path, so blank lines around it are ignored.
        string relativePath = fenced.Lines.ToString().Trim();
        if (relativePath.Length == 0)
        {
            body.Append("<p><em>[csv: no file path given]</em></p>\n");
            return;
        }

        // Unlike image and chart paths, this path is not resolved first; the base directory is
        // passed to the loader instead.
        if (!LocalFileLoader.TryLoadBytes(relativePath, _baseDirectory, out byte[]? csvBytes))
        {
            body.Append($"<p><em>[csv file not found: {HtmlEscape(relativePath)}]</em></p>\n");
            return;
        }

        IReadOnlyList<IReadOnlyList<string>> rows = CsvParser.Parse(Encoding.UTF8.GetString(csvBytes), _csvDelimiter);
        if (rows.Count == 0)
        {
            body.Append($"<p><em>[csv file is empty: {HtmlEscape(relativePath)}]</em></p>\n");
            return;
        }

        // Rows are padded to the widest row. With rows of 3 and 2 values, the second row gets one
        // empty cell.
        int columnCount = rows.Max(row => row.Count);
        body.Append("<table>\n");
        bool first = true;
        foreach (IReadOnlyList<string> row in rows)
        {
            body.Append("<tr>");
            for (int c = 0; c < columnCount; c++)
            {
                string value = c < row.Count ? row[c] : "";
                // The first CSV row always becomes the header row.
                string tag = first ? "th" : "td";
                body.Append('<').Append(tag).Append('>').Append(HtmlEscape(value)).Append("</").Append(tag).Append('>');
            }
            body.Append("</tr>\n");
            first = false;
        }
        body.Append("</table>\n");
    }

    private void AppendHeading(StringBuilder body, HeadingBlock heading)
    {
        // Levels outside 1–6 are clamped so the tag is always a valid h1 to h6.
        int level = Math.Clamp(heading.Level, 1, 6);
        body.Append($"<h{level}>");
        AppendRuns(body, heading.Inline);
        body.Append($"</h{level}>\n");
    }

    private void AppendList(StringBuilder body, ListBlock list)
    {
        string tag = list.IsOrdered ? "ol" : "ul";
        body.Append('<').Append(tag).Append(">\n");
        foreach (Block child in list)
        {
            // Only ListItemBlock children produce list items; any other child is skipped.
            if (child is not ListItemBlock item) continue;
            body.Append("<li>");
            bool firstInItem = true;
            foreach (Block itemBlock in item)
            {
                if (itemBlock is ParagraphBlock itemParagraph && firstInItem)
                {
                    // Keep the first block inline so nested lists/paragraphs do not
                    // accidentally corrupt the <li> markup.
                    AppendRuns(body, itemParagraph.Inline);
                }
                else if (itemBlock is ListBlock nestedList)
                {
                    // Nested lists are rendered directly so they stay inside the current li.
                    AppendList(body, nestedList);
                }
                else
                {
                    // Later blocks in an item, such as a second paragraph or a code block, go
                    // through the normal dispatcher and keep their own wrappers.
                    RenderBlock(body, itemBlock);
                }
                firstInItem = false;
            }
            body.Append("</li>\n");
        }
        body.Append("</").Append(tag).Append(">\n");
    }

    private void AppendTable(StringBuilder body, Table table)
    {
        body.Append($"<table{IdAttr(table)}>\n");
        bool first = true;
        foreach (Block block in table)
        {
            if (block is not TableRow row) continue;
            // The first row is a header even when Markdig does not flag it as one.
            bool isHeader = first || row.IsHeader;
            body.Append("<tr>");
            foreach (Block cellBlock in row)
            {
                if (cellBlock is not TableCell cell) continue;

                string tag = isHeader ? "th" : "td";
                body.Append('<').Append(tag).Append('>');
                foreach (Block inner in cell)
                {
                    // Only paragraph content of a cell is rendered; any other block inside a cell
                    // adds nothing.
                    if (inner is ParagraphBlock paragraph)
                        AppendRuns(body, paragraph.Inline);
                }
                body.Append("</").Append(tag).Append('>');
            }
            body.Append("</tr>\n");
            first = false;
        }
        body.Append("</table>\n");
    }

    private void AppendAdmonition(StringBuilder body, AlertBlock alert)
    {
        // The alert kind is upper-cased, used as the heading and classified. Kinds the classifier
        // does not map to tip, warning, caution or important fall back to the note style.
        string kind = alert.Kind.ToString().Trim().ToUpperInvariant();
        string css = AdmonitionClassifier.Classify(kind) switch
        {
            AdmonitionCategory.Tip => "sp-tip",
            AdmonitionCategory.Warning => "sp-warning",
            AdmonitionCategory.Caution => "sp-caution",
            AdmonitionCategory.Important => "sp-important",
            _ => "sp-note",
        };

        body.Append($"<div class=\"sp-admon {css}\">\n<strong>{HtmlEscape(kind)}</strong>\n");
        // Alert children go back through RenderBlock, so nested lists, code and formulas render as
        // they do elsewhere.
        foreach (Block block in alert) RenderBlock(body, block);
        body.Append("</div>\n");
    }

    private static void AppendCodeBlock(StringBuilder body, CodeBlock code)
    {
        // Code is escaped verbatim, with no syntax highlighting.
        body.Append("<pre><code>").Append(HtmlEscape(code.Lines.ToString())).Append("</code></pre>\n");
    }

    private void RegisterFootnotes(FootnoteGroup group)
    {
        foreach (Block child in group)
        {
            if (child is not Footnote footnote) continue;

            var content = new StringBuilder();
            // Only paragraphs inside a footnote are kept; other blocks inside it produce nothing.
            foreach (Block innerBlock in footnote)
            {
                if (innerBlock is ParagraphBlock paragraph)
                    AppendRuns(content, paragraph.Inline);
            }
            // Entries are stored in the order their groups are met, tagged with Markdig's footnote
            // number for the ids.
            _footnotes.Add((footnote.Order, content.ToString()));
        }
    }

    private static void AppendFootnoteReference(StringBuilder body, FootnoteLink link)
    {
        // The visible marker is the footnote's order number, and it links to the matching fn-N
        // list item.
        int order = link.Footnote.Order;
        body.Append($"<sup><a href=\"#fn-{order}\" id=\"fnref-{order}\">{order}</a></sup>");
    }

    private void AppendCrossReferenceLink(StringBuilder body, CrossReferenceInline xref)
    {
        // A resolved reference shows the category prefix and number, for example "{prefix} 4", and
        // links to the labeled block's id.
        if (_crossReferences.TryGetByLabel(xref.Label, out CrossReferenceEntry? entry))
        {
            string text = HtmlEscape($"{CrossReferenceLabels.Default.For(entry.Category)} {entry.Number}");
            body.Append($"<a href=\"#{XrefId(entry.Label)}\">{text}</a>");
        }
        else
        {
            // An unknown label stays visible in the output instead of becoming a dead link.
            body.Append($"<em>[unresolved: {HtmlEscape(xref.Label)}]</em>");
        }
    }

    /// <summary>Returns the exported <c>id</c> attribute for this owner block, or an empty
    /// string for unlabeled blocks.</summary>
    private string IdAttr(Block owner)
    {
        // The leading space lets callers splice the result straight into a tag, as in "<p" +
        // IdAttr + ">".
        return _crossReferences.TryGetByOwner(owner, out CrossReferenceEntry? entry) ? $" id=\"{XrefId(entry.Label)}\"" : "";
    }

    /// <summary>
    /// Colons are replaced so labels give plain ids: "fig:cat" becomes "xref-fig-cat".
    /// </summary>
    private static string XrefId(string label) => "xref-" + label.Replace(':', '-');

    private void AppendRuns(StringBuilder body, ContainerInline? inline)
    {
        // A block with no inline content adds nothing.
        if (inline is null) return;

        foreach (Inline node in inline)
        {
            switch (node)
            {
                case LiteralInline literal:
                    body.Append(HtmlEscape(literal.Content.ToString()));
                    break;
                case LineBreakInline:
                    body.Append("<br>\n");
                    break;
                case CodeInline code:
                    body.Append("<code>").Append(HtmlEscape(code.Content)).Append("</code>");
                    break;
                case EmphasisInline emphasis:
                    // Only a double asterisk or double underscore counts as strong. Any other
                    // emphasis, including a double tilde, becomes em.
                    bool isStrong = emphasis.DelimiterCount == 2 && emphasis.DelimiterChar is '*' or '_';
                    string tag = isStrong ? "strong" : "em";
                    body.Append('<').Append(tag).Append('>');
                    // Emphasis and link children recurse through this method, so nesting is kept
                    // to any depth.
                    AppendRuns(body, emphasis);
                    body.Append("</").Append(tag).Append('>');
                    break;
                case LinkInline { IsImage: true } image:
                    AppendInlineImage(body, image);
                    break;
                case LinkInline link:
                    // The URL goes through LinkStart, which drops the href for script schemes.
                    body.Append(LinkStart(link.Url));
                    AppendRuns(body, link);
                    body.Append("</a>");
                    break;
                case AutolinkInline autolink:
                    body.Append(LinkStart(autolink.IsEmail ? "mailto:" + autolink.Url : autolink.Url));
                    body.Append(HtmlEscape(autolink.Url)).Append("</a>");
                    break;
                // Back-links are skipped because Build writes its own ↩ links in the footnote
                // list.
                case FootnoteLink footnoteLink when !footnoteLink.IsBackLink:
                    AppendFootnoteReference(body, footnoteLink);
                    break;
                case FootnoteLink:
                    break;
                case CrossReferenceInline xref:
                    AppendCrossReferenceLink(body, xref);
                    break;
                case Markdig.Extensions.TaskLists.TaskList taskList:
                    // Task-list markers become checkbox glyphs, not form controls.
                    body.Append(taskList.Checked ? "☑ " : "☐ ");
                    break;
                // Inline node types with no matching case add nothing to the output.
                case MathInline math:
                    AppendInlineMath(body, math);
                    break;
            }
        }
    }

    private static string? ExtractDocumentTitle(MarkdownDocument document)
    {
        foreach (Block block in document)
        {
            // Only top-level blocks are searched, so a level-1 heading nested in a quote or list
            // is ignored.
            if (block is HeadingBlock { Level: 1 } heading && heading.Inline is { } inline)
            {
                return ExtractText(inline);
            }
        }
        return null;
    }

    private static string ExtractText(ContainerInline inline)
    {
        var text = "";
        foreach (Inline node in inline)
        {
            // Only direct literal children are kept: "# Hello *world*" gives "Hello ", because the
            // emphasised text is skipped.
            if (node is LiteralInline literal) text += literal.Content.ToString();
        }
        return text;
    }

    /// <summary>
    /// WebUtility.HtmlEncode also encodes quotes, so the result can go inside attribute values as
    /// well as element text.
    /// </summary>
    private static string HtmlEscape(string text) => System.Net.WebUtility.HtmlEncode(text);

    /// <summary>
    /// A script URL (javascript:, vbscript: or data:) gets an anchor without an href, so the page
    /// holds no link that runs script. Browsers skip spaces and control characters in the scheme,
    /// so those are skipped here too.
    /// </summary>
    private static string LinkStart(string? url)
    {
        // Characters at or below the space character are dropped before the scheme check, so
        // "java\tscript:x" is still matched as "javascript:".
        string compactUrl = new string((url ?? "").Where(c => c > ' ').ToArray());
        bool isScript = new[] { "javascript:", "vbscript:", "data:" }.Any(s => compactUrl.StartsWith(s, StringComparison.OrdinalIgnoreCase));
        // The check uses the compacted URL, but the href keeps the original URL, escaped.
        return isScript ? "<a>" : $"<a href=\"{HtmlEscape(url ?? "")}\">";
    }

    private static string BuildStyle(DocumentStyleProfile s)
    {
        var css = new StringBuilder();
        // Profile values become CSS custom properties, which the fixed stylesheet below reads
        // through var(). Color strings are inserted as given.
        css.Append(":root{\n");
        css.Append($"--sp-body-font:{CssFont(s.Typography.BodyFontFamily)};\n");
        css.Append($"--sp-heading-font:{CssFont(s.Typography.HeadingFontFamily)};\n");
        css.Append($"--sp-code-font:{CssFont(s.Typography.CodeFontFamily)};\n");
        css.Append($"--sp-body-size:{Pt(s.Typography.BodyFontSizePt)};\n");
        css.Append($"--sp-h1:{Pt(s.HeadingSizesPt.H1)};--sp-h2:{Pt(s.HeadingSizesPt.H2)};--sp-h3:{Pt(s.HeadingSizesPt.H3)};\n");
        css.Append($"--sp-h4:{Pt(s.HeadingSizesPt.H4)};--sp-h5:{Pt(s.HeadingSizesPt.H5)};--sp-h6:{Pt(s.HeadingSizesPt.H6)};\n");
        css.Append($"--sp-page-bg:{s.Colors.PageBackground};--sp-body-text:{s.Colors.BodyText};--sp-heading-text:{s.Colors.HeadingText};\n");
        css.Append($"--sp-accent:{s.Colors.Accent};--sp-link:{s.Colors.LinkText};\n");
        css.Append($"--sp-code-text:{s.Colors.CodeText};--sp-code-bg:{s.Colors.CodeBackground};\n");
        css.Append($"--sp-table-border:{s.Colors.TableBorder};--sp-table-header-bg:{s.Colors.TableHeaderBackground};\n");
        css.Append($"--sp-figure-bg:{s.Colors.FigureBackground};\n");
        css.Append($"--sp-quote-border:{s.Colors.QuoteBorder};--sp-quote-text:{s.Colors.QuoteText};\n");
        css.Append($"--sp-divider:{s.Colors.DividerLine};--sp-caption:{s.Colors.CaptionText};\n");
        css.Append($"--sp-note-border:{s.Admonitions.Note.Border};--sp-note-bg:{s.Admonitions.Note.Background};\n");
        css.Append($"--sp-tip-border:{s.Admonitions.Tip.Border};--sp-tip-bg:{s.Admonitions.Tip.Background};\n");
        css.Append($"--sp-warning-border:{s.Admonitions.Warning.Border};--sp-warning-bg:{s.Admonitions.Warning.Background};\n");
        css.Append($"--sp-caution-border:{s.Admonitions.Caution.Border};--sp-caution-bg:{s.Admonitions.Caution.Background};\n");
        css.Append($"--sp-important-border:{s.Admonitions.Important.Border};--sp-important-bg:{s.Admonitions.Important.Background};\n");
        css.Append("}\n");
        // Each font variable is followed by a generic fallback, so an unavailable profile font
        // still gives a readable page.
        return css + """
body{
  background:var(--sp-page-bg);color:var(--sp-body-text);
  font-family:var(--sp-body-font),"Segoe UI",sans-serif;font-size:var(--sp-body-size);
  line-height:1.6;margin:0;padding:36px 40px;
}
h1,h2,h3,h4,h5,h6{
  font-family:var(--sp-heading-font),"Segoe UI",sans-serif;color:var(--sp-heading-text);
  font-weight:700;margin:18px 0 10px;
}
h1:first-child{margin-top:0}
h1{font-size:var(--sp-h1)} h2{font-size:var(--sp-h2)} h3{font-size:var(--sp-h3)}
h4{font-size:var(--sp-h4)} h5{font-size:var(--sp-h5)} h6{font-size:var(--sp-h6)}
p{margin:0 0 12px}
a{color:var(--sp-link)}
strong{color:var(--sp-accent)}
code{
  font-family:var(--sp-code-font),Consolas,monospace;background:var(--sp-code-bg);
  color:var(--sp-code-text);padding:1px 6px;border-radius:4px;font-size:.9em;
}
pre{
  font-family:var(--sp-code-font),Consolas,monospace;background:var(--sp-code-bg);
  color:var(--sp-code-text);padding:12px 14px;border-radius:8px;overflow-x:auto;margin:0 0 12px;
}
pre code{background:none;padding:0}
table{border-collapse:collapse;width:100%;table-layout:fixed;margin:0 0 12px;font-size:.92em}
th,td{border:1px solid var(--sp-table-border);padding:6px 10px;text-align:left;overflow-wrap:break-word}
th{font-weight:700;background:var(--sp-table-header-bg)}
blockquote{border-left:3px solid var(--sp-quote-border);color:var(--sp-quote-text);margin:0 0 12px;padding:2px 14px}
hr{border:none;border-top:1px solid var(--sp-divider);margin:20px 0}
img{max-width:100%;height:auto}
.sp-figure{background:var(--sp-figure-bg);padding:16px;margin:0 auto 6px;display:table}
.sp-figure img{display:block}
.sp-caption{font-style:italic;color:var(--sp-caption);font-size:.85em;text-align:center;margin:-4px 0 12px}
.sp-admon{border-left:4px solid;border-radius:6px;padding:10px 14px;margin:0 0 12px}
.sp-admon strong{display:block;margin-bottom:4px;color:inherit}
.sp-admon.sp-note{border-color:var(--sp-note-border);background:var(--sp-note-bg)}
.sp-admon.sp-tip{border-color:var(--sp-tip-border);background:var(--sp-tip-bg)}
.sp-admon.sp-warning{border-color:var(--sp-warning-border);background:var(--sp-warning-bg)}
.sp-admon.sp-caution{border-color:var(--sp-caution-border);background:var(--sp-caution-bg)}
.sp-admon.sp-important{border-color:var(--sp-important-border);background:var(--sp-important-bg)}
.sp-footnotes{font-size:.85em;color:var(--sp-caption);border-top:1px solid var(--sp-divider);padding-top:12px}
""";
    }

    /// <summary>Formats a size in CSS <c>pt</c> units.</summary>
    private static string Pt(double value) => value.ToString(CultureInfo.InvariantCulture) + "pt";

    /// <summary>
    /// A family name containing a space is quoted: Segoe UI becomes "Segoe UI", while Consolas
    /// stays bare.
    /// </summary>
    private static string CssFont(string family) => family.Contains(' ') ? $"\"{family}\"" : family;
}
