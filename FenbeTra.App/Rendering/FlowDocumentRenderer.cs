/*
 * Turns Markdown text, or a Markdig tree that is already parsed, into a WPF FlowDocument for a
 * live preview, mapping each block and inline node to flow content styled from a
 * DocumentStyleProfile. Text first goes through front-matter extraction, interpolation and
 * image-size annotation, and is then parsed. Each render stores its base directory, labels, style
 * and CSV delimiter in fields that the per-node methods read, so those methods only give correct
 * results inside a render. Images, CSV rows, charts and Mermaid diagrams pass through caches keyed
 * by a file stamp or by content, and PrepareAsync can fill those caches from the thread pool
 * before a UI-thread render. Mermaid readiness is relayed through PreviewInvalidated, and any
 * exception during parsing or rendering yields a red error document.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Markdig;
using Markdig.Extensions.Alerts;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using FenbeTra.App.Markdown;
using FenbeTra.App.Markdown.Admonition;
using FenbeTra.App.Markdown.Chart;
using FenbeTra.App.Markdown.Comment;
using FenbeTra.App.Markdown.CrossReferences;
using FenbeTra.App.Markdown.Csv;
using FenbeTra.App.Markdown.Html;
using FenbeTra.App.Markdown.FrontMatter;
using FenbeTra.App.Markdown.ImageAlignment;
using FenbeTra.App.Markdown.ImageSize;
using FenbeTra.App.Markdown.Mermaid;
using FenbeTra.App.Markdown.Math;
using FenbeTra.App.Markdown.PageBreak;
using FenbeTra.App.Markdown.SyntaxHighlighting;
using FenbeTra.App.Services;
using Block = System.Windows.Documents.Block;
using Inline = System.Windows.Documents.Inline;
using Paragraph = System.Windows.Documents.Paragraph;
using Run = System.Windows.Documents.Run;
using Table = Markdig.Extensions.Tables.Table;

namespace FenbeTra.App.Rendering;

public sealed class FlowDocumentRenderer
{
    /// <summary>
    /// Passed to the math renderer as a pixel font size for formulas embedded in running text.
    /// </summary>
    private const double InlineMathFontSize = 15.0;
    /// <summary>
    /// Larger pixel size for display formulas, which stand on their own line.
    /// </summary>
    private const double BlockMathFontSize = 20.0;
    /// <summary>
    /// Upper bound in DIPs for a display formula's width; CreateImageFromPng shrinks a wider
    /// formula proportionally to fit it.
    /// </summary>
    private const double BlockMathMaxWidth = 400.0;
    // Font sizes and padding authored in points become DIP values in WPF; 1pt = 1/72in = 4/3 DIP.
    private const double PointsToDips = 96.0 / 72.0;
    /// <summary>
    /// Used only by the error document, which does not read the style profile.
    /// </summary>
    private static readonly FontFamily MonospaceFont = new("Consolas");
    /// <summary>
    /// Produces PNG bytes from LaTeX, or null when the source cannot be rendered.
    /// </summary>
    private readonly MathBitmapRenderer _mathRenderer;
    /// <summary>
    /// Source of Mermaid PNGs, logical sizes, errors and status text; its events are forwarded in
    /// the constructor.
    /// </summary>
    private readonly MermaidBitmapRenderer _mermaidRenderer;
    /// <summary>
    /// Byte-level cache for chart PNGs, read and written under the "chart" region by both the
    /// warm-up path and the render path.
    /// </summary>
    private readonly BlockImageCache _cache;
    /// <summary>
    /// Concurrent because WarmCaches fills it from the thread pool while renders read it on the UI
    /// thread. Keys are image file stamps.
    /// </summary>
    private readonly ConcurrentDictionary<string, BitmapImage> _decodedImageCache = new();
    /// <summary>
    /// Decoded charts, under their chart key, and Mermaid diagrams, under a "mermaid|" prefix:
    /// those this render used, and those the last one did. Each render drops what the last one
    /// did not use, so every edit of a block does not leave its old bitmap behind.
    /// </summary>
    private ConcurrentDictionary<string, BitmapImage> _generatedBitmaps = new();
    /// <summary>
    /// The previous render's generated bitmaps, consulted by GetOrDecodeBitmap so that unchanged
    /// diagrams and charts are reused instead of decoded again; replaced as a whole at the start of
    /// each render.
    /// </summary>
    private ConcurrentDictionary<string, BitmapImage> _lastRenderGeneratedBitmaps = new();
    /// <summary>
    /// Parsed CSV rows keyed "{stamp}|{delimiter}"; concurrent for the same reason as the decoded
    /// image cache, since TryWarmCsv writes to it from the thread pool.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<IReadOnlyList<string>>> _csvRowsCache = new();
    // Serialises chunked renders so overlapping invalidations of one document can never interleave their blocks.
    private readonly SemaphoreSlim _chunkedRenderGate = new(1, 1);
    /// <summary>
    /// Milliseconds of block rendering allowed between yields to the dispatcher in
    /// RenderParsedAsync.
    /// </summary>
    private const int ChunkedRenderYieldThresholdMilliseconds = 15;
    /// <summary>
    /// This field and the four after it hold per-render state set by BeginRenderParsed and read by
    /// the block and inline methods.
    /// </summary>
    private string? _baseDirectory;
    /// <summary>
    /// Starts as the empty index so lookups work before the first render builds a real one.
    /// </summary>
    private CrossReferenceIndex _crossReferences = CrossReferenceIndex.Empty;
    private CrossReferenceLabels _crossReferenceLabels = CrossReferenceLabels.Default;
    private DocumentStyleProfile _style = DocumentStyleProfile.BuiltInDefault;
    private char _csvDelimiter = ',';

    /// <summary>
    /// Prefers a font bundled with the application and falls back to a system font family of that
    /// name.
    /// </summary>
    private static FontFamily ResolveFont(string name) =>
        BundledFonts.TryResolveFontFamily(name, out FontFamily? family)
            ? family!
            : new FontFamily(name);

    /// <summary>
    /// Recomputed on each access from the current style, so it follows the profile of the render in
    /// progress.
    /// </summary>
    private FontFamily BodyFont => ResolveFont(_style.Typography.BodyFontFamily);

    private FontFamily HeadingFont => ResolveFont(_style.Typography.HeadingFontFamily);

    private FontFamily CodeFont => ResolveFont(_style.Typography.CodeFontFamily);

    /// <summary>
    /// ColorConverter throws on a string it cannot parse; during a render that exception reaches
    /// the catch in Render or RenderAsync and produces the error document.
    /// </summary>
    private static SolidColorBrush BrushFromHex(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Raised when the Mermaid renderer finishes a diagram or changes status, telling the host that
    /// a new render may show different content.
    /// </summary>
    public event Action? PreviewInvalidated;

    /// <summary>
    /// All three collaborators are shared by every render; the Mermaid event subscriptions are made
    /// once, here.
    /// </summary>
    public FlowDocumentRenderer(MathBitmapRenderer mathRenderer, MermaidBitmapRenderer mermaidRenderer, BlockImageCache cache)
    {
        _mathRenderer = mathRenderer;
        _mermaidRenderer = mermaidRenderer;
        _cache = cache;

        // The lambdas capture this renderer, so the Mermaid renderer keeps it reachable for as
        // long as the subscriptions stand.
        _mermaidRenderer.DiagramReady += () => PreviewInvalidated?.Invoke();
        _mermaidRenderer.StatusChanged += () => PreviewInvalidated?.Invoke();
    }

    public FlowDocument Render(
        string markdownText,
        MarkdownPipeline pipeline,
        string? baseDirectory = null,
        CrossReferenceLabels? crossReferenceLabels = null,
        DocumentStyleProfile? styleProfile = null,
        char csvDelimiter = ',')
    {
        // Covers both parsing and rendering: a throw anywhere, including a bad colour string in
        // the style profile, becomes the error document.
        try
        {
            var document = ParseForRender(markdownText, pipeline);
            // Null labels or style fall back to the defaults here, so RenderParsed always receives
            // non-null values.
            return RenderParsed(document, baseDirectory, crossReferenceLabels ?? CrossReferenceLabels.Default, styleProfile ?? DocumentStyleProfile.BuiltInDefault, csvDelimiter);
        }
        catch (Exception ex)
        {
            return BuildParseErrorDocument(ex);
        }
    }

    /// <summary>
    /// Renders a tree that is already parsed, such as one returned by PrepareAsync; front matter,
    /// interpolation and size annotation are not applied again here.
    /// </summary>
    public FlowDocument Render(
        MarkdownDocument document,
        string? baseDirectory = null,
        CrossReferenceLabels? crossReferenceLabels = null,
        DocumentStyleProfile? styleProfile = null,
        char csvDelimiter = ',')
    {
        try
        {
            return RenderParsed(document, baseDirectory, crossReferenceLabels ?? CrossReferenceLabels.Default, styleProfile ?? DocumentStyleProfile.BuiltInDefault, csvDelimiter);
        }
        catch (Exception ex)
        {
            return BuildParseErrorDocument(ex);
        }
    }

    /// <summary>
    /// Order matters: front matter is removed and its defines are substituted into the body, and
    /// size annotation then runs on the interpolated text, so Markdig parses text with sizes
    /// already moved where RenderImage looks for them.
    /// </summary>
    private static MarkdownDocument ParseForRender(string markdownText, MarkdownPipeline pipeline)
    {
        var (defines, content) = FrontMatterParser.Extract(markdownText);
        var interpolated = FrontMatterInterpolator.Interpolate(content, defines);
        var annotated = ImageSizeAnnotator.Annotate(interpolated);
        return Markdig.Markdown.Parse(annotated, pipeline);
    }

    /// <summary>
    /// Shared setup for both render loops: it stores the per-render settings, rotates the
    /// generated-bitmap dictionaries and builds the cross-reference index before any block is
    /// visited, then returns an empty styled document.
    /// </summary>
    private FlowDocument BeginRenderParsed(
        MarkdownDocument document,
        string? baseDirectory,
        CrossReferenceLabels crossReferenceLabels,
        DocumentStyleProfile styleProfile,
        char csvDelimiter)
    {
        _baseDirectory = baseDirectory;
        _crossReferenceLabels = crossReferenceLabels;
        _style = styleProfile;
        _csvDelimiter = csvDelimiter;
        (_lastRenderGeneratedBitmaps, _generatedBitmaps) = (_generatedBitmaps, new());
        // Built from the whole tree before any block renders, so a reference to a figure further
        // down already resolves to its number.
        _crossReferences = CrossReferenceIndex.Build(document);

        // Body size is authored in points, so 12pt becomes 16 DIPs through PointsToDips.
        return new FlowDocument
        {
            FontFamily = BodyFont,
            FontSize = _style.Typography.BodyFontSizePt * PointsToDips,
            PagePadding = new Thickness(16),
            Background = BrushFromHex(_style.Colors.PageBackground),
            Foreground = BrushFromHex(_style.Colors.BodyText),
        };
    }

    /// <summary>
    /// Renders the whole document in one pass on the calling thread, without taking the
    /// chunked-render gate.
    /// </summary>
    private FlowDocument RenderParsed(
        MarkdownDocument document,
        string? baseDirectory,
        CrossReferenceLabels crossReferenceLabels,
        DocumentStyleProfile styleProfile,
        char csvDelimiter)
    {
        var flowDocument = BeginRenderParsed(document, baseDirectory, crossReferenceLabels, styleProfile, csvDelimiter);

        foreach (var block in document)
        {
            // Blocks the index marks as consumed belong to another block's cross-reference entry
            // and are not rendered on their own.
            if (_crossReferences.IsConsumed(block))
            {
                continue;
            }

            var rendered = RenderBlock(block);
            // RenderBlock returns null for link reference definitions, which have no visible
            // output.
            if (rendered is not null)
            {
                // Tag records the block's Markdig source line on the rendered element, linking
                // preview content back to the Markdown source.
                rendered.Tag = block.Line;
                flowDocument.Blocks.Add(rendered);
            }
        }

        return flowDocument;
    }

    /// <summary>
    /// Asynchronous counterpart of Render: parsing runs on the calling thread, and the block loop
    /// yields periodically.
    /// </summary>
    public async Task<FlowDocument> RenderAsync(
        string markdownText,
        MarkdownPipeline pipeline,
        string? baseDirectory = null,
        CrossReferenceLabels? crossReferenceLabels = null,
        DocumentStyleProfile? styleProfile = null,
        char csvDelimiter = ',')
    {
        try
        {
            var document = ParseForRender(markdownText, pipeline);
            return await RenderParsedAsync(document, baseDirectory, crossReferenceLabels ?? CrossReferenceLabels.Default, styleProfile ?? DocumentStyleProfile.BuiltInDefault, csvDelimiter);
        }
        catch (Exception ex)
        {
            return BuildParseErrorDocument(ex);
        }
    }

    public async Task<FlowDocument> RenderAsync(
        MarkdownDocument document,
        string? baseDirectory = null,
        CrossReferenceLabels? crossReferenceLabels = null,
        DocumentStyleProfile? styleProfile = null,
        char csvDelimiter = ',')
    {
        try
        {
            return await RenderParsedAsync(document, baseDirectory, crossReferenceLabels ?? CrossReferenceLabels.Default, styleProfile ?? DocumentStyleProfile.BuiltInDefault, csvDelimiter);
        }
        catch (Exception ex)
        {
            return BuildParseErrorDocument(ex);
        }
    }

    /// <summary>
    /// Same loop as RenderParsed, but serialised by the gate and yielding to the dispatcher so that
    /// long documents leave the UI responsive; Dispatcher.Yield resumes on the current thread's
    /// dispatcher.
    /// </summary>
    private async Task<FlowDocument> RenderParsedAsync(
        MarkdownDocument document,
        string? baseDirectory,
        CrossReferenceLabels crossReferenceLabels,
        DocumentStyleProfile styleProfile,
        char csvDelimiter)
    {
        // A second RenderAsync waits here until the first finishes, since both would otherwise
        // share the per-render fields and the bitmap rotation.
        await _chunkedRenderGate.WaitAsync();
        try
        {
            var flowDocument = BeginRenderParsed(document, baseDirectory, crossReferenceLabels, styleProfile, csvDelimiter);

            // Measures time since the last yield rather than since the start, so a yield comes
            // after each 15 ms or more of block work.
            var sinceLastYield = Stopwatch.StartNew();
            foreach (var block in document)
            {
                if (_crossReferences.IsConsumed(block))
                {
                    continue;
                }

                var rendered = RenderBlock(block);
                if (rendered is not null)
                {
                    rendered.Tag = block.Line;
                    flowDocument.Blocks.Add(rendered);
                }

                // Checked after each block, so a single slow block such as a large table can run
                // past the threshold before a yield happens.
                if (sinceLastYield.ElapsedMilliseconds >= ChunkedRenderYieldThresholdMilliseconds)
                {
                    // Background priority lets input and layout run before the loop resumes; the
                    // partly filled document is not handed to the caller until the loop ends.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    sinceLastYield.Restart();
                }
            }

            return flowDocument;
        }
        finally
        {
            // Released in finally so that an exception thrown by a block cannot lock out later
            // renders.
            _chunkedRenderGate.Release();
        }
    }

    /// <summary>
    /// Runs parsing and cache warming on the thread pool and returns the parsed tree, which the
    /// MarkdownDocument overloads can render without parsing again.
    /// </summary>
    public Task<MarkdownDocument> PrepareAsync(
        string markdownText,
        MarkdownPipeline pipeline,
        string? baseDirectory = null,
        char csvDelimiter = ',') =>
        Task.Run(() =>
        {
            var document = ParseForRender(markdownText, pipeline);
            // Warming only fills caches; the render still stats each file itself, so a change on
            // disk after warming gives a new stamp and a fresh load.
            WarmCaches(document, baseDirectory, csvDelimiter);
            return document;
        });

    // Decode images (and, for chart/csv, pre-plot) off the UI thread, filling the shared caches that
    // the block renderers read. Missing files, unplottable columns and failed plots are left to the
    // on-demand render paths, which render the existing placeholders.
    private void WarmCaches(MarkdownDocument document, string? baseDirectory, char csvDelimiter)
    {
        // Descendants walks the whole tree, so images inside lists, quotes and table cells are
        // warmed too.
        foreach (var link in document.Descendants<LinkInline>().Where(static link => link.IsImage))
        {
            TryWarmImage(link, baseDirectory);
        }

        foreach (var fenced in document.Descendants<FencedCodeBlock>())
        {
            // Only these exact info strings are warmed, and they match the strings RenderBlock
            // dispatches on.
            switch (fenced.Info)
            {
                case "chart":
                    TryWarmChart(fenced, baseDirectory, csvDelimiter);
                    break;
                case "csv":
                    TryWarmCsv(fenced, baseDirectory, csvDelimiter);
                    break;
            }
        }
    }

    /// <summary>
    /// Decodes one image into the decoded-image cache under its file stamp.
    /// </summary>
    private void TryWarmImage(LinkInline image, string? baseDirectory)
    {
        var stat = TryStatFile(image.Url, baseDirectory);
        // Skips missing files and images already decoded for the current stamp.
        if (stat is null || _decodedImageCache.ContainsKey(stat.Value.Stamp))
        {
            return;
        }

        var (path, cacheKey) = stat.Value;
        // The path is already resolved, so no base directory is passed for a second resolution.
        if (!LocalFileLoader.TryLoadBytes(path, baseDirectory: null, out var bytes))
        {
            return;
        }

        try
        {
            // LoadBitmap freezes the bitmap, which lets a bitmap decoded on a pool thread be used
            // later on the UI thread.
            var bitmap = LoadBitmap(bytes);
            // Dropping older stamps of the same path before storing keeps decodes of earlier
            // versions of the file from building up while it is edited.
            EvictStaleEntriesForPath(path);
            _decodedImageCache[cacheKey] = bitmap;
        }
        catch
        {
            // Undecodable image: leave it to the fallback branch in RenderImage.
        }
    }

    /// <summary>
    /// Pre-plots a chart into the block image cache under the key RenderChartBlock builds, so that
    /// render finds the PNG already there.
    /// </summary>
    private void TryWarmChart(FencedCodeBlock fenced, string? baseDirectory, char csvDelimiter)
    {
        var body = fenced.Lines.ToString();
        var spec = ChartSpecParser.Parse(body);
        if (spec is null)
        {
            return;
        }

        var stat = TryStatFile(spec.DataPath, baseDirectory);
        if (stat is null)
        {
            return;
        }

        var (dataPath, dataStamp) = stat.Value;
        // The key joins the full spec text, the data-file stamp and the delimiter, so editing the
        // spec, rewriting the data file or changing the delimiter each give a new key; it must
        // match the one in RenderChartBlock exactly.
        var cacheKey = $"{body}|{dataStamp}|{csvDelimiter}";
        if (_cache.TryGet("chart", cacheKey, out _))
        {
            return;
        }

        if (!LocalFileLoader.TryLoadBytes(dataPath, baseDirectory: null, out var bytes))
        {
            return;
        }

        var rows = CsvParser.Parse(Encoding.UTF8.GetString(bytes), csvDelimiter);
        // A null plot is not cached, so RenderChartBlock attempts it again and shows its error
        // message.
        var png = ChartBitmapRenderer.TryRender(spec, rows);
        if (png is not null)
        {
            _cache.Set("chart", cacheKey, png);
        }
    }

    /// <summary>
    /// Pre-parses the CSV file named by the fence body into _csvRowsCache under the key
    /// RenderCsvBlock uses.
    /// </summary>
    private void TryWarmCsv(FencedCodeBlock fenced, string? baseDirectory, char csvDelimiter)
    {
        var path = fenced.Lines.ToString().Trim();
        if (path.Length == 0)
        {
            return;
        }

        var stat = TryStatFile(path, baseDirectory);
        if (stat is null)
        {
            return;
        }

        // The stamp already holds the resolved path, so the key is unique per file version and
        // delimiter; a path P at ticks T and length L with ';' gives "P|T|L|;".
        var cacheKey = $"{stat.Value.Stamp}|{csvDelimiter}";
        if (_csvRowsCache.ContainsKey(cacheKey))
        {
            return;
        }

        if (!LocalFileLoader.TryLoadBytes(stat.Value.Path, baseDirectory: null, out var bytes))
        {
            return;
        }

        _csvRowsCache[cacheKey] = CsvParser.Parse(Encoding.UTF8.GetString(bytes), csvDelimiter);
    }

    /// <summary>
    /// Builds a document with fixed fonts and colours that does not read the style profile, so it
    /// can still be shown when the profile itself caused the failure.
    /// </summary>
    private static FlowDocument BuildParseErrorDocument(Exception ex)
    {
        var block = new Paragraph
        {
            Foreground = Brushes.Red,
        };
        block.Inlines.Add(new Run("Preview unavailable - this Markdown could not be parsed.")
        {
            FontWeight = FontWeights.Bold,
        });
        block.Inlines.Add(new LineBreak());
        block.Inlines.Add(new Run("Keep editing - once the syntax is fixed the preview will come back.")
        {
            FontStyle = FontStyles.Italic,
        });
        block.Inlines.Add(new LineBreak());
        // The exception message is shown in a small monospace run below the two fixed explanation
        // lines.
        block.Inlines.Add(new Run(ex.Message)
        {
            FontFamily = MonospaceFont,
            FontSize = 11,
        });

        return new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            PagePadding = new Thickness(16),
            Background = Brushes.White,
            Foreground = Brushes.Black,
            Blocks = { block },
        };
    }

    /// <summary>
    /// Maps one Markdig block to one flow block, or to null when the block has no output. Arms are
    /// tried in order: AlertBlock precedes QuoteBlock, and the mermaid, csv and chart fences
    /// precede the general CodeBlock arm, so the specific handlers win; info strings are compared
    /// exactly and case-sensitively.
    /// </summary>
    private Block? RenderBlock(Markdig.Syntax.Block block) =>
        block switch
        {
            HeadingBlock heading => RenderHeading(heading),
            ParagraphBlock paragraph => RenderParagraph(paragraph),
            ListBlock list => RenderList(list),
            AlertBlock alert => RenderAdmonition(alert),
            QuoteBlock quote => RenderQuote(quote),
            MathBlock math => RenderMathBlock(math),
            FencedCodeBlock fenced when fenced.Info == "mermaid" => RenderMermaidBlock(fenced),
            FencedCodeBlock fenced when fenced.Info == "csv" => RenderCsvBlock(fenced),
            FencedCodeBlock fenced when fenced.Info == "chart" => RenderChartBlock(fenced),
            CodeBlock code => RenderCode(code),
            HtmlBlock html => RenderHtmlBlock(html),
            Table table => RenderTable(table),
            ThematicBreakBlock => RenderThematicBreak(),
            PageBreakBlock => RenderPageBreakMarker(),
            FootnoteGroup group => RenderFootnoteGroup(group),
            LinkReferenceDefinitionGroup => null,
            _ => RenderFallback(block),
        };

    /// <summary>
    /// The heading level picks a point size from the profile, which is converted to DIPs.
    /// </summary>
    private Block RenderHeading(HeadingBlock heading)
    {
        var paragraph = new Paragraph
        {
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 12, 0, 6),
            FontFamily = HeadingFont,
            Foreground = BrushFromHex(_style.Colors.HeadingText),
            FontSize = _style.HeadingSizesPt.ForLevel(heading.Level) * PointsToDips,
        };

        AddInlines(paragraph.Inlines, heading.Inline);
        return paragraph;
    }

    private Block RenderParagraph(ParagraphBlock paragraph)
    {
        var flowParagraph = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
        AddInlines(flowParagraph.Inlines, paragraph.Inline);

        // A paragraph that owns a Figure entry in the cross-reference index is treated as figure
        // media, which is centred and captioned.
        var isCenteredMedia = _crossReferences.TryGetByOwner(paragraph, out var ownedEntry)
            && ownedEntry.Category == CrossReferenceCategory.Figure;

        // Paragraphs holding an image marked for centring are centred even without a figure entry,
        // but they get no caption.
        if (isCenteredMedia || ImageCentering.ParagraphHasCenteredImage(paragraph))
        {
            flowParagraph.TextAlignment = TextAlignment.Center;
        }

        if (isCenteredMedia)
        {
            var altText = ExtractImageAltText(paragraph);
            // The caption joins the category label, number and alt text: with label L, number 3
            // and alt "Setup" it reads "L 3: Setup", or just "L 3" when the alt text is empty.
            var captionText = altText.Length > 0
                ? $"{_crossReferenceLabels.For(ownedEntry!.Category)} {ownedEntry.Number}: {altText}"
                : $"{_crossReferenceLabels.For(ownedEntry!.Category)} {ownedEntry.Number}";

            return WrapWithCaption(flowParagraph, captionText);
        }

        return flowParagraph;
    }

    /// <summary>
    /// Returns the plain text of the first image found directly among the paragraph's inlines;
    /// images nested inside links or emphasis are not looked at.
    /// </summary>
    private static string ExtractImageAltText(ParagraphBlock paragraph)
    {
        if (paragraph.Inline is null)
        {
            return "";
        }

        foreach (var inline in paragraph.Inline)
        {
            if (inline is LinkInline { IsImage: true } link)
            {
                return ExtractPlainText(link);
            }
        }

        return "";
    }

    /// <summary>
    /// Flattens an inline tree to text, keeping literal and code content; other leaf inlines such
    /// as line breaks contribute nothing.
    /// </summary>
    private static string ExtractPlainText(ContainerInline container)
    {
        var result = new StringBuilder();

        void Collect(ContainerInline inlineContainer)
        {
            foreach (var inline in inlineContainer)
            {
                switch (inline)
                {
                    case LiteralInline literal:
                        result.Append(literal.Content.ToString());
                        break;
                    case CodeInline code:
                        result.Append(code.Content);
                        break;
                    // Emphasis, links and other containers are descended into, so "**bold** alt"
                    // yields "bold alt".
                    case ContainerInline nested:
                        Collect(nested);
                        break;
                }
            }
        }

        Collect(container);
        return result.ToString();
    }

    /// <summary>
    /// Puts a centred italic caption in the profile's caption colour below the given block, both
    /// inside one section.
    /// </summary>
    private Block WrapWithCaption(Block content, string captionText)
    {
        // This changes the content block itself: its bottom margin is cleared so the caption sits
        // right under it, and the section supplies the spacing after.
        content.Margin = new Thickness(content.Margin.Left, content.Margin.Top, content.Margin.Right, 0);

        var section = new Section { Margin = new Thickness(0, 0, 0, 8) };
        section.Blocks.Add(content);
        section.Blocks.Add(new Paragraph(new Run(captionText))
        {
            FontSize = 12,
            FontStyle = FontStyles.Italic,
            Foreground = BrushFromHex(_style.Colors.CaptionText),
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
        });

        return section;
    }

    private Block RenderList(ListBlock list)
    {
        // The marker depends only on ordered versus unordered, and each item's children render
        // recursively, so nested lists and paragraphs keep their own formatting.
        var flowList = new List
        {
            MarkerStyle = list.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
            Margin = new Thickness(0, 0, 0, 8),
        };

        foreach (var blockObj in list)
        {
            // Only ListItemBlock children become items; anything else in the list is skipped.
            if (blockObj is not ListItemBlock itemBlock)
            {
                continue;
            }

            var item = new ListItem();
            foreach (var childBlock in itemBlock)
            {
                var rendered = RenderBlock(childBlock);
                if (rendered is not null)
                {
                    item.Blocks.Add(rendered);
                }
            }

            flowList.ListItems.Add(item);
        }

        return flowList;
    }

    /// <summary>
    /// Children render recursively inside a section with a left border, so nested quotes become
    /// nested bordered sections.
    /// </summary>
    private Block RenderQuote(QuoteBlock quote)
    {
        var section = new Section
        {
            BorderBrush = BrushFromHex(_style.Colors.QuoteBorder),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(10, 2, 0, 2),
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = BrushFromHex(_style.Colors.QuoteText),
        };

        foreach (var childBlock in quote)
        {
            var rendered = RenderBlock(childBlock);
            if (rendered is not null)
            {
                section.Blocks.Add(rendered);
            }
        }

        return section;
    }

    private Block RenderAdmonition(AlertBlock alert)
    {
        // The kind is upper-cased, and that one string both drives the classification and appears
        // as the title, so "note" becomes "NOTE".
        var kind = alert.Kind.ToString().Trim().ToUpperInvariant();
        var category = AdmonitionClassifier.Classify(kind);
        var (border, background) = AdmonitionColors(category);

        var section = new Section
        {
            BorderBrush = border,
            BorderThickness = new Thickness(4, 0, 0, 0),
            Background = background,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 0, 8),
        };

        var titleParagraph = new Paragraph { Margin = new Thickness(0, 0, 0, 4) };
        // The title reuses the border brush so that it matches the colour of the side bar.
        titleParagraph.Inlines.Add(new Run(kind)
        {
            FontWeight = FontWeights.Bold,
            Foreground = border,
        });
        section.Blocks.Add(titleParagraph);

        foreach (var childBlock in alert)
        {
            var rendered = RenderBlock(childBlock);
            if (rendered is not null)
            {
                section.Blocks.Add(rendered);
            }
        }

        return section;
    }

    /// <summary>
    /// Footnotes appear under a fixed "Footnotes" heading, each as a bold number followed by the
    /// footnote's rendered blocks.
    /// </summary>
    private Block RenderFootnoteGroup(FootnoteGroup group)
    {
        var section = new Section
        {
            BorderBrush = BrushFromHex(_style.Colors.DividerLine),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 8, 0, 0),
            Margin = new Thickness(0, 16, 0, 0),
        };

        var heading = new Paragraph
        {
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 6),
            FontFamily = HeadingFont,
            Foreground = BrushFromHex(_style.Colors.HeadingText),
        };
        heading.Inlines.Add(new Run("Footnotes"));
        section.Blocks.Add(heading);

        foreach (var blockObj in group)
        {
            if (blockObj is not Footnote footnote)
            {
                continue;
            }

            var numberParagraph = new Paragraph { Margin = new Thickness(0, 0, 0, 2), FontSize = 12 };
            // Order is the footnote's sequence number, the same value RenderFootnoteReference
            // shows in the superscript marker.
            numberParagraph.Inlines.Add(new Run($"{footnote.Order}.") { FontWeight = FontWeights.Bold });
            section.Blocks.Add(numberParagraph);

            foreach (var childBlock in footnote)
            {
                var rendered = RenderBlock(childBlock);
                if (rendered is not null)
                {
                    section.Blocks.Add(rendered);
                }
            }
        }

        return section;
    }

    /// <summary>
    /// Note, and any category other than the four listed, uses the Note colours.
    /// </summary>
    private (Brush Border, Brush Background) AdmonitionColors(AdmonitionCategory category)
    {
        var entry = category switch
        {
            AdmonitionCategory.Warning => _style.Admonitions.Warning,
            AdmonitionCategory.Caution => _style.Admonitions.Caution,
            AdmonitionCategory.Tip => _style.Admonitions.Tip,
            AdmonitionCategory.Important => _style.Admonitions.Important,
            _ => _style.Admonitions.Note,
        };

        return (BrushFromHex(entry.Border), BrushFromHex(entry.Background));
    }

    /// <summary>
    /// Renders indented and fenced code as one paragraph, with syntax colouring when the tokenizer
    /// handles the fence language.
    /// </summary>
    private Block RenderCode(CodeBlock code)
    {
        var codeText = code.Lines.ToString();
        var paragraph = new Paragraph
        {
            FontFamily = CodeFont,
            Foreground = BrushFromHex(_style.Colors.CodeText),
            Background = BrushFromHex(_style.Colors.CodeBackground),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 8),
        };

        // Indented code blocks have no info string, so they pass a null language.
        var language = code is FencedCodeBlock fenced ? fenced.Info : null;
        var tokens = CodeTokenizer.Tokenize(codeText, language);

        // A null token list means no highlighting for this language, so the code is shown as one
        // plain run.
        if (tokens is null)
        {
            paragraph.Inlines.Add(new Run(codeText));
            return paragraph;
        }

        foreach (var token in tokens)
        {
            var run = new Run(token.Text);
            if (token.ForegroundHex is not null)
            {
                // Token colours are converted directly, so an unparsable colour throws and the
                // whole render becomes the error document.
                run.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(token.ForegroundHex));
            }

            if (token.Bold)
            {
                run.FontWeight = FontWeights.Bold;
            }

            if (token.Italic)
            {
                run.FontStyle = FontStyles.Italic;
            }

            paragraph.Inlines.Add(run);
        }

        return paragraph;
    }

    /// <summary>
    /// Converts a Markdig pipe table into a flow table, then wraps it with a caption when the table
    /// owns a cross-reference entry.
    /// </summary>
    private Block RenderTable(Table table)
    {
        var flowTable = new System.Windows.Documents.Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 8),
        };

        // The column count is the widest row, so rows of 3 and 4 cells give 4 columns; with no
        // rows at all the count of column definitions is used so that Max has a value.
        var columnCount = table.OfType<Markdig.Extensions.Tables.TableRow>()
            .Select(static row => row.Count(static c => c is Markdig.Extensions.Tables.TableCell))
            .DefaultIfEmpty(table.ColumnDefinitions.Count)
            .Max();

        for (var i = 0; i < columnCount; i++)
        {
            flowTable.Columns.Add(new TableColumn());
        }

        var body = new TableRowGroup();
        flowTable.RowGroups.Add(body);

        var isFirstRow = true;

        foreach (var rowObj in table)
        {
            if (rowObj is not Markdig.Extensions.Tables.TableRow row)
            {
                continue;
            }

            var flowRow = new System.Windows.Documents.TableRow();
            var columnIndex = 0;

            foreach (var cellObj in row)
            {
                if (cellObj is not Markdig.Extensions.Tables.TableCell cell)
                {
                    continue;
                }

                var flowCell = new System.Windows.Documents.TableCell
                {
                    BorderBrush = BrushFromHex(_style.Colors.TableBorder),
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Padding = new Thickness(6, 3, 6, 3),
                };

                // The first row is styled as a header whether or not Markdig marked it, and any
                // later header rows are styled the same way.
                if (isFirstRow || row.IsHeader)
                {
                    flowCell.FontWeight = FontWeights.Bold;
                    flowCell.Background = BrushFromHex(_style.Colors.TableHeaderBackground);
                }

                // Alignment comes from the column definition at the same index; cells beyond the
                // definitions get no alignment and fall back to left.
                var alignment = columnIndex < table.ColumnDefinitions.Count
                    ? table.ColumnDefinitions[columnIndex].Alignment
                    : null;

                var textAlignment = ToTextAlignment(alignment);

                foreach (var childBlock in cell)
                {
                    var rendered = RenderBlock(childBlock);
                    if (rendered is not null)
                    {
                        // The alignment is applied to each rendered block within the cell rather
                        // than to the cell.
                        rendered.TextAlignment = textAlignment;
                        flowCell.Blocks.Add(rendered);
                    }
                }

                flowRow.Cells.Add(flowCell);
                columnIndex++;
            }

            body.Rows.Add(flowRow);
            isFirstRow = false;
        }

        if (_crossReferences.TryGetByOwner(table, out var entry))
        {
            // The caption text comes from the index; when it is empty, only the label and number
            // are shown.
            var captionText = _crossReferences.GetTableCaption(table);
            var headingText = string.IsNullOrEmpty(captionText)
                ? $"{_crossReferenceLabels.For(entry.Category)} {entry.Number}"
                : $"{_crossReferenceLabels.For(entry.Category)} {entry.Number}: {captionText}";

            return WrapWithCaption(flowTable, headingText);
        }

        return flowTable;
    }

    /// <summary>
    /// Left is also used for an undefined (null) alignment.
    /// </summary>
    private static TextAlignment ToTextAlignment(TableColumnAlign? align) =>
        align switch
        {
            TableColumnAlign.Center => TextAlignment.Center,
            TableColumnAlign.Right => TextAlignment.Right,
            _ => TextAlignment.Left,
        };

    /// <summary>
    /// A thematic break is drawn as a 1-DIP rectangle in the divider colour, hosted in a
    /// BlockUIContainer because a shape is a UIElement.
    /// </summary>
    private Block RenderThematicBreak()
    {
        var rectangle = new Rectangle
        {
            Height = 1,
            Fill = BrushFromHex(_style.Colors.DividerLine),
            Margin = new Thickness(0, 8, 0, 8),
        };

        return new BlockUIContainer(rectangle);
    }

    /// <summary>
    /// A page break shows in the preview as a bordered, centred italic line.
    /// </summary>
    private Block RenderPageBreakMarker()
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 12, 0, 12),
            TextAlignment = TextAlignment.Center,
            BorderBrush = BrushFromHex(_style.Colors.DividerLine),
            BorderThickness = new Thickness(0, 1, 0, 1),
            Padding = new Thickness(0, 4, 0, 4),
        };
        paragraph.Inlines.Add(new Run("Page break")
        {
            Foreground = BrushFromHex(_style.Colors.CaptionText),
            FontStyle = FontStyles.Italic,
            FontSize = 11,
        });
        return paragraph;
    }

    /// <summary>
    /// Renders a display formula as a centred PNG, captioned when the block owns a cross-reference
    /// entry.
    /// </summary>
    private Block RenderMathBlock(MathBlock math)
    {
        // A null result means the LaTeX could not be rendered, so the source is shown in red
        // instead.
        var png = _mathRenderer.TryRender(math.Content, fontSizePx: BlockMathFontSize);
        if (png is null)
        {
            return new Paragraph(new Run("[invalid LaTeX: " + math.Content + "]"))
            {
                Foreground = Brushes.Red,
            };
        }

        var container = new BlockUIContainer(CreateImageFromPng(png, maxWidth: BlockMathMaxWidth))
        {
            Margin = new Thickness(0, 4, 0, 8),
            TextAlignment = TextAlignment.Center,
        };

        Block result = container;
        if (_crossReferences.TryGetByOwner(math, out var mathEntry))
        {
            result = WrapWithCaption(result, $"{_crossReferenceLabels.For(mathEntry.Category)} {mathEntry.Number}");
        }

        return result;
    }

    /// <summary>
    /// Shows a cached Mermaid diagram, a recorded error, or a placeholder that requests a render;
    /// DiagramReady later invalidates the preview so the next render finds the PNG.
    /// </summary>
    private Block RenderMermaidBlock(FencedCodeBlock fenced)
    {
        // The theme is applied to the source before any lookup, so the same diagram under another
        // theme is a separate cache entry.
        var source = MermaidBlockOptions.ApplyDocumentTheme(fenced.Lines.ToString(), _style.MermaidTheme);
        var scale = MermaidBlockOptions.ParseScale(fenced.Arguments);

        if (_mermaidRenderer.TryGetCached(source, out var pngBytes))
        {
            // The "mermaid|" prefix keeps diagram keys apart from chart keys in the shared
            // generated-bitmap dictionaries.
            var bitmap = GetOrDecodeBitmap("mermaid|" + source, pngBytes);
            var content = new Image
            {
                Source = bitmap,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            // Scale both axes together so 50% means half the diagram, not the same height at half the width.
            if (_mermaidRenderer.TryGetCachedSize(source, out var logicalWidth, out var logicalHeight)
                && logicalWidth > 0 && logicalHeight > 0)
            {
                // Example: an 800×600 logical diagram at scale 0.5 is capped at 400×300 DIPs.
                content.MaxWidth = logicalWidth * scale;
                content.MaxHeight = logicalHeight * scale;
            }
            else
            {
                // Without a logical size, the pixel width is used as the DIP cap and the height
                // follows from Stretch.Uniform.
                content.MaxWidth = bitmap.PixelWidth * scale;
            }

            var block = new BlockUIContainer(WrapInCard(content))
            {
                Margin = new Thickness(0, 4, 0, 8),
                TextAlignment = TextAlignment.Center,
            };

            Block result = block;
            if (_crossReferences.TryGetByOwner(fenced, out var entry))
            {
                result = WrapWithCaption(result, $"{_crossReferenceLabels.For(entry.Category)} {entry.Number}");
            }

            return result;
        }

        // With no cached PNG, an error recorded for this exact source is shown in place of the
        // diagram.
        if (_mermaidRenderer.TryGetError(source, out var error))
        {
            return new Paragraph(new Run("[error in mermaid diagram: " + error + "]"))
            {
                Foreground = Brushes.Red,
            };
        }

        // With no PNG and no error, a render is requested and the renderer's current status is
        // shown until DiagramReady fires.
        _mermaidRenderer.RequestRender(source);
        var statusText = string.IsNullOrEmpty(_mermaidRenderer.Status) ? "waiting to render…" : _mermaidRenderer.Status;
        var placeholder = new Paragraph(new Run("Rendering diagram… (" + statusText + ")"))
        {
            Foreground = Brushes.Gray,
            FontStyle = FontStyles.Italic,
        };

        return placeholder;
    }

    /// <summary>
    /// The whole fence body, trimmed, is taken as one file path, resolved against the document's
    /// base directory.
    /// </summary>
    private Block RenderCsvBlock(FencedCodeBlock fenced)
    {
        var path = fenced.Lines.ToString().Trim();

        if (path.Length == 0)
        {
            return new Paragraph(new Run("[csv: no file path given]"))
            {
                Foreground = Brushes.Red,
            };
        }

        var stat = TryStatFile(path, _baseDirectory);
        if (stat is null)
        {
            return new Paragraph(new Run("[csv file not found: " + path + "]"))
            {
                Foreground = Brushes.Red,
            };
        }

        var (absolutePath, dataStamp) = stat.Value;

        var cacheKey = $"{dataStamp}|{_csvDelimiter}";
        // Reuses rows warmed by TryWarmCsv or parsed by an earlier render for the same file stamp
        // and delimiter; otherwise it parses and stores them.
        if (!_csvRowsCache.TryGetValue(cacheKey, out var rows))
        {
            if (!LocalFileLoader.TryLoadBytes(absolutePath, baseDirectory: null, out var bytes))
            {
                // The file existed when it was stat'ed but could not be read, and this is reported
                // as not found.
                return new Paragraph(new Run("[csv file not found: " + path + "]"))
                {
                    Foreground = Brushes.Red,
                };
            }

            rows = CsvParser.Parse(Encoding.UTF8.GetString(bytes), _csvDelimiter);
            _csvRowsCache[cacheKey] = rows;
        }

        if (rows.Count == 0)
        {
            return new Paragraph(new Run("[csv file is empty: " + path + "]"))
            {
                Foreground = Brushes.Gray,
                FontStyle = FontStyles.Italic,
            };
        }

        // Rows may differ in length; the widest sets the column count and shorter rows are padded
        // with empty cells, so rows of 2 and 3 fields give 3 columns.
        var columnCount = rows.Max(static r => r.Count);
        var table = new System.Windows.Documents.Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 8),
        };

        for (var i = 0; i < columnCount; i++)
        {
            table.Columns.Add(new TableColumn());
        }

        var group = new TableRowGroup();
        table.RowGroups.Add(group);

        var isFirstRow = true;
        foreach (var csvRow in rows)
        {
            var flowRow = new System.Windows.Documents.TableRow();

            for (var c = 0; c < columnCount; c++)
            {
                var cellText = c < csvRow.Count ? csvRow[c] : string.Empty;
                var flowCell = new System.Windows.Documents.TableCell
                {
                    BorderBrush = BrushFromHex(_style.Colors.TableBorder),
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Padding = new Thickness(6, 3, 6, 3),
                };
                // The first CSV row is always bold, as a header.
                flowCell.Blocks.Add(new Paragraph(new Run(cellText))
                {
                    FontWeight = isFirstRow ? FontWeights.Bold : FontWeights.Normal,
                });

                flowRow.Cells.Add(flowCell);
            }

            group.Rows.Add(flowRow);
            isFirstRow = false;
        }

        return table;
    }

    /// <summary>
    /// Plots a chart fence whose body is a spec naming a data file and columns; the PNG comes from
    /// the block image cache, or is plotted now and stored there.
    /// </summary>
    private Block RenderChartBlock(FencedCodeBlock fenced)
    {
        var body = fenced.Lines.ToString();
        var spec = ChartSpecParser.Parse(body);
        if (spec is null)
        {
            return new Paragraph(new Run("[chart: invalid or incomplete specification - requires type/x/y/data]"))
            {
                Foreground = Brushes.Red,
            };
        }

        var stat = TryStatFile(spec.DataPath, _baseDirectory);
        if (stat is null)
        {
            return new Paragraph(new Run("[chart data file not found: " + spec.DataPath + "]"))
            {
                Foreground = Brushes.Red,
            };
        }

        var (dataPath, dataStamp) = stat.Value;
        // Same key format as TryWarmChart, so a plot already warmed is found here.
        var cacheKey = $"{body}|{dataStamp}|{_csvDelimiter}";
        if (!_cache.TryGet("chart", cacheKey, out var png))
        {
            if (!LocalFileLoader.TryLoadBytes(dataPath, baseDirectory: null, out var bytes))
            {
                return new Paragraph(new Run("[chart data file not found: " + spec.DataPath + "]"))
                {
                    Foreground = Brushes.Red,
                };
            }

            var rows = CsvParser.Parse(Encoding.UTF8.GetString(bytes), _csvDelimiter);
            var rendered = ChartBitmapRenderer.TryRender(spec, rows);
            // Null means the named columns could not be plotted; nothing is cached, so the next
            // render tries again.
            if (rendered is null)
            {
                return new Paragraph(new Run($"[chart: could not plot columns '{spec.XColumn}'/'{string.Join("', '", spec.YColumns)}' from {spec.DataPath}]"))
                {
                    Foreground = Brushes.Red,
                };
            }

            png = rendered;
            _cache.Set("chart", cacheKey, png);
        }

        // Decoded under the same key, so repeated renders of an unchanged chart reuse the frozen
        // bitmap.
        var bitmap = GetOrDecodeBitmap(cacheKey, png);

        // Capped at the chart renderer's image width so the chart is not shown wider than that.
        var image = new Image
        {
            Source = bitmap,
            MaxWidth = ChartBitmapRenderer.ImageWidth,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var container = new BlockUIContainer(WrapInCard(image))
        {
            Margin = new Thickness(0, 4, 0, 8),
            TextAlignment = TextAlignment.Center,
        };

        Block result = container;
        if (_crossReferences.TryGetByOwner(fenced, out var chartEntry))
        {
            result = WrapWithCaption(result, $"{_crossReferenceLabels.For(chartEntry.Category)} {chartEntry.Number}");
        }

        return result;
    }

    // The matted, centred figure card shared by Mermaid diagrams and charts.
    private Border WrapInCard(UIElement content) =>
        new()
        {
            Background = BrushFromHex(_style.Colors.FigureBackground),
            Padding = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = content,
        };

    /// <summary>
    /// A block type without its own arm is shown by its type name instead of being dropped
    /// silently.
    /// </summary>
    private static Block RenderFallback(Markdig.Syntax.Block block)
    {
        return new Paragraph(new Run("[unsupported block: " + block.GetType().Name + "]"))
        {
            Foreground = Brushes.Red,
        };
    }

    private static Block RenderHtmlBlock(HtmlBlock html)
    {
        // Render the content as plain text with tags stripped instead of as raw source:
        // HTML tags would otherwise show up as visible markup in the preview.
        var raw = html.Lines.ToString();
        var withoutTags = HtmlBlockText.StripTags(raw);

        return new Paragraph(new Run(withoutTags))
        {
            Margin = new Thickness(0, 0, 0, 8),
        };
    }

    /// <summary>
    /// A null container, as when a heading has no text, adds nothing.
    /// </summary>
    private void AddInlines(InlineCollection target, ContainerInline? inlineContainer)
    {
        if (inlineContainer is null)
        {
            return;
        }

        foreach (var inline in inlineContainer)
        {
            target.Add(RenderInline(inline));
        }
    }

    /// <summary>
    /// Maps one Markdig inline to a flow inline; the first matching arm wins, so image links are
    /// caught before ordinary links and footnote back links go to the unknown-inline path. Email
    /// autolinks get a mailto: prefix so the hyperlink target is a mail URI rather than a relative
    /// one.
    /// </summary>
    private Inline RenderInline(Markdig.Syntax.Inlines.Inline inline) =>
        inline switch
        {
            LiteralInline literal => new Run(literal.Content.ToString()),
            EmphasisInline emphasis => RenderEmphasis(emphasis),
            LineBreakInline => new LineBreak(),
            FootnoteLink { IsBackLink: false } footnoteLink => RenderFootnoteReference(footnoteLink),
            FootnoteLink => RenderUnknownInline(inline),
            MathInline math => RenderMathInline(math),
            CommentInline comment => RenderComment(comment),
            CrossReferenceInline xref => RenderCrossReference(xref),
            TaskList task => RenderTaskListMarker(task),
            CodeInline code => new Run(code.Content)
            {
                FontFamily = CodeFont,
                Foreground = BrushFromHex(_style.Colors.CodeText),
                Background = BrushFromHex(_style.Colors.CodeBackground),
            },
            LinkInline { IsImage: true } image => RenderImage(image),
            LinkInline link => RenderLink(link),
            AutolinkInline autolink => new Hyperlink(new Run(autolink.Url))
            {
                NavigateUri = TryCreateUri(autolink.IsEmail ? "mailto:" + autolink.Url : autolink.Url),
                Foreground = BrushFromHex(_style.Colors.LinkText),
            },
            _ => RenderUnknownInline(inline),
        };

    /// <summary>
    /// Unknown inlines that are not containers become empty runs and vanish, while containers keep
    /// their children.
    /// </summary>
    private Inline RenderUnknownInline(Markdig.Syntax.Inlines.Inline inline)
    {
        if (inline is not ContainerInline container)
        {
            return new Run(string.Empty);
        }

        var span = new Span();
        if (inline is DelimiterInline delimiter)
        {
            // An unmatched delimiter, such as a lone "*", is put back as literal text ahead of its
            // children.
            span.Inlines.Add(new Run(delimiter.ToLiteral()));
        }

        AddInlines(span.Inlines, container);
        return span;
    }

    /// <summary>
    /// A double "==" gives a highlight, a double "~~" a strikethrough, any other double delimiter
    /// bold in the accent colour, and every other count italic.
    /// </summary>
    private Inline RenderEmphasis(EmphasisInline emphasis)
    {
        var container = emphasis.DelimiterChar switch
        {
            '=' when emphasis.DelimiterCount == 2 => new Span
            {
                Background = Brushes.Yellow,
                Foreground = Brushes.Black,
            },
            '~' when emphasis.DelimiterCount == 2 => new Span { TextDecorations = TextDecorations.Strikethrough },
            _ when emphasis.DelimiterCount == 2 => new Bold { Foreground = BrushFromHex(_style.Colors.Accent) },
            _ => new Italic(),
        };

        foreach (var child in emphasis)
        {
            container.Inlines.Add(RenderInline(child));
        }

        return container;
    }

    private Inline RenderLink(LinkInline link)
    {
        // A URL that cannot be parsed leaves NavigateUri null, but the link text still renders.
        var hyperlink = new Hyperlink
        {
            NavigateUri = TryCreateUri(link.Url),
            Foreground = BrushFromHex(_style.Colors.LinkText),
        };

        foreach (var child in link)
        {
            hyperlink.Inlines.Add(RenderInline(child));
        }

        return hyperlink;
    }

    /// <summary>
    /// Shows a local image inline, sized from the annotation ImageSizeAnnotator placed in the title
    /// during parsing; any failure falls back to the alt text, then to the URL.
    /// </summary>
    private Inline RenderImage(LinkInline image)
    {
        var (displayAlt, sizedWidth, sizedHeight, sizedPercent) = ImageSizeAnnotator.TryExtractSize(image.Title);

        var stat = TryStatFile(image.Url, _baseDirectory);
        if (stat is null)
        {
            // A missing or unresolvable file shows the alt text instead.
            return new Run(displayAlt ?? image.Url ?? string.Empty);
        }

        var (path, cacheKey) = stat.Value;

        try
        {
            BitmapImage bitmap;
            // A hit here comes from TryWarmImage or an earlier render of the same file stamp.
            if (_decodedImageCache.TryGetValue(cacheKey, out var cachedBitmap))
            {
                bitmap = cachedBitmap;
            }
            else
            {
                if (!LocalFileLoader.TryLoadBytes(path, baseDirectory: null, out var bytes))
                {
                    return new Run(displayAlt ?? image.Url ?? string.Empty);
                }

                bitmap = LoadBitmap(bytes);

                // The stamp behind the cache key has changed, so older entries for this path
                // can never match again.
                EvictStaleEntriesForPath(path);

                _decodedImageCache[cacheKey] = bitmap;
            }

            var presented = new Image { Source = bitmap, Stretch = Stretch.Uniform };

            if (sizedPercent is int percent)
            {
                // Percent sizes are relative to a 600-DIP reference width: 50% gives 600 × 50 /
                // 100 = 300 DIPs.
                presented.Width = 600 * percent / (double)PercentScale;
            }
            else if (sizedWidth is int width)
            {
                // Height is only ever set together with an explicit width.
                presented.Width = width;
                if (sizedHeight is int height)
                {
                    presented.Height = height;
                }
            }
            else
            {
                // Unsized images keep their natural size but are capped at the same 600-DIP width.
                presented.MaxWidth = 600;
            }

            return new InlineUIContainer(presented);
        }
        catch
        {
            // Decode errors and any other exception fall back to text instead of ending the
            // render.
            return new Run(displayAlt ?? image.Url ?? string.Empty);
        }
    }

    /// <summary>
    /// Divisor for percent sizes in RenderImage.
    /// </summary>
    private const int PercentScale = 100;

    /// <summary>
    /// Comments are shown with a bold "comment: " label and italic text in fixed colours that do
    /// not come from the style profile.
    /// </summary>
    private static Inline RenderComment(CommentInline comment)
    {
        var container = new Span { Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xF3, 0xB0)) };
        container.Inlines.Add(new Run("comment: ")
        {
            FontWeight = FontWeights.Bold,
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x6D, 0x00)),
        });
        container.Inlines.Add(new Run(comment.Content) { FontStyle = FontStyles.Italic });
        return container;
    }

    private static Inline RenderFootnoteReference(FootnoteLink link)
    {
        // Shows the footnote's order number in brackets as a small superscript, such as "[2]".
        return new Run($"[{link.Footnote!.Order}]")
        {
            BaselineAlignment = BaselineAlignment.Superscript,
            FontSize = 10,
        };
    }

    private static Inline RenderTaskListMarker(TaskList task)
    {
        // Checked and unchecked tasks become ballot-box characters followed by a space.
        return new Run(task.Checked ? "☑ " : "☐ ");
    }

    private Inline RenderCrossReference(CrossReferenceInline xref)
    {
        // An unresolved label is shown in red with its text, so broken references stand out.
        if (!_crossReferences.TryGetByLabel(xref.Label, out var entry))
        {
            return new Run("[unresolved: " + xref.Label + "]")
            {
                Foreground = Brushes.Red,
            };
        }

        // A resolved reference reads as label plus number, matching the caption shown on its
        // target.
        return new Run($"{_crossReferenceLabels.For(entry.Category)} {entry.Number}");
    }

    private Inline RenderMathInline(MathInline math)
    {
        // If rendering fails, the raw LaTeX is shown between dollar signs in red.
        var png = _mathRenderer.TryRender(math.Content, fontSizePx: InlineMathFontSize);
        if (png is null)
        {
            return new Run("$" + math.Content + "$")
            {
                Foreground = Brushes.Red,
            };
        }

        // Centred on the baseline so the formula lines up with the surrounding text.
        return new InlineUIContainer(CreateImageFromPng(png))
        {
            BaselineAlignment = BaselineAlignment.Center,
        };
    }

    private static Image CreateImageFromPng(byte[] pngBytes, double? maxWidth = null)
    {
        var bitmap = LoadBitmap(pngBytes);

        // The bitmap is rendered at 3x so it stays crisp at preview zoom; present it at its logical
        // (DIP) size so zooming scales it up rather than showing extra pixels unscaled.
        double displayWidth = bitmap.PixelWidth / 3.0;
        double displayHeight = bitmap.PixelHeight / 3.0;

        // Example: a formula 1500 px wide is 500 DIPs; with a 400 limit the shrink factor is 0.8,
        // giving width 400 and the height scaled by the same factor.
        if (maxWidth is double limit && displayWidth > limit)
        {
            var shrink = limit / displayWidth;
            displayWidth *= shrink;
            displayHeight *= shrink;
        }

        return new Image
        {
            Source = bitmap,
            Width = displayWidth,
            Height = displayHeight,
            Stretch = Stretch.Uniform,
        };
    }

    /// <summary>
    /// Lookup order is this render's dictionary, then the last render's; a hit from the last one is
    /// copied forward so it survives the next rotation, and only a miss decodes the PNG bytes.
    /// </summary>
    private BitmapImage GetOrDecodeBitmap(string cacheKey, byte[] pngBytes)
    {
        if (_generatedBitmaps.TryGetValue(cacheKey, out var cached) || _lastRenderGeneratedBitmaps.TryGetValue(cacheKey, out cached))
        {
            _generatedBitmaps[cacheKey] = cached;
            return cached;
        }

        var bitmap = LoadBitmap(pngBytes);

        _generatedBitmaps[cacheKey] = bitmap;

        return bitmap;
    }

    private void EvictStaleEntriesForPath(string resolvedPath)
    {
        // Decode entries are keyed "{path}|{stamp}" (see TryStatFile), so entries for any other
        // stamp of the same path can never match again; drop them from the decoded image cache.
        var prefix = resolvedPath + "|";

        // ToList snapshots the matching keys before removal; the comparison ignores case, as
        // Windows paths do.
        foreach (var staleKey in _decodedImageCache.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            _decodedImageCache.TryRemove(staleKey, out _);
        }
    }

    // Resolves a reference once per render: the absolute path for loading, and a disk-state stamp
    // appended to cache keys so changed bytes at an unchanged reference never serve a stale
    // decode/plot. A failed stat returns null instead of aborting the render.
    private static (string Path, string Stamp)? TryStatFile(string? url, string? baseDirectory)
    {
        // Null when LocalFileLoader cannot resolve the reference to a local path.
        var resolved = LocalFileLoader.ResolvePath(url, baseDirectory);
        if (resolved is null)
        {
            return null;
        }

        FileInfo info;
        try
        {
            info = new FileInfo(resolved);
        }
        catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
        {
            // A malformed path makes FileInfo throw, and such a path is treated as missing instead
            // of failing the render.
            return null;
        }

        if (!info.Exists)
        {
            return null;
        }

        // Stamp example: a file last written at tick T with 2048 bytes gives "path|T|2048";
        // writing the file changes T or the length, and with it every key built from the stamp.
        return (resolved, $"{resolved}|{info.LastWriteTimeUtc.Ticks}|{info.Length}");
    }

    private static BitmapImage LoadBitmap(byte[] pngBytes)
    {
        var bitmap = new BitmapImage();
        using (var stream = new MemoryStream(pngBytes))
        {
            bitmap.BeginInit();
            // OnLoad reads all bytes during EndInit, so the stream can be disposed right after.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
        }

        // Freezing makes the bitmap immutable and usable from any thread, which warming needs
        // because it decodes on the thread pool.
        bitmap.Freeze();
        return bitmap;
    }

    private static Uri? TryCreateUri(string? url)
    {
        // Returns null instead of throwing when the string is not a valid relative or absolute
        // URI.
        return Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri) ? uri : null;
    }
}
