using System.Globalization;
using Markdig;
using Markdig.Extensions.Alerts;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using FenbeTra.App.Markdown.Admonition;
using FenbeTra.App.Markdown.Chart;
using FenbeTra.App.Markdown.CrossReferences;
using FenbeTra.App.Markdown.Csv;
using FenbeTra.App.Markdown.FrontMatter;
using FenbeTra.App.Markdown.Html;
using FenbeTra.App.Markdown.ImageAlignment;
using FenbeTra.App.Markdown.ImageSize;
using FenbeTra.App.Markdown.Math;
using FenbeTra.App.Markdown.Mermaid;
using FenbeTra.App.Markdown.PageBreak;
using FenbeTra.App.Markdown.SyntaxHighlighting;
using FenbeTra.App.Rendering;
using FenbeTra.App.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Block = Markdig.Syntax.Block;
using PdfImage = QuestPDF.Infrastructure.Image;
using Table = Markdig.Extensions.Tables.Table;
using TableCell = Markdig.Extensions.Tables.TableCell;
using TableRow = Markdig.Extensions.Tables.TableRow;

namespace FenbeTra.App.Export;

/// <summary>
/// Renders the Markdig AST into a QuestPDF document for the PDF export, the print preview and the
/// headless <c>--export-pdf</c> command. It renders what <see cref="DocxRenderer"/> renders, with
/// the page setup's paper, margins, header and page numbers around it.
/// </summary>
public sealed class QuestPdfRenderer
{
    // QuestPDF measures in points. Sizes in the document are CSS/screen pixels at 96 per inch,
    // so one pixel is 72 / 96 = 0.75 pt; generated bitmaps are drawn at 3x, so a third of that.
    private const float PointsPerPixel = 0.75f;
    private const float PointsPerMillimetre = 72f / 25.4f;

    // The same caps as the DOCX export (its EMU values in points): natural-size images, display
    // math, Mermaid diagrams, and the fixed chart width.
    private const float MaxNaturalWidthPt = 200;
    private const float BlockMathMaxWidthPt = 300;
    private const float MermaidMaxWidthPt = 400;
    private const float ChartWidthPt = 400;
    private const double BlockMathFontSize = 16;
    private const double InlineMathFontSize = 12;

    // Inline and block code are always 10pt, whatever the body size is, as in the DOCX export.
    private const float CodeFontSizePt = 10;
    private const float HeaderFooterFontSizePt = 9;
    private const float HeaderFooterGapPt = 8;

    // Room kept free for the header and footer when a picture is fitted to the page height, so a
    // picture never asks for more than a page can give (which QuestPDF reports as a layout error).
    private const float HeaderFooterReservePt = 2 * (HeaderFooterFontSizePt * 2 + HeaderFooterGapPt);

    // Task-list boxes (☐ ☑) are not in the usual text fonts; this Windows font carries them.
    private const string SymbolFallbackFont = "Segoe UI Symbol";

    private const string MermaidNotRenderedText =
        "[mermaid diagram not yet rendered - open this document in FenbeTra's own preview first, then export]";

    /// <summary>
    /// Runs once per process before the first document. QuestPDF 2026.9 no longer reads installed
    /// fonts by default and fails a document whose font family or glyph is missing; the style
    /// profiles name installed fonts (Segoe UI, Consolas), so installed fonts are allowed, and a
    /// font or glyph that is missing falls back instead of failing the export.
    /// </summary>
    private static readonly Lazy<int> FontSetup = new(() =>
    {
        QuestPDF.Settings.UseSystemFonts = true;
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
        QuestPDF.Settings.ThrowOnMissingTextGlyphs = false;
        return BundledFonts.RegisterWithQuestPdf();
    });

    private readonly MathBitmapRenderer _mathRenderer;
    private readonly MermaidBitmapRenderer _mermaidRenderer;

    /// <summary>
    /// Shares the given image cache, so formulas and diagrams the preview already rendered are
    /// reused, as the DOCX export does.
    /// </summary>
    public QuestPdfRenderer(BlockImageCache cache)
    {
        _mathRenderer = new MathBitmapRenderer(cache);
        _mermaidRenderer = new MermaidBitmapRenderer(cache);
    }

    /// <summary>
    /// Prepares the text as the preview does and parses it off the calling thread. QuestPDF
    /// composes the pages only when the document is generated (and again for each generation: the
    /// preview's page images, then the saved file), so all per-document state lives in the
    /// <see cref="Composer"/> the returned document holds, and a later build cannot change it.
    /// </summary>
    public Task<Document> BuildAsync(string markdown, MarkdownPipeline pipeline, PageSetupSettings pageSetup, string? documentDirectory,
        DocumentStyleProfile styleProfile, DateTime lastWriteTime, char csvDelimiter) =>
        Task.Run(() =>
        {
            _ = FontSetup.Value;

            // Order matters, as in FlowDocumentRenderer: front matter is removed, its defines are
            // interpolated into the rest, and size annotation runs last so Markdig parses it.
            var (frontMatter, body) = FrontMatterParser.Extract(markdown);
            var annotated = ImageSizeAnnotator.Annotate(FrontMatterInterpolator.Interpolate(body, frontMatter));
            var document = Markdig.Markdown.Parse(annotated, pipeline);

            var headerText = ResolveHeaderText(pageSetup, frontMatter, document, lastWriteTime);
            var composer = new Composer(this, document, pageSetup, documentDirectory, styleProfile, csvDelimiter);
            return Document.Create(container => composer.Compose(container, headerText));
        });

    /// <summary>
    /// The header line for the page setup's mode. Title is the front matter's <c>title</c>; a
    /// document without one shows its first heading instead, as FirstHeading does.
    /// </summary>
    private static string ResolveHeaderText(PageSetupSettings pageSetup, IReadOnlyDictionary<string, string> frontMatter, MarkdownDocument document, DateTime lastWriteTime) =>
        pageSetup.HeaderTextMode switch
        {
            HeaderTextMode.Title => frontMatter.TryGetValue("title", out var title) && title.Length > 0 ? title : FirstHeadingText(document),
            HeaderTextMode.FirstHeading => FirstHeadingText(document),
            HeaderTextMode.LastEdited => "Last edited " + lastWriteTime.ToString("g", CultureInfo.CurrentCulture),
            HeaderTextMode.Custom => pageSetup.HeaderCustomText,
            HeaderTextMode.Date => DateTime.Now.ToString("d", CultureInfo.CurrentCulture),
            _ => "",
        };

    private static string FirstHeadingText(MarkdownDocument document) =>
        document.OfType<HeadingBlock>().FirstOrDefault()?.Inline is { } inline ? ExtractPlainText(inline) : "";

    /// <summary>Literal and code text of an inline tree, through emphasis and links.</summary>
    private static string ExtractPlainText(ContainerInline container)
    {
        var text = "";
        foreach (var child in container)
        {
            text += child switch
            {
                LiteralInline literal => literal.Content.ToString(),
                CodeInline code => code.Content,
                ContainerInline nested => ExtractPlainText(nested),
                _ => "",
            };
        }
        return text;
    }

    /// <summary>The emphasis a run inherits from its enclosing inlines.</summary>
    private readonly record struct RunStyle(bool Bold, bool Italic, bool Strike);

    /// <summary>
    /// One document's composition: the parsed text, the cross-reference index and the page
    /// geometry, walked into QuestPDF elements each time the document is generated.
    /// </summary>
    private sealed class Composer
    {
        private readonly QuestPdfRenderer _owner;
        private readonly MarkdownDocument _document;
        private readonly PageSetupSettings _pageSetup;
        private readonly string? _baseDirectory;
        private readonly DocumentStyleProfile _style;
        private readonly char _csvDelimiter;
        private readonly CrossReferenceIndex _crossReferences;
        private readonly PageSize _pageSize;
        private readonly float _contentWidthPt;
        private readonly float _contentHeightPt;

        public Composer(QuestPdfRenderer owner, MarkdownDocument document, PageSetupSettings pageSetup, string? baseDirectory, DocumentStyleProfile style, char csvDelimiter)
        {
            _owner = owner;
            _document = document;
            _pageSetup = pageSetup;
            _baseDirectory = baseDirectory;
            _style = style;
            _csvDelimiter = csvDelimiter;
            // The index is built over the whole document before any block renders: skipping,
            // captions and references to later blocks all consult it.
            _crossReferences = CrossReferenceIndex.Build(document);
            _pageSize = pageSetup.PaperSize switch
            {
                PaperSize.Letter => PageSizes.Letter,
                PaperSize.Legal => PageSizes.Legal,
                _ => PageSizes.A4,
            };
            // Percent widths resolve against, and pictures are fitted into, the real text area.
            _contentWidthPt = _pageSize.Width - Margin(GutterSide.Left) - Margin(GutterSide.Right);
            _contentHeightPt = _pageSize.Height - Margin(GutterSide.Top) - Margin(GutterSide.Bottom) - HeaderFooterReservePt;
        }

        /// <summary>A page margin in points, with the gutter added on its side.</summary>
        private float Margin(GutterSide side)
        {
            var millimetres = side switch
            {
                GutterSide.Left => _pageSetup.MarginLeftMm,
                GutterSide.Right => _pageSetup.MarginRightMm,
                GutterSide.Top => _pageSetup.MarginTopMm,
                _ => _pageSetup.MarginBottomMm,
            };
            if (_pageSetup.GutterSide == side)
                millimetres += _pageSetup.GutterMm;
            return (float)millimetres * PointsPerMillimetre;
        }

        public void Compose(IDocumentContainer container, string headerText)
        {
            container.Page(page =>
            {
                page.Size(_pageSize);
                page.MarginLeft(Margin(GutterSide.Left));
                page.MarginRight(Margin(GutterSide.Right));
                page.MarginTop(Margin(GutterSide.Top));
                page.MarginBottom(Margin(GutterSide.Bottom));
                page.PageColor(_style.Colors.PageBackground);
                page.DefaultTextStyle(s => s
                    .FontFamily(_style.Typography.BodyFontFamily, SymbolFallbackFont)
                    .FontSize(_style.Typography.BodyFontSizePt)
                    .FontColor(_style.Colors.BodyText));

                // An empty header text (no title, no heading, blank custom text) leaves no header.
                if (headerText.Length > 0)
                {
                    page.Header().PaddingBottom(HeaderFooterGapPt).Text(headerText)
                        .FontSize(HeaderFooterFontSizePt).FontColor(_style.Colors.CaptionText);
                }

                page.Footer().PaddingTop(HeaderFooterGapPt).AlignCenter().Text(text =>
                {
                    text.DefaultTextStyle(s => s.FontSize(HeaderFooterFontSizePt).FontColor(_style.Colors.CaptionText));
                    if (_pageSetup.PageNumberFormat == PageNumberFormat.NumberOnly)
                    {
                        text.CurrentPageNumber();
                        return;
                    }
                    text.Span("Page ");
                    text.CurrentPageNumber();
                    text.Span(" of ");
                    text.TotalPages();
                });

                page.Content().Column(column =>
                {
                    column.Spacing(6);
                    foreach (var block in _document)
                        RenderBlock(column, block);
                });
            });
        }

        private void RenderBlock(ColumnDescriptor column, Block block)
        {
            // Blocks the cross-reference index has marked as consumed (table captions) are
            // written with their owner, so nothing is emitted for them here.
            if (_crossReferences.IsConsumed(block))
                return;

            switch (block)
            {
                case HeadingBlock heading:
                    column.Item().PaddingTop(6).Text(text =>
                    {
                        text.DefaultTextStyle(s => s
                            .FontFamily(_style.Typography.HeadingFontFamily, SymbolFallbackFont)
                            .FontSize(_style.HeadingSizesPt.ForLevel(heading.Level))
                            .FontColor(_style.Colors.HeadingText)
                            .Bold());
                        AddPlainRuns(text, heading.Inline);
                    });
                    break;

                case ParagraphBlock paragraph:
                    // A paragraph whose only inline is an image becomes an image block, which can
                    // be centred and can take a figure caption.
                    var soleImage = paragraph.Inline is { } inline ? TryGetSoleImage(inline) : null;
                    if (soleImage is not null)
                    {
                        RenderImageBlock(column, soleImage, ImageCentering.ParagraphHasCenteredImage(paragraph));
                        AppendCaptionIfLabeled(column, paragraph, ExtractPlainText(soleImage));
                    }
                    else
                    {
                        column.Item().Text(text => AddRuns(text, paragraph.Inline, default));
                    }
                    break;

                case ListBlock list:
                    RenderList(column, list);
                    break;

                case Table table:
                    RenderTable(column, table);
                    AppendCaptionIfLabeled(column, table, null);
                    break;

                case AlertBlock alert:
                    RenderAdmonition(column, alert);
                    break;

                case QuoteBlock quote:
                    column.Item().BorderLeft(3).BorderColor(_style.Colors.QuoteBorder).PaddingLeft(10)
                        .DefaultTextStyle(s => s.FontColor(_style.Colors.QuoteText))
                        .Column(inner => RenderChildren(inner, quote));
                    break;

                case ThematicBreakBlock:
                    column.Item().PaddingVertical(4).LineHorizontal(0.75f).LineColor(_style.Colors.DividerLine);
                    break;

                case PageBreakBlock:
                    column.Item().PageBreak();
                    break;

                case MathBlock math:
                    RenderMathBlock(column, math);
                    AppendCaptionIfLabeled(column, math, null);
                    break;

                // The Info comparisons are exact and case-sensitive, as in the other renderers;
                // these cases stay above CodeBlock, which would otherwise catch every fence.
                case FencedCodeBlock { Info: "mermaid" } mermaid:
                    RenderMermaid(column, mermaid);
                    AppendCaptionIfLabeled(column, mermaid, null);
                    break;

                case FencedCodeBlock { Info: "chart" } chart:
                    RenderChart(column, chart);
                    AppendCaptionIfLabeled(column, chart, null);
                    break;

                case FencedCodeBlock { Info: "csv" } csv:
                    RenderCsvTable(column, csv);
                    break;

                case CodeBlock code:
                    RenderCode(column, code);
                    break;

                case FootnoteGroup footnotes:
                    RenderFootnotes(column, footnotes);
                    break;

                case HtmlBlock html:
                    // Raw HTML is never drawn as markup; its text is kept, as the preview does.
                    column.Item().Text(HtmlBlockText.StripTags(html.Lines.ToString()));
                    break;

                case LinkReferenceDefinitionGroup:
                    break; // link reference definitions render nothing

                default:
                    // An unhandled block type shows up as visible italic text rather than being
                    // dropped without notice.
                    AddPlaceholder(column, $"[{block.GetType().Name} - not yet supported in PDF export]");
                    break;
            }
        }

        private void RenderChildren(ColumnDescriptor column, ContainerBlock container)
        {
            column.Spacing(4);
            foreach (var child in container)
                RenderBlock(column, child);
        }

        private void RenderAdmonition(ColumnDescriptor column, AlertBlock alert)
        {
            // The normalised kind, for example "WARNING", classifies the block and is its heading.
            var kind = alert.Kind.ToString().Trim().ToUpperInvariant();
            var colors = AdmonitionClassifier.Classify(kind) switch
            {
                AdmonitionCategory.Tip => _style.Admonitions.Tip,
                AdmonitionCategory.Important => _style.Admonitions.Important,
                AdmonitionCategory.Warning => _style.Admonitions.Warning,
                AdmonitionCategory.Caution => _style.Admonitions.Caution,
                _ => _style.Admonitions.Note,
            };

            column.Item().BorderLeft(4).BorderColor(colors.Border).Background(colors.Background)
                .PaddingHorizontal(8).PaddingVertical(4).Column(inner =>
                {
                    inner.Item().Text(kind).Bold().FontColor(colors.Border);
                    RenderChildren(inner, alert);
                });
        }

        private void RenderList(ColumnDescriptor column, ListBlock list)
        {
            // An ordered list counts from its own first number; a bullet list uses one marker.
            var number = list.IsOrdered && int.TryParse(list.OrderedStart, out var start) ? start : 1;
            column.Item().Column(items =>
            {
                items.Spacing(2);
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    var marker = list.IsOrdered ? $"{number++}." : "•";
                    // The marker sits in its own narrow column, so the item's later paragraphs
                    // and nested lists line up under its text, one level deeper.
                    items.Item().Row(row =>
                    {
                        row.ConstantItem(18).Text(marker);
                        row.RelativeItem().Column(inner => RenderChildren(inner, item));
                    });
                }
            });
        }

        private void RenderTable(ColumnDescriptor column, Table table)
        {
            var rows = table.OfType<TableRow>().ToList();
            // The widest row sets the column count; DefaultIfEmpty covers a table without rows.
            var columnCount = Math.Max(1, rows.Select(row => row.OfType<TableCell>().Count())
                .DefaultIfEmpty(table.ColumnDefinitions.Count).Max());

            column.Item().Table(pdfTable =>
            {
                pdfTable.ColumnsDefinition(columns =>
                {
                    for (var i = 0; i < columnCount; i++)
                        columns.RelativeColumn();
                });

                var first = true;
                foreach (var row in rows)
                {
                    // The first row is always styled as a header, even when Markdig does not
                    // flag it as one.
                    var isHeader = first || row.IsHeader;
                    var cells = row.OfType<TableCell>().ToList();
                    for (var i = 0; i < columnCount; i++)
                    {
                        // Cells beyond the defined columns have no alignment and stay left.
                        var alignment = i < table.ColumnDefinitions.Count ? table.ColumnDefinitions[i].Alignment : null;
                        var cell = i < cells.Count ? cells[i] : null;
                        TableCellBox(pdfTable, isHeader).Text(text =>
                        {
                            if (alignment == TableColumnAlign.Center)
                                text.AlignCenter();
                            else if (alignment == TableColumnAlign.Right)
                                text.AlignRight();
                            // Only paragraphs in a cell are written, as in the other exports.
                            foreach (var paragraph in cell?.OfType<ParagraphBlock>() ?? [])
                                AddRuns(text, paragraph.Inline, new RunStyle(Bold: isHeader, Italic: false, Strike: false));
                        });
                    }
                    first = false;
                }
            });
        }

        /// <summary>
        /// The next cell of a table, bordered, with the header shading on header rows. Short rows
        /// are padded with empty cells, so QuestPDF's automatic placement keeps every row on its
        /// own line.
        /// </summary>
        private IContainer TableCellBox(TableDescriptor table, bool isHeader)
        {
            var cell = table.Cell().Border(0.5f).BorderColor(_style.Colors.TableBorder);
            if (isHeader)
                cell = cell.Background(_style.Colors.TableHeaderBackground);
            return cell.PaddingHorizontal(4).PaddingVertical(2);
        }

        private void RenderCsvTable(ColumnDescriptor column, FencedCodeBlock fenced)
        {
            var path = fenced.Lines.ToString().Trim();
            if (path.Length == 0)
            {
                AddPlaceholder(column, "[csv: no file path given]");
                return;
            }

            if (!LocalFileLoader.TryLoadBytes(path, _baseDirectory, out var bytes))
            {
                AddPlaceholder(column, "[csv file not found: " + path + "]");
                return;
            }

            var rows = CsvParser.Parse(System.Text.Encoding.UTF8.GetString(bytes), _csvDelimiter);
            if (rows.Count == 0)
            {
                AddPlaceholder(column, "[csv file is empty: " + path + "]");
                return;
            }

            // The widest row sets the column count; the first CSV row is always the header.
            var columnCount = rows.Max(r => r.Count);
            column.Item().Table(pdfTable =>
            {
                pdfTable.ColumnsDefinition(columns =>
                {
                    for (var i = 0; i < columnCount; i++)
                        columns.RelativeColumn();
                });

                var first = true;
                foreach (var cells in rows)
                {
                    for (var i = 0; i < columnCount; i++)
                    {
                        var span = TableCellBox(pdfTable, first).Text(i < cells.Count ? cells[i] : "");
                        if (first)
                            span.Bold().FontColor(_style.Colors.Accent);
                    }
                    first = false;
                }
            });
        }

        private void RenderCode(ColumnDescriptor column, CodeBlock code)
        {
            var codeText = code.Lines.ToString();
            var language = code is FencedCodeBlock fenced ? fenced.Info : null;
            // Null tokens mean an unknown or missing language: the code stays one plain run.
            var tokens = CodeTokenizer.Tokenize(codeText, language)
                ?? [new CodeToken(codeText, null, false, false)];

            column.Item().Background(_style.Colors.CodeBackground).Padding(6).Text(text =>
            {
                text.DefaultTextStyle(s => s
                    .FontFamily(_style.Typography.CodeFontFamily, SymbolFallbackFont)
                    .FontSize(CodeFontSizePt)
                    .FontColor(_style.Colors.CodeText));
                foreach (var token in tokens)
                {
                    var span = text.Span(token.Text);
                    if (token.ForegroundHex is not null)
                        span.FontColor(token.ForegroundHex);
                    if (token.Bold)
                        span.Bold();
                    if (token.Italic)
                        span.Italic();
                }
            });
        }

        private void RenderFootnotes(ColumnDescriptor column, FootnoteGroup group)
        {
            // Footnotes are collected where Markdig puts their group, at the end of the text,
            // under a rule and a heading as in the preview; each keeps its reference number.
            column.Item().PaddingTop(8).BorderTop(0.75f).BorderColor(_style.Colors.DividerLine).PaddingTop(6).Column(notes =>
            {
                notes.Spacing(2);
                notes.Item().Text("Footnotes").Bold().FontFamily(_style.Typography.HeadingFontFamily, SymbolFallbackFont).FontColor(_style.Colors.HeadingText);
                foreach (var footnote in group.OfType<Footnote>())
                {
                    notes.Item().Row(row =>
                    {
                        row.ConstantItem(18).Text($"{footnote.Order}.").Bold();
                        row.RelativeItem().Column(inner => RenderChildren(inner, footnote));
                    });
                }
            });
        }

        private void RenderImageBlock(ColumnDescriptor column, LinkInline image, bool centered)
        {
            if (!TryLoadAndSizeImage(image, out var bytes, out var widthPt, out var heightPt))
            {
                // Falls back to the alt-text override, else the image URL, as plain text.
                column.Item().Text(ImageSizeAnnotator.TryExtractSize(image.Title).Title ?? image.Url ?? "");
                return;
            }

            var item = column.Item();
            if (centered)
                item = item.AlignCenter();
            item.Width(widthPt).Height(heightPt).Image(bytes).FitUnproportionally();
        }

        /// <summary>
        /// Loads an image and resolves its size in points from the =W, =WxH or =N% annotation,
        /// as the DOCX export does, then fits it into the text area. Shared by image blocks and
        /// images inside prose; false when the file is missing or cannot be decoded.
        /// </summary>
        private bool TryLoadAndSizeImage(LinkInline image, out byte[] bytes, out float widthPt, out float heightPt)
        {
            bytes = [];
            widthPt = heightPt = 0;

            var path = LocalFileLoader.ResolvePath(image.Url, _baseDirectory);
            if (path is null || !LocalFileLoader.TryLoadBytes(path, null, out var loaded) || loaded.Length == 0
                || TryGetPixelSize(loaded) is not { } pixels)
                return false;

            var (_, width, height, percent) = ImageSizeAnnotator.TryExtractSize(image.Title);
            if (percent is { } pct)
            {
                // Percentage of the text width; the height keeps the aspect ratio.
                widthPt = _contentWidthPt * pct / 100f;
                heightPt = widthPt * pixels.Height / pixels.Width;
            }
            else if (width is { } explicitWidth)
            {
                widthPt = explicitWidth * PointsPerPixel;
                heightPt = height is { } explicitHeight ? explicitHeight * PointsPerPixel : widthPt * pixels.Height / pixels.Width;
            }
            else
            {
                // Natural size, capped at MaxNaturalWidthPt with the aspect ratio kept.
                widthPt = pixels.Width * PointsPerPixel;
                heightPt = pixels.Height * PointsPerPixel;
                FitInto(MaxNaturalWidthPt, float.MaxValue, ref widthPt, ref heightPt);
            }

            FitInto(_contentWidthPt, _contentHeightPt, ref widthPt, ref heightPt);
            bytes = loaded;
            return true;
        }

        /// <summary>The pixel size of an image QuestPDF can draw, or null when it cannot decode it.</summary>
        private static (int Width, int Height)? TryGetPixelSize(byte[] imageBytes)
        {
            try
            {
                using var decoded = PdfImage.FromBinaryData(imageBytes);
                return decoded.Size.Width > 0 && decoded.Size.Height > 0 ? (decoded.Size.Width, decoded.Size.Height) : null;
            }
            catch (Exception)
            {
                // QuestPDF throws on bytes that are no image it can decode: shown like a missing file.
                return null;
            }
        }

        /// <summary>Shrinks a size, keeping its aspect ratio, until it fits the given box.</summary>
        private static void FitInto(float maxWidth, float maxHeight, ref float width, ref float height)
        {
            var scale = Math.Min(1f, Math.Min(maxWidth / width, maxHeight / height));
            width *= scale;
            height *= scale;
        }

        private void RenderMathBlock(ColumnDescriptor column, MathBlock math)
        {
            var png = _owner._mathRenderer.TryRender(math.Content, BlockMathFontSize);
            if (png is null || TryGetPixelSize(png) is not { } pixels)
            {
                // The placeholder keeps the formula's source so it can be found and corrected.
                AddPlaceholder(column, "[invalid LaTeX: " + math.Content + "]");
                return;
            }

            var widthPt = pixels.Width / 3f * PointsPerPixel;
            var heightPt = pixels.Height / 3f * PointsPerPixel;
            FitInto(BlockMathMaxWidthPt, _contentHeightPt, ref widthPt, ref heightPt);
            column.Item().AlignCenter().Width(widthPt).Height(heightPt).Image(png).FitArea();
        }

        /// <summary>
        /// Embeds the diagram the preview already rendered for this source; when none is cached
        /// yet, the same note as the DOCX export asks to open the preview first.
        /// </summary>
        private void RenderMermaid(ColumnDescriptor column, FencedCodeBlock fenced)
        {
            // The theme is applied before the lookup, so the key matches what the preview rendered.
            var source = MermaidBlockOptions.ApplyDocumentTheme(fenced.Lines.ToString(), _style.MermaidTheme);
            if (!_owner._mermaidRenderer.TryGetCached(source, out var png) || png is null
                || TryGetPixelSize(png) is not { } pixels)
            {
                AddPlaceholder(column, MermaidNotRenderedText);
                return;
            }

            // The cached logical size wins; without a usable one, the PNG's own pixel size.
            if (!_owner._mermaidRenderer.TryGetCachedSize(source, out var width, out var height) || width <= 0 || height <= 0)
                (width, height) = (pixels.Width, pixels.Height);

            // Cached size in pixels, then the block's own scale option, then the width cap.
            var scale = MermaidBlockOptions.ParseScale(fenced.Arguments);
            var widthPt = (float)(width * scale) * PointsPerPixel;
            var heightPt = (float)(height * scale) * PointsPerPixel;
            FitInto(MermaidMaxWidthPt, _contentHeightPt, ref widthPt, ref heightPt);
            AddFigure(column, png, widthPt, heightPt);
        }

        private void RenderChart(ColumnDescriptor column, FencedCodeBlock fenced)
        {
            var spec = ChartSpecParser.Parse(fenced.Lines.ToString());
            if (spec is null)
            {
                AddPlaceholder(column, "[chart: invalid or incomplete specification - requires type/x/y/data]");
                return;
            }

            var resolved = LocalFileLoader.ResolvePath(spec.DataPath, _baseDirectory);
            if (resolved is null || !LocalFileLoader.TryLoadBytes(resolved, null, out var bytes))
            {
                AddPlaceholder(column, "[chart data file not found: " + spec.DataPath + "]");
                return;
            }

            // Chart data is decoded as UTF-8 and split with the same delimiter as CSV tables.
            var rows = CsvParser.Parse(System.Text.Encoding.UTF8.GetString(bytes), _csvDelimiter);
            var png = ChartBitmapRenderer.TryRender(spec, rows);
            if (png is null || TryGetPixelSize(png) is not { } pixels)
            {
                AddPlaceholder(column, $"[chart: could not plot columns '{spec.XColumn}'/'{string.Join("', '", spec.YColumns)}' from {spec.DataPath}]");
                return;
            }

            // Charts always get the same width, whatever their resolution.
            var widthPt = ChartWidthPt;
            var heightPt = ChartWidthPt * pixels.Height / pixels.Width;
            FitInto(_contentWidthPt, _contentHeightPt, ref widthPt, ref heightPt);
            AddFigure(column, png, widthPt, heightPt);
        }

        /// <summary>A generated diagram or chart: centred on the figure background.</summary>
        private void AddFigure(ColumnDescriptor column, byte[] png, float widthPt, float heightPt) =>
            column.Item().AlignCenter().Background(_style.Colors.FigureBackground).Padding(4)
                .Width(widthPt).Height(heightPt).Image(png).FitArea();

        /// <summary>
        /// Writes "Prefix N" or "Prefix N: text" under a labeled block, as the DOCX export does.
        /// Tables take their text from the index's table caption, other blocks from the alt text.
        /// </summary>
        private void AppendCaptionIfLabeled(ColumnDescriptor column, Block owner, string? altTextFallback)
        {
            if (!_crossReferences.TryGetByOwner(owner, out var entry))
                return;

            var prefix = CrossReferenceLabels.Default.For(entry.Category);
            var text = entry.Category == CrossReferenceCategory.Table ? _crossReferences.GetTableCaption(owner) : altTextFallback;
            var caption = string.IsNullOrEmpty(text) ? $"{prefix} {entry.Number}" : $"{prefix} {entry.Number}: {text}";
            column.Item().AlignCenter().Text(caption).Italic().FontColor(_style.Colors.CaptionText);
        }

        private static void AddPlaceholder(ColumnDescriptor column, string text) =>
            column.Item().Text(text).Italic();

        // A paragraph consisting of nothing but one image gets an image block of its own.
        private static LinkInline? TryGetSoleImage(ContainerInline inline) =>
            inline.FirstChild is LinkInline { IsImage: true } image && image.NextSibling is null ? image : null;

        private void AddRuns(TextDescriptor text, ContainerInline? inline, RunStyle style)
        {
            if (inline is null)
                return;

            foreach (var current in inline)
            {
                switch (current)
                {
                    case LiteralInline literal:
                        Styled(text.Span(literal.Content.ToString()), style);
                        break;

                    case LineBreakInline:
                        text.Span("\n");
                        break;

                    case HtmlEntityInline entity:
                        Styled(text.Span(entity.Transcoded.ToString()), style);
                        break;

                    case CodeInline code:
                        AddCodeRun(text, code.Content);
                        break;

                    case EmphasisInline emphasis:
                        AddRuns(text, emphasis, Emphasised(style, emphasis));
                        break;

                    case FootnoteLink { IsBackLink: false } footnote:
                        // The reference mark is the footnote's number, as in the footnote list.
                        text.Span(footnote.Footnote!.Order.ToString(CultureInfo.InvariantCulture)).Superscript();
                        break;

                    case CrossReferenceInline crossReference:
                        AddCrossReference(text, crossReference);
                        break;

                    case LinkInline { IsImage: false } link:
                        AddLink(text, ExtractPlainText(link), link.Url, style);
                        break;

                    case AutolinkInline autolink:
                        AddLink(text, autolink.Url, autolink.IsEmail ? "mailto:" + autolink.Url : autolink.Url, style);
                        break;

                    case LinkInline image:
                        AddInlineImage(text, image, style);
                        break;

                    case MathInline math:
                        AddInlineMath(text, math);
                        break;

                    case TaskList task:
                        Styled(text.Span(task.Checked ? "☑ " : "☐ "), style);
                        break;

                    // Comments (%%...%%) and anything else without text of its own are left out.
                }
            }
        }

        // Like AddRuns, but for headings: no footnotes, cross-references, images or math, and
        // links are written as plain text in the heading's colour, as in the DOCX export.
        private void AddPlainRuns(TextDescriptor text, ContainerInline? inline)
        {
            if (inline is null)
                return;

            foreach (var current in inline)
            {
                switch (current)
                {
                    case LiteralInline literal:
                        text.Span(literal.Content.ToString());
                        break;
                    case LineBreakInline:
                        text.Span("\n");
                        break;
                    case HtmlEntityInline entity:
                        text.Span(entity.Transcoded.ToString());
                        break;
                    case CodeInline code:
                        AddCodeRun(text, code.Content);
                        break;
                    case EmphasisInline emphasis:
                        AddPlainRuns(text, emphasis);
                        break;
                    case LinkInline { IsImage: false } link:
                        text.Span(ExtractPlainText(link));
                        break;
                    case AutolinkInline autolink:
                        text.Span(autolink.Url);
                        break;
                    case TaskList task:
                        text.Span(task.Checked ? "☑ " : "☐ ");
                        break;
                }
            }
        }

        /// <summary>
        /// Two '*' or '_' delimiters mean bold and one means italic; "~~" strikes through. Any
        /// other delimiter passes the inherited style through unchanged.
        /// </summary>
        private static RunStyle Emphasised(RunStyle style, EmphasisInline emphasis) => emphasis switch
        {
            { DelimiterChar: '*' or '_', DelimiterCount: 2 } => style with { Bold = true },
            { DelimiterChar: '*' or '_', DelimiterCount: 1 } => style with { Italic = true },
            { DelimiterChar: '~', DelimiterCount: 2 } => style with { Strike = true },
            _ => style,
        };

        private void Styled(TextSpanDescriptor span, RunStyle style)
        {
            // Bold text uses the accent colour rather than the body colour, as in the DOCX export.
            if (style.Bold)
                span.Bold().FontColor(_style.Colors.Accent);
            if (style.Italic)
                span.Italic();
            if (style.Strike)
                span.Strikethrough();
        }

        private void AddCodeRun(TextDescriptor text, string content) =>
            text.Span(content)
                .FontFamily(_style.Typography.CodeFontFamily, SymbolFallbackFont)
                .FontSize(CodeFontSizePt)
                .FontColor(_style.Colors.CodeText)
                .BackgroundColor(_style.Colors.CodeBackground);

        private void AddLink(TextDescriptor text, string linkText, string? url, RunStyle style)
        {
            // A link without a target still shows its text in the link colour.
            var span = string.IsNullOrEmpty(url) ? text.Span(linkText) : text.Hyperlink(linkText, url);
            Styled(span, style);
            span.FontColor(_style.Colors.LinkText);
        }

        private void AddCrossReference(TextDescriptor text, CrossReferenceInline crossReference)
        {
            // An unknown label stays visible as italic "[unresolved: ...]" text.
            if (_crossReferences.TryGetByLabel(crossReference.Label, out var entry))
                text.Span($"{CrossReferenceLabels.Default.For(entry.Category)} {entry.Number}").FontColor(_style.Colors.LinkText);
            else
                text.Span("[unresolved: " + crossReference.Label + "]").Italic();
        }

        private void AddInlineImage(TextDescriptor text, LinkInline image, RunStyle style)
        {
            if (!TryLoadAndSizeImage(image, out var bytes, out var widthPt, out var heightPt))
            {
                // The fallback text keeps the surrounding emphasis, so it reads as part of the sentence.
                Styled(text.Span(ImageSizeAnnotator.TryExtractSize(image.Title).Title ?? image.Url ?? ""), style);
                return;
            }

            text.Element().Width(widthPt).Height(heightPt).Image(bytes).FitUnproportionally();
        }

        private void AddInlineMath(TextDescriptor text, MathInline math)
        {
            var png = _owner._mathRenderer.TryRender(math.Content, InlineMathFontSize);
            // A formula that cannot be rendered stays inline as italic source text, so the
            // surrounding sentence is not split.
            if (png is null || TryGetPixelSize(png) is not { } pixels)
            {
                text.Span("[invalid LaTeX: " + math.Content + "]").Italic();
                return;
            }

            var widthPt = pixels.Width / 3f * PointsPerPixel;
            var heightPt = pixels.Height / 3f * PointsPerPixel;
            FitInto(_contentWidthPt, _contentHeightPt, ref widthPt, ref heightPt);
            text.Element().Width(widthPt).Height(heightPt).Image(png).FitArea();
        }
    }
}
