/*
 * Turns Markdown text into the bytes of a .docx package. Build strips and interpolates front
 * matter, adds image-size annotations, parses with the given Markdig pipeline and indexes
 * cross-references, then walks the top-level blocks through RenderBlock. RenderBlock dispatches
 * each block to a builder that appends paragraphs, tables or picture drawings to the document
 * body. Builders share per-build state: the main part, numbering and footnotes parts that are
 * created only when first needed, counters for drawing and numbering ids, the style profile and
 * the cross-reference index. Pictures, whether loaded from disk or rendered from math, Mermaid or
 * chart sources, become image parts that inline drawings reference by relationship id. Every
 * builder that adds a part reads _mainPart, which is set only while Build runs, so Build is the
 * only entry point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Markdig;
using Markdig.Extensions.Alerts;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using FenbeTra.App.Markdown.Admonition;
using FenbeTra.App.Markdown.Chart;
using FenbeTra.App.Markdown.Csv;
using FenbeTra.App.Markdown.FrontMatter;
using FenbeTra.App.Markdown.ImageAlignment;
using FenbeTra.App.Markdown.ImageSize;
using FenbeTra.App.Markdown.Math;
using FenbeTra.App.Markdown.Mermaid;
using FenbeTra.App.Markdown.CrossReferences;
using FenbeTra.App.Rendering;
using FenbeTra.App.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Pictures = DocumentFormat.OpenXml.Drawing.Pictures;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace FenbeTra.App.Export;

/// <summary>
/// Renders the Markdig AST into a .docx in process via the Open XML SDK. Local images,
/// formulas, diagrams and charts are embedded as native DOCX image parts.
/// </summary>
public sealed partial class DocxRenderer
{
    // OpenXML's native unit: English Metric Unit (EMU). WPF measures pixels at 96 per inch,
    // so one CSS/screen pixel corresponds to exactly 914400 / 96 = 9525 EMU.
    private const long EmuPerPixel = 9525;

    // Cap for a natural-size image (no explicit width). Larger images can still be
    // set explicitly with {width=N%} or {width=Npx}.
    private const long MaxNaturalWidthEmu = 2540000;

    // Assumed text width of the page (6.5 in) that percentage-based image widths resolve against.
    private const long DocumentContentWidthEmu = 5943600;

    // Display math: capped so a very wide expression can't blow the page margins.
    private const long BlockMathMaxWidthEmu = 3810000;
    /// <summary>
    /// Font size handed to the math renderer for display formulas. The resulting bitmap is shrunk
    /// to a third of its pixel size and then capped by BlockMathMaxWidthEmu.
    /// </summary>
    private const double BlockMathFontSize = 16;

    // Inline math: sized to sit alongside body text inside its own run.
    private const double InlineMathFontSize = 12;

    // Mermaid diagrams are capped to this width.
    private const long MermaidMaxWidthEmu = 5080000; // 5.56 in

    // Charts are always placed at this width.
    private const long ChartWidthEmu = 5080000; // 5.56 in

    /// <summary>Uses a private, initially empty image cache.</summary>
    public DocxRenderer() : this(new BlockImageCache())
    {
    }

    /// <summary>
    /// Shares the given image cache, so formulas and diagrams the preview already
    /// rendered are reused.
    /// </summary>
    public DocxRenderer(BlockImageCache cache)
    {
        // Both renderers are built on the same cache instance, so the math and Mermaid lookups
        // draw on one shared store.
        _mathRenderer = new MathBitmapRenderer(cache);
        _mermaidRenderer = new MermaidBitmapRenderer(cache);
    }

    /// <summary>
    /// Renders LaTeX to PNG bytes, or null when the source cannot be rendered. Used for both inline
    /// and display math.
    /// </summary>
    private readonly MathBitmapRenderer _mathRenderer;
    /// <summary>
    /// Only reads cached diagrams and their sizes here; nothing in this class asks it to render a
    /// new diagram.
    /// </summary>
    private readonly MermaidBitmapRenderer _mermaidRenderer;
    /// <summary>
    /// Set at the start of the package block in Build and cleared afterwards. Every method that
    /// adds a part dereferences it, so calling them outside Build fails.
    /// </summary>
    private MainDocumentPart? _mainPart;
    /// <summary>
    /// Created lazily by EnsureNumberingPart on the first list, so documents without lists get no
    /// numbering part.
    /// </summary>
    private NumberingDefinitionsPart? _numberingPart;
    /// <summary>
    /// Created lazily by EnsureFootnotesPart on the first footnote definition or footnote
    /// reference, whichever is rendered first.
    /// </summary>
    private FootnotesPart? _footnotesPart;
    /// <summary>
    /// Directory that relative image, chart-data and CSV paths are resolved against; null leaves
    /// resolution to LocalFileLoader.
    /// </summary>
    private string? _baseDirectory;
    /// <summary>
    /// Separator used when parsing both csv fences and chart data files.
    /// </summary>
    private char _csvDelimiter = ',';
    private DocumentStyleProfile _style = DocumentStyleProfile.BuiltInDefault;
    private CrossReferenceIndex _crossReferences = CrossReferenceIndex.Empty;
    /// <summary>
    /// Unique id per drawing within one package. The same value goes into DocProperties and the
    /// picture's NonVisualDrawingProperties of that drawing.
    /// </summary>
    private uint _nextDrawingId = 1;

    // Bullet and numbered lists each share one abstract numbering definition; every
    // list gets its own numbering instance on top of it.
    private const int BulletAbstractNumId = 0;
    /// <summary>
    /// These two ids are the only abstract numbering definitions, written once by
    /// EnsureNumberingPart.
    /// </summary>
    private const int NumberedAbstractNumId = 1;
    /// <summary>
    /// Numbering instance ids start at 1 and grow by one per rendered list, so each list, including
    /// each nested list, gets its own instance.
    /// </summary>
    private int _nextNumId = 1;

    /// <summary>
    /// Returns the finished package as a byte array. The style defaults to the built-in profile
    /// when null, and csvDelimiter applies to csv fences and chart data alike.
    /// </summary>
    public byte[] Build(string markdownText, MarkdownPipeline pipeline, string? baseDirectory = null, DocumentStyleProfile? style = null, char csvDelimiter = ',')
    {
        // All per-document state is reset on every call, so one renderer instance can build
        // several documents in a row. Drawing ids and numbering ids then restart at 1 in each
        // package, and parts left by a build that threw are not reused.
        _numberingPart = null;
        _footnotesPart = null;
        // Stored for the whole build; every relative path in the document resolves against this
        // one directory.
        _baseDirectory = baseDirectory;
        _style = style ?? DocumentStyleProfile.BuiltInDefault;
        _csvDelimiter = csvDelimiter;
        _nextDrawingId = 1;
        _nextNumId = 1;
        // Front matter is split off first and its values are interpolated into the body before
        // image-size annotation, so the Markdig parser only ever sees the annotated body text.
        var (frontMatter, body) = FrontMatterParser.Extract(markdownText);
        var annotated = ImageSizeAnnotator.Annotate(FrontMatterInterpolator.Interpolate(body, frontMatter));
        var document = Markdig.Markdown.Parse(annotated, pipeline);
        // The index is built from the complete parse before any block is rendered, so a reference
        // can point to a label that appears later in the document, and captions can be numbered as
        // blocks are reached.
        _crossReferences = CrossReferenceIndex.Build(document);
        using var stream = new MemoryStream();
        // Disposing the package at the end of this block writes all parts into the memory stream;
        // the stream is read only after that, at the return.
        using (var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            // Parts created later (images, numbering, footnotes) are all attached to this main
            // part, so it must exist before the first block is rendered.
            _mainPart = package.AddMainDocumentPart();
            _mainPart.Document = new W.Document();
            var documentBody = _mainPart.Document.AppendChild(new W.Body());

            // Top-level blocks start at indent level 0; quotes, list items and nested lists raise
            // it as they recurse.
            foreach (var block in document)
                RenderBlock(documentBody, block, indentLevel: 0);

            // The numbering and footnotes parts are saved only when a list or footnote created
            // them during rendering.
            _mainPart.Document.Save();
            _numberingPart?.Numbering.Save();
            _footnotesPart?.Footnotes.Save();
        }

        // Cleared so that no part of a disposed package stays reachable from the renderer after
        // the build.
        _mainPart = null;
        _numberingPart = null;
        _footnotesPart = null;
        return stream.ToArray();
    }

    /// <summary>
    /// Central dispatcher, called for top-level blocks and recursively for the children of quotes,
    /// admonitions and list items. Case order matters: AlertBlock is tested before QuoteBlock
    /// because Markdig's AlertBlock derives from QuoteBlock, and the mermaid, chart and csv fences
    /// are tested before the general CodeBlock case, which would otherwise catch them.
    /// </summary>
    private void RenderBlock(W.Body body, Block block, int indentLevel)
    {
        // Checked before the switch, so the skip applies to every block type and at every nesting
        // depth.
        if (_crossReferences!.IsConsumed(block))
            return; // already consumed elsewhere

        switch (block)
        {
            case HeadingBlock heading:
                body.AppendChild(BuildHeadingParagraph(heading));
                break;

            case ParagraphBlock paragraphBlock:
                // A paragraph without an inline container skips the image test and goes to
                // BuildParagraph, whose run builder yields nothing for null, leaving an empty
                // paragraph.
                var singleImage = paragraphBlock.Inline is { } inline ? TryGetSoleImage(inline) : null;
                if (singleImage is not null)
                {
                    // The caption below the picture takes its text from the literal children of
                    // the image, i.e. its alt text.
                    body.AppendChild(BuildImageParagraph(singleImage, ImageCentering.ParagraphHasCenteredImage(paragraphBlock)));
                    AppendCaptionIfLabeled(body, paragraphBlock, ExtractText(singleImage));
                }
                else
                {
                    // indentLevel matters here for paragraphs inside quotes and list items; it
                    // becomes a left indentation of 360 twips per level.
                    body.AppendChild(BuildParagraph(paragraphBlock.Inline!, indentLevel));
                }
                break;

            case ListBlock list:
                RenderList(body, list, indentLevel);
                break;

            case Markdig.Extensions.Tables.Table table:
                // Tables get a caption only when the cross-reference index has an entry for them.
                body.AppendChild(BuildTable(table));
                AppendCaptionIfLabeled(body, table, null);
                break;

            case AlertBlock alert:
                RenderAdmonition(body, alert, indentLevel);
                break;

            case QuoteBlock quote:
                // A quote has no border or shading of its own; its child paragraphs are only
                // indented one level deeper, and headings inside it are not indented at all.
                foreach (var child in quote)
                    RenderBlock(body, child, indentLevel + 1);
                break;

            case ThematicBreakBlock:
                // A horizontal rule is written as an empty paragraph whose bottom border draws the
                // line. Border sizes in WordprocessingML are in eighths of a point, so 6 gives a
                // 0.75 pt line.
                body.AppendChild(new W.Paragraph(new OpenXmlElement[]
                {
                    new W.ParagraphProperties(new OpenXmlElement[]
                    {
                        new W.ParagraphBorders(new OpenXmlElement[]
                        {
                            new W.BottomBorder
                            {
                                Val = W.BorderValues.Single,
                                Size = 6,
                                Color = HexColor(_style!.Colors.DividerLine)
                            }
                        })
                    })
                }));
                break;

            case MathBlock mathBlock:
                // Display math gets its own centred paragraph, followed by a caption if the block
                // carries a label.
                body.AppendChild(BuildMathParagraph(mathBlock));
                AppendCaptionIfLabeled(body, mathBlock, null);
                break;

            case FencedCodeBlock { Info: "mermaid" } mermaid:
                body.AppendChild(BuildMermaidParagraph(mermaid));
                AppendCaptionIfLabeled(body, mermaid, null);
                break;

            case FencedCodeBlock { Info: "chart" } chart:
                body.AppendChild(BuildChartParagraph(chart));
                AppendCaptionIfLabeled(body, chart, null);
                break;

            case FencedCodeBlock { Info: "csv" } csv:
                // CSV tables are never captioned here, unlike Markdown tables.
                body.AppendChild(BuildCsvTable(csv));
                break;

            case CodeBlock code:
                body.AppendChild(BuildCodeParagraph(code));
                break;

            case FootnoteGroup footnoteGroup:
                // Footnote definitions produce nothing in the body; their content goes into the
                // footnotes part, where it is matched with references by order number.
                RegisterFootnotes(footnoteGroup);
                break;

            case LinkReferenceDefinitionGroup:
                break; // link reference definitions render nothing

            default:
                // Any block type without a case is not dropped silently: an italic paragraph
                // naming the Markdig block type is written in its place.
                body.AppendChild(BuildPlaceholderParagraph($"[{block.GetType().Name} - not yet supported in DOCX export]"));
                break;
        }
    }

    /// <summary>
    /// Writes the admonition kind as a bold heading line in the category's border colour, then
    /// renders the alert's children and restyles the paragraphs they produced. indentLevel is
    /// passed to the children unchanged, so content inside an admonition is not indented further.
    /// </summary>
    private void RenderAdmonition(W.Body body, AlertBlock alert, int indentLevel)
    {
        // The upper-cased kind serves both as the classification key and as the visible heading
        // text.
        var rawKind = alert.Kind.ToString().Trim().ToUpperInvariant();

        // Each admonition category has its own border/background colours in the style
        // profile; anything unclassified uses the Note colours.
        var (borderHex, backgroundHex, bodyFont) = AdmonitionClassifier.Classify(rawKind) switch
        {
            AdmonitionCategory.Tip => (_style!.Admonitions.Tip.Border, _style.Admonitions.Tip.Background, _style.Typography.BodyFontFamily),
            AdmonitionCategory.Important => (_style!.Admonitions.Important.Border, _style.Admonitions.Important.Background, _style.Typography.BodyFontFamily),
            AdmonitionCategory.Warning => (_style!.Admonitions.Warning.Border, _style.Admonitions.Warning.Background, _style.Typography.BodyFontFamily),
            AdmonitionCategory.Caution => (_style!.Admonitions.Caution.Border, _style.Admonitions.Caution.Background, _style.Typography.BodyFontFamily),
            _ => (_style!.Admonitions.Note.Border, _style.Admonitions.Note.Background, _style.Typography.BodyFontFamily),
        };
        // Both colours are stripped of any leading '#', as W.Color and W.Shading expect bare hex
        // digits.
        var border = HexColor(borderHex);
        var background = HexColor(backgroundHex);

        var headingParagraph = new W.Paragraph(new OpenXmlElement[]
        {
            BuildAdmonitionParagraphProperties(border, background),
            new W.Run(new OpenXmlElement[]
            {
                new W.RunProperties(new OpenXmlElement[]
                {
                    new W.RunFonts { Ascii = bodyFont, HighAnsi = bodyFont },
                    new W.Bold(),
                    new W.Color { Val = border },
                    new W.FontSize { Val = ((int)Math.Round(_style.Typography.BodyFontSizePt * 2f)).ToString(System.Globalization.CultureInfo.InvariantCulture) }
                }),
                new W.Text(rawKind)
            })
        });
        body.AppendChild(headingParagraph);

        // Render the alert's child blocks through the normal path, then give every
        // paragraph they produced the same left border and background shading as the
        // heading row above.
        var firstChildIndex = body.ChildElements.Count;
        // Children go through RenderBlock, so lists, tables, images and nested admonitions inside
        // an alert render exactly as they would outside it.
        foreach (var child in alert)
            RenderBlock(body, child, indentLevel);

        // ToList snapshots the new elements before they are edited. Only paragraphs are restyled,
        // so a table produced inside the alert keeps its own borders. Existing paragraph borders
        // are replaced, so a thematic break inside an alert loses its bottom line, and a nested
        // admonition's paragraphs end up in the outer colours because this pass runs after the
        // inner one.
        foreach (var paragraph in body.ChildElements.Skip(firstChildIndex).OfType<W.Paragraph>().ToList())
        {
            paragraph.ParagraphProperties ??= new W.ParagraphProperties();
            paragraph.ParagraphProperties.ParagraphBorders = new W.ParagraphBorders(new OpenXmlElement[]
            {
                new W.LeftBorder
                {
                    Val = W.BorderValues.Single,
                    Size = 24, // thick left border
                    Color = border
                }
            });
            paragraph.ParagraphProperties.Shading = new W.Shading
            {
                Val = W.ShadingPatternValues.Clear,
                Color = "auto",
                Fill = background
            };
        }
    }

    /// <summary>
    /// Shared by the heading row only; the child paragraphs get an equivalent border and shading
    /// set directly in RenderAdmonition. A size of 24 eighths of a point is a 3 pt border.
    /// </summary>
    private static W.ParagraphProperties BuildAdmonitionParagraphProperties(string borderColor, string backgroundColor) =>
        new()
        {
            ParagraphBorders = new W.ParagraphBorders(new OpenXmlElement[]
            {
                new W.LeftBorder
                {
                    Val = W.BorderValues.Single,
                    Size = 24, // thick left border
                    Color = borderColor
                }
            }),

            // Background paragraph shading.
            Shading = new W.Shading
            {
                Val = W.ShadingPatternValues.Clear,
                Color = "auto",
                Fill = backgroundColor
            }
        };

    // A paragraph consisting of nothing but one image gets its own image paragraph
    // instead of a text paragraph.
    private static LinkInline? TryGetSoleImage(ContainerInline inline)
    {
        // Returns null for an empty container as well as for one with two or more children, so
        // text next to an image, even a single literal after it, keeps the paragraph on the text
        // path.
        Inline? only = null;
        foreach (var child in inline)
        {
            if (only != null) return null; // more than one inline child
            only = child;
        }
        return only is LinkInline { IsImage: true } img ? img : null;
    }

    /// <summary>
    /// Builds a standalone picture paragraph, optionally centred. When TryLoadAndSizeImage fails,
    /// the image becomes an unformatted text run instead, so a missing file never stops the export.
    /// </summary>
    private W.Paragraph BuildImageParagraph(LinkInline image, bool centered)
    {
        if (!TryLoadAndSizeImage(image, out var bytes, out var resolvedPath, out var widthEmu, out var heightEmu))
        {
            // Fall back to the alt-text override, else the image URL, as plain text.
            var altOverride = ImageSizeAnnotator.TryExtractSize(image.Title).Title;
            // The text falls back first to the title override parsed from the image title, then to
            // the raw URL, then to an empty string.
            return new W.Paragraph(new OpenXmlElement[]
            {
                new W.Run(new OpenXmlElement[]
                {
                    new W.Text(altOverride ?? image.Url ?? "")
                })
            });
        }

        // The part's content type follows the file extension; anything unlisted, including an
        // unknown or missing extension, is stored as a PNG part.
        var partType = DetermineImagePartType(resolvedPath);
        var relationshipId = AddImagePart(bytes, partType);

        // Post-increment gives each drawing in the package a distinct id, starting at 1 for every
        // build.
        var drawingId = _nextDrawingId++;
        // The bare file name becomes the drawing's name in the document.
        var fileName = Path.GetFileName(resolvedPath);

        var paragraph = new W.Paragraph();
        if (centered)
        {
            paragraph.ParagraphProperties = new W.ParagraphProperties(new OpenXmlElement[]
            {
                new W.Justification { Val = W.JustificationValues.Center }
            });
        }

        // The drawing sits in a run like text, so it flows inline within the paragraph.
        paragraph.AppendChild(new W.Run(new OpenXmlElement[]
        {
            BuildImageDrawing(relationshipId, fileName, widthEmu, heightEmu, drawingId)
        }));
        return paragraph;
    }

    /// <summary>
    /// Loads an image's raw bytes, parses its {width/height} override, and resolves a
    /// concrete DOCX width/height in EMU. Shared by BuildImageParagraph (a standalone
    /// image block) and BuildInlineImageRun (an image inside prose).
    /// </summary>
    private bool TryLoadAndSizeImage(LinkInline image, out byte[] bytes, out string resolvedPath, out long widthEmu, out long heightEmu)
    {
        bytes = Array.Empty<byte>();
        resolvedPath = "";
        widthEmu = 0;
        heightEmu = 0;

        // Relative URLs are resolved against the document's base directory. The resolved path is
        // loaded with a null base because it is already complete. An unresolvable path, an
        // unreadable file or a zero-byte file all fail here.
        var path = LocalFileLoader.ResolvePath(image.Url, _baseDirectory);
        if (path is null
            || !LocalFileLoader.TryLoadBytes(path, null, out var loaded)
            || loaded.Length == 0)
            return false;

        // The size override comes from the link title, where ImageSizeAnnotator placed it during
        // Build.
        var (_, widthPx, heightPx, percent) = ImageSizeAnnotator.TryExtractSize(image.Title);
        long width, height;
        // Example: 50% gives 5943600 * 50 / 100 = 2971800 EMU wide; for an 800 x 400 px file the
        // height is 2971800 * 0.5 = 1485900 EMU. No cap applies, so a percentage above 100 can
        // exceed the text width.
        if (percent is { } pct)
        {
            // Percentage of the page text width; height keeps the aspect ratio.
            width = DocumentContentWidthEmu * pct / 100;
            var (pw, ph) = GetImagePixelSize(loaded);
            height = (long)(width * ((double)ph / pw));
        }
        else if (widthPx is { } cssW)
        {
            // Example: width=200px gives 200 * 9525 = 1905000 EMU. Explicit pixel sizes are not
            // capped.
            width = cssW * EmuPerPixel;
            if (heightPx is { } cssH)
            {
                // With both dimensions given, the file is never decoded, so the aspect ratio is
                // whatever the two numbers imply.
                height = cssH * EmuPerPixel;
            }
            else
            {
                var (pw, ph) = GetImagePixelSize(loaded);
                height = (long)(width * ((double)ph / pw));
            }
        }
        else
        {
            // Natural size, capped at MaxNaturalWidthEmu.
            var (pw, ph) = GetImagePixelSize(loaded);
            // Example: a 400 x 300 px file gives 3810000 x 2857500 EMU. That exceeds the 2540000
            // cap, so both sides are scaled by 2540000 / 3810000, giving roughly 2540000 x 1905000
            // EMU.
            width = pw * EmuPerPixel;
            height = ph * EmuPerPixel;
            if (width > MaxNaturalWidthEmu)
            {
                var scale = (double)MaxNaturalWidthEmu / width;
                width = (long)(width * scale);
                height = (long)(height * scale);
            }
        }

        // An image whose size could not be read (0 x 0) falls back to text too, unless both sizes
        // were given.
        if (width <= 0 || height <= 0)
            return false;

        // The outs are assigned only after every check has passed, so a failure never returns
        // half-filled results.
        bytes = loaded;
        resolvedPath = path;
        widthEmu = width;
        heightEmu = height;

        return true;
    }

    /// <summary>
    /// Builds the Run that shows an image inlined in prose as its own DOCX drawing,
    /// sized like a standalone image, and falls back to plain text when the image
    /// can't be loaded.
    /// </summary>
    private W.Run BuildInlineImageRun(LinkInline image, bool bold, bool italic, bool code)
    {
        // Same loading, sizing and fallback rules as BuildImageParagraph. Only the text fallback
        // carries the surrounding bold, italic and code formatting; the drawing run has no run
        // properties.
        if (!TryLoadAndSizeImage(image, out var bytes, out var resolvedPath, out var widthEmu, out var heightEmu))
        {
            // Fall back to the alt-text override, else the image URL, as plain text.
            var altOverride = ImageSizeAnnotator.TryExtractSize(image.Title).Title;
            return BuildRun(altOverride ?? image.Url ?? "", bold, italic, code);
        }

        // Each inline image adds its own part and drawing id, just like a standalone image.
        var partType = DetermineImagePartType(resolvedPath);
        var relationshipId = AddImagePart(bytes, partType);

        var drawingId = _nextDrawingId++;
        var fileName = Path.GetFileName(resolvedPath);

        return new W.Run(new OpenXmlElement[]
        {
            BuildImageDrawing(relationshipId, fileName, widthEmu, heightEmu, drawingId)
        });
    }

    /// <summary>
    /// Renders an inline math span as a small picture run inside the surrounding text's
    /// own paragraph, unlike display math (BuildMathParagraph), which gets its own paragraph.
    /// </summary>
    private W.Run BuildInlineMathRun(MathInline math)
    {
        // Rendered at the smaller inline font size. On failure the LaTeX source is shown in
        // italics inside the surrounding paragraph, rather than as a separate placeholder
        // paragraph.
        var png = _mathRenderer!.TryRender(math.Content, InlineMathFontSize);
        if (png is null)
            return new W.Run(new OpenXmlElement[]
            {
                new W.RunProperties(new OpenXmlElement[] { new W.Italic() }),
                new W.Text("[invalid LaTeX: " + math.Content + "]")
            });

        var (inlineWidth, inlineHeight) = GetImagePixelSize(png);
        // The bitmap's pixel size is divided by 3 before the 9525 EMU per pixel conversion. For
        // example, 300 px becomes 100 px, which is 952500 EMU. There is no width cap for
        // inline math.
        long widthEmu = (long)(inlineWidth / 3.0 * EmuPerPixel);
        long heightEmu = (long)(inlineHeight / 3.0 * EmuPerPixel);

        // Math bitmaps are always PNG parts, and every formula drawing is named "formula.png".
        var relId = AddImagePart(png, ImagePartType.Png);
        // Draws from the same counter as file images, so ids stay unique across all picture kinds.
        var drawingId = _nextDrawingId++;
        return new W.Run(new OpenXmlElement[]
        {
            BuildImageDrawing(relId, "formula.png", widthEmu, heightEmu, drawingId)
        });
    }

    /// <summary>
    /// Shared by display math, Mermaid and chart output: the PNG becomes its own part and the
    /// paragraph is always centred. When withFigureBackground is false the Shading property is
    /// null, so no shading element is written.
    /// </summary>
    private W.Paragraph BuildGeneratedImageParagraph(byte[] png, string name, long widthEmu, long heightEmu, bool withFigureBackground = true)
    {
        var relId = AddImagePart(png, ImagePartType.Png);
        var drawingId = _nextDrawingId++;

        var paragraph = new W.Paragraph(new OpenXmlElement[]
        {
            new W.ParagraphProperties
            {
                Justification = new W.Justification { Val = W.JustificationValues.Center },

                // Figure background behind generated diagrams and charts; display
                // math is placed without it.
                Shading = withFigureBackground
                    ? new W.Shading
                    {
                        Val = W.ShadingPatternValues.Clear,
                        Color = "auto",
                        Fill = HexColor(_style!.Colors.FigureBackground)
                    }
                    : null
            }
        });
        paragraph.AppendChild(new W.Run(new OpenXmlElement[]
        {
            BuildImageDrawing(relId, name, widthEmu, heightEmu, drawingId)
        }));
        return paragraph;
    }

    /// <summary>
    /// Only the extension is checked, not the file contents.
    /// </summary>
    private static PartTypeInfo DetermineImagePartType(string resolvedPath) =>
        Path.GetExtension(resolvedPath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => ImagePartType.Jpeg,
            ".gif" => ImagePartType.Gif,
            ".bmp" => ImagePartType.Bmp,
            ".tif" or ".tiff" => ImagePartType.Tiff,
            _ => ImagePartType.Png
        };

    /// <summary>
    /// Adds an image part to the document, feeds it the given bytes, and returns its
    /// relationship id. Shared by loaded image files and rendered PNGs.
    /// </summary>
    private string AddImagePart(byte[] imageBytes, PartTypeInfo partType)
    {
        // Every call adds a new part, even for bytes already embedded, so an image used twice is
        // stored twice in the package.
        var imagePart = _mainPart!.AddImagePart(partType);
        using (var partStream = new MemoryStream(imageBytes))
            imagePart.FeedData(partStream);
        // The returned id is what the drawing's Blip.Embed points at; without it the picture would
        // have no link to its data.
        return _mainPart.GetIdOfPart(imagePart);
    }

    /// <summary>
    /// Builds an inline (not floating) picture. The size is written twice, in DW.Extent for the
    /// layout box and in Transform2D for the shape itself, and both use the same EMU values. The
    /// GraphicFrameLocks flag asks Word to keep the aspect ratio when the picture is resized by
    /// hand.
    /// </summary>
    private static W.Drawing BuildImageDrawing(string relationshipId, string name, long widthEmu, long heightEmu, uint drawingId) =>
        new(new OpenXmlElement[]
        {
            new DW.Inline(new OpenXmlElement[]
            {
                new DW.Extent { Cx = widthEmu, Cy = heightEmu },
                new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DW.DocProperties { Id = drawingId, Name = name },
                new DW.NonVisualGraphicFrameDrawingProperties(new OpenXmlElement[]
                {
                    new Drawing.GraphicFrameLocks { NoChangeAspect = true }
                }),
                new Drawing.Graphic(new OpenXmlElement[]
                {
                    new Drawing.GraphicData(new OpenXmlElement[]
                    {
                        new Pictures.Picture(new OpenXmlElement[]
                        {
                            new Pictures.NonVisualPictureProperties(new OpenXmlElement[]
                            {
                                new Pictures.NonVisualDrawingProperties { Id = drawingId, Name = name },
                                new Pictures.NonVisualPictureDrawingProperties()
                            }),
                            new Pictures.BlipFill(new OpenXmlElement[]
                            {
                                new Drawing.Blip { Embed = relationshipId },
                                new Drawing.Stretch(new OpenXmlElement[] { new Drawing.FillRectangle() })
                            }),
                            new Pictures.ShapeProperties(new OpenXmlElement[]
                            {
                                new Drawing.Transform2D(new OpenXmlElement[]
                                {
                                    new Drawing.Offset { X = 0L, Y = 0L },
                                    new Drawing.Extents { Cx = widthEmu, Cy = heightEmu }
                                }),
                                new Drawing.PresetGeometry(new OpenXmlElement[] { new Drawing.AdjustValueList() })
                                {
                                    // A plain rectangle shape into which the picture is stretched
                                    // through FillRectangle.
                                    Preset = Drawing.ShapeTypeValues.Rectangle
                                }
                            })
                        })
                    })
                    {
                        // Namespace URI that marks the graphic data as a DrawingML picture.
                        Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
                    }
                })
            })
            {
                // Zero distances leave no extra gap between the inline picture and the surrounding
                // text.
                DistanceFromTop = 0,
                DistanceFromBottom = 0,
                DistanceFromLeft = 0,
                DistanceFromRight = 0
            }
        });

    /// <summary>
    /// Reads the native pixel size with SkiaSharp, which needs no WPF (so exports run in the
    /// tests); formats it cannot read, such as TIFF, go to WPF's decoder. A file neither can read,
    /// such as an SVG or a corrupt file, gives 0 x 0.
    /// </summary>
    private static (int Width, int Height) GetImagePixelSize(byte[] imageBytes)
    {
        // DecodeBounds reads only the header. A width above zero is taken as success; anything
        // else moves on to the WPF decoder.
        var info = SkiaSharp.SKBitmap.DecodeBounds(imageBytes);
        if (info.Width > 0)
            return (info.Width, info.Height);
        try
        {
            // Only I/O, unsupported-format and format errors are turned into 0 x 0; any other
            // exception from the decoder propagates to the caller and ends the build.
            return GetImagePixelSizeWithWpf(imageBytes);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FormatException)
        {
            return (0, 0);
        }
    }

    /// <summary>Decodes the image to read its native pixel size.</summary>
    private static (int Width, int Height) GetImagePixelSizeWithWpf(byte[] imageBytes)
    {
        using var stream = new MemoryStream(imageBytes);
        // OnLoad decodes eagerly, so the frame is usable even though the stream is disposed when
        // the method returns.
        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        // Only the first frame is read, so a multi-frame file such as a TIFF is sized by its first
        // page.
        var frame = decoder.Frames[0];
        return (frame.PixelWidth, frame.PixelHeight);
    }

    private W.Paragraph BuildMathParagraph(MathBlock math)
    {
        // An unrenderable formula becomes a separate italic placeholder paragraph showing the
        // source, not a picture.
        var png = _mathRenderer!.TryRender(math.Content, BlockMathFontSize);
        if (png is null)
        {
            return BuildPlaceholderParagraph("[invalid LaTeX: " + math.Content + "]");
        }

        // Example: a 1500 x 300 px bitmap becomes 500 x 100 px, i.e. 4762500 x 952500 EMU. That
        // exceeds 3810000, so both sides are scaled by 0.8 to 3810000 x 762000 EMU.
        var (mw, mh) = GetImagePixelSize(png);

        // The rendering is scaled down to a third of its pixel size, then the width
        // is capped so wide equations can't overflow the page.
        long widthEmu = (long)((mw / 3.0) * EmuPerPixel);
        long heightEmu = (long)((mh / 3.0) * EmuPerPixel);
        if (widthEmu > BlockMathMaxWidthEmu)
        {
            var scale = (double)BlockMathMaxWidthEmu / widthEmu;
            widthEmu = (long)(widthEmu * scale);
            heightEmu = (long)(heightEmu * scale);
        }

        // Display math is placed without the figure shading that diagrams and charts get.
        return BuildGeneratedImageParagraph(png, "formula.png", widthEmu, heightEmu, withFigureBackground: false);
    }

    /// <summary>
    /// Embeds the diagram the preview already rendered for this mermaid source; when
    /// none is cached yet, a placeholder asks to open the preview first.
    /// </summary>
    private W.Paragraph BuildMermaidParagraph(FencedCodeBlock fenced)
    {
        // The document's Mermaid theme is applied to the source before the lookup, so the cache
        // key is the themed source; an entry cached with a different theme does not match.
        var body = MermaidBlockOptions.ApplyDocumentTheme(fenced.Lines.ToString(), _style!.MermaidTheme);

        // The renderer is only asked for a cached PNG here; an uncached diagram produces a
        // placeholder and nothing is rendered during export.
        if (!_mermaidRenderer!.TryGetCached(body, out var png))
        {
            return BuildPlaceholderParagraph(
                "[mermaid diagram not yet rendered - open this document in FenbeTra's own preview first, then export]");
        }

        // The cached size is preferred. When none is stored, or it is not positive, the PNG's own
        // pixel size is used instead.
        if (!_mermaidRenderer.TryGetCachedSize(body, out var cachedWidth, out var cachedHeight) || cachedWidth <= 0 || cachedHeight <= 0)
        {
            var (mw, mh) = GetImagePixelSize(png);
            cachedWidth = mw;
            cachedHeight = mh;
        }

        // Cached size in pixels, then the block's own scale option, then the
        // page-width cap.
        double scale = MermaidBlockOptions.ParseScale(fenced.Arguments);
        // Example: a 600 px wide diagram with scale 1.5 gives 600 * 9525 * 1.5 = 8572500 EMU. That
        // exceeds 5080000, so both sides are scaled by about 0.59 down to the cap.
        long widthEmu = (long)(cachedWidth * EmuPerPixel * scale);
        long heightEmu = (long)(cachedHeight * EmuPerPixel * scale);
        if (widthEmu > MermaidMaxWidthEmu)
        {
            var adjust = (double)MermaidMaxWidthEmu / widthEmu;
            widthEmu = (long)(widthEmu * adjust);
            heightEmu = (long)(heightEmu * adjust);
        }

        return BuildGeneratedImageParagraph(png, "diagram.png", widthEmu, heightEmu, withFigureBackground: true);
    }

    private W.Paragraph BuildChartParagraph(FencedCodeBlock fenced)
    {
        // A null spec covers both unparsable and incomplete chart definitions; both give the same
        // placeholder.
        var spec = ChartSpecParser.Parse(fenced.Lines.ToString());
        if (spec is null)
        {
            return BuildPlaceholderParagraph("[chart: invalid or incomplete specification - requires type/x/y/data]");
        }

        // The data file is resolved against the base directory before loading, the same way as
        // image paths.
        var resolved = LocalFileLoader.ResolvePath(spec.DataPath, _baseDirectory);
        if (resolved is null || !LocalFileLoader.TryLoadBytes(resolved, null, out var bytes))
        {
            return BuildPlaceholderParagraph("[chart data file not found: " + spec.DataPath + "]");
        }

        // Chart data is decoded as UTF-8 and split with the same delimiter used for csv fences.
        var rows = CsvParser.Parse(System.Text.Encoding.UTF8.GetString(bytes), _csvDelimiter);
        // A null result means the named columns could not be plotted from the rows; the
        // placeholder lists the X column, the Y columns and the data path.
        var png = ChartBitmapRenderer.TryRender(spec, rows);
        if (png is null)
        {
            return BuildPlaceholderParagraph($"[chart: could not plot columns '{spec.XColumn}'/'{string.Join("', '", spec.YColumns)}' from {spec.DataPath}]");
        }

        // Example: an 800 x 500 px chart is placed at 5080000 EMU wide and 5080000 * 500 / 800 =
        // 3175000 EMU high, whatever its pixel size.
        var (cw, ch) = GetImagePixelSize(png);
        long widthEmu = ChartWidthEmu;
        long heightEmu = (long)(ChartWidthEmu * ((double)ch / cw));

        return BuildGeneratedImageParagraph(png, "chart.png", widthEmu, heightEmu, withFigureBackground: true);
    }

    /// <summary>
    /// The fence body is a file path, not inline data. The result is either a placeholder paragraph
    /// or a table, which is why the return type is the common OpenXmlElement base.
    /// </summary>
    private OpenXmlElement BuildCsvTable(FencedCodeBlock fenced)
    {
        var path = fenced.Lines.ToString().Trim();
        if (path.Length == 0)
        {
            return BuildPlaceholderParagraph("[csv: no file path given]");
        }

        // The raw path and the base directory are handed to the loader together, unlike the image
        // and chart paths, which are resolved first.
        if (!LocalFileLoader.TryLoadBytes(path, _baseDirectory, out var bytes))
        {
            return BuildPlaceholderParagraph("[csv file not found: " + path + "]");
        }

        var rows = CsvParser.Parse(System.Text.Encoding.UTF8.GetString(bytes), _csvDelimiter);
        if (rows.Count == 0)
        {
            return BuildPlaceholderParagraph("[csv file is empty: " + path + "]");
        }

        // The widest row sets the column count; shorter rows are padded with empty cells in the
        // loop below, so every row has the same number of cells.
        int columnCount = rows.Max(r => r.Count);
        var table = new W.Table();
        table.AppendChild(BuildTableBorders());
        table.AppendChild(BuildTableGrid(columnCount));

        bool first = true;
        foreach (var cells in rows)
        {
            var row = new W.TableRow();
            for (int i = 0; i < columnCount; i++)
            {
                var cellText = i < cells.Count ? cells[i] : string.Empty;
                var paragraph = new W.Paragraph(new OpenXmlElement[] { BuildCellParagraphProperties() });
                // Only the first row is bold and shaded as a header; every following row is plain.
                paragraph.AppendChild(BuildRun(cellText, bold: first, italic: false, code: false));
                var tableCell = new W.TableCell(new OpenXmlElement[] { paragraph });
                if (first)
                    tableCell.TableCellProperties = BuildHeaderCellShading();
                row.AppendChild(tableCell);
            }
            table.AppendChild(row);
            first = false;
        }
        return table;
    }

    private W.Paragraph BuildHeadingParagraph(HeadingBlock heading)
    {
        // Markdown levels outside 1 to 6 are clamped, so the paragraph always points at one of the
        // six built-in heading style ids.
        var styleId = "Heading" + Math.Clamp(heading.Level, 1, 6);
        var paragraph = new W.Paragraph(
            new OpenXmlElement[] { new W.ParagraphProperties(new OpenXmlElement[] { new W.ParagraphStyleId { Val = styleId } }) });

        // bold: true makes BuildRun pick the accent colour, but that colour is replaced just below
        // by the heading colour.
        foreach (var run in BuildPlainRuns(heading.Inline!, bold: true, italic: false, code: false))
        {
            // Heading font, colour and size are set explicitly on every run, on top of
            // the Heading{N} paragraph style.
            run.RunProperties ??= new W.RunProperties();
            run.RunProperties.RunFonts = new W.RunFonts { Ascii = _style.Typography.HeadingFontFamily, HighAnsi = _style.Typography.HeadingFontFamily };
            run.RunProperties.Color = new W.Color { Val = HexColor(_style.Colors.HeadingText) };
            // The per-level size in points is doubled because WordprocessingML font sizes are in
            // half-points; for example 16 pt is written as "32".
            run.RunProperties.FontSize = new W.FontSize { Val = ((int)Math.Round(_style.HeadingSizesPt.ForLevel(heading.Level) * 2.0)).ToString(System.Globalization.CultureInfo.InvariantCulture) };
            paragraph.AppendChild(run);
        }

        return paragraph;
    }

    /// <summary>
    /// Indentation is only written for nested content; at level 0 the paragraph gets no properties
    /// element at all.
    /// </summary>
    private W.Paragraph BuildParagraph(ContainerInline inline, int indentLevel)
    {
        var paragraph = new W.Paragraph();
        if (indentLevel > 0)
        {
            // 360 twips per level is a quarter inch, so level 2 gives 720 twips.
            paragraph.ParagraphProperties = new W.ParagraphProperties(new OpenXmlElement[]
            {
                new W.Indentation { Left = (360 * indentLevel).ToString() }
            });
        }
        foreach (var run in BuildRuns(inline, bold: false, italic: false, code: false))
            paragraph.AppendChild(run);
        return paragraph;
    }

    /// <summary>
    /// The whole code block becomes one shaded paragraph. Lines are split on '\n' and joined by
    /// line-break runs, so the shading stays continuous instead of splitting into one paragraph per
    /// line.
    /// </summary>
    private W.Paragraph BuildCodeParagraph(CodeBlock code)
    {
        var paragraph = new W.Paragraph
        {
            ParagraphProperties = new W.ParagraphProperties(new OpenXmlElement[]
            {
                new W.Shading
                {
                    Val = W.ShadingPatternValues.Clear,
                    Color = "auto",
                    Fill = HexColor(_style!.Colors.CodeBackground)
                }
            })
        };
        var codeFont = _style!.Typography.CodeFontFamily;
        var codeColor = HexColor(_style.Colors.CodeText);
        var lines = code.Lines.ToString().Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                paragraph.AppendChild(new W.Run(new OpenXmlElement[] { new W.Break() }));
            }
            paragraph.AppendChild(new W.Run(new OpenXmlElement[]
            {
                new W.RunProperties(new OpenXmlElement[]
                {
                    new W.RunFonts { Ascii = codeFont, HighAnsi = codeFont },
                    new W.Color { Val = codeColor },
                    new W.FontSize { Val = "20" } // 10pt
                }),
                new W.Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve }
            }));
        }
        return paragraph;
    }

    /// <summary>
    /// Writes "Prefix N" or "Prefix N: text" under a labeled block, as the HTML export does. Tables
    /// take their text from the index's table caption, other blocks from the alt-text fallback.
    /// </summary>
    private void AppendCaptionIfLabeled(W.Body body, Block owner, string? altTextFallback)
    {
        if (!_crossReferences.TryGetByOwner(owner, out var entry))
            return;

        var prefix = CrossReferenceLabels.Default.For(entry.Category);
        // Tables always take the index's caption, even when a fallback text was passed in.
        var text = entry.Category == CrossReferenceCategory.Table ? _crossReferences.GetTableCaption(owner) : altTextFallback;
        var caption = string.IsNullOrEmpty(text) ? $"{prefix} {entry.Number}" : $"{prefix} {entry.Number}: {text}";
        body.AppendChild(new W.Paragraph(new OpenXmlElement[]
        {
            new W.ParagraphProperties(new OpenXmlElement[] { new W.Justification { Val = W.JustificationValues.Center } }),
            new W.Run(new OpenXmlElement[]
            {
                new W.RunProperties(new OpenXmlElement[] { new W.Italic(), new W.Color { Val = HexColor(_style.Colors.CaptionText) } }),
                new W.Text(caption) { Space = SpaceProcessingModeValues.Preserve }
            })
        }));
    }

    /// <summary>
    /// Used for unsupported blocks and for every failure that replaces a whole block, so all these
    /// messages look the same: one italic run in a paragraph of its own.
    /// </summary>
    private static W.Paragraph BuildPlaceholderParagraph(string text)
    {
        return new W.Paragraph(new OpenXmlElement[]
        {
            new W.Run(new OpenXmlElement[]
            {
                new W.RunProperties(new OpenXmlElement[] { new W.Italic() }),
                new W.Text(text)
            })
        });
    }

    /// <summary>
    /// Each call allocates a fresh numbering instance, so every list, nested ones included, counts
    /// independently. Only the first block of an item is the numbered paragraph, and only if that
    /// block is a paragraph; an item starting with any other block shows no bullet or number.
    /// </summary>
    private void RenderList(W.Body body, ListBlock list, int indentLevel)
    {
        var numId = AllocateNumberingInstance(list.IsOrdered);
        // Deeper nesting stays on level 8 and shares its indentation.
        var level = Math.Min(indentLevel, 8); // the abstract numbering definitions only define 9 levels (0-8)
        foreach (var item in list)
        {
            // Non-item children are skipped without output.
            if (item is not ListItemBlock listItem)
                continue;
            var firstParagraph = true;
            foreach (var block in listItem)
            {
                // The numbered paragraph takes its indentation from the numbering level, not from
                // indentLevel. At level 0 that is 360 twips left with a 360 hanging indent,
                // placing the marker at the margin and the text at 360.
                if (block is ParagraphBlock para && firstParagraph)
                {
                    var runs = BuildRuns(para.Inline!, bold: false, italic: false, code: false);
                    var paragraph = new W.Paragraph(new OpenXmlElement[]
                    {
                        new W.ParagraphProperties(new OpenXmlElement[]
                        {
                            new W.NumberingProperties(new OpenXmlElement[]
                            {
                                new W.NumberingLevelReference { Val = level },
                                new W.NumberingId { Val = numId }
                            })
                        })
                    });
                    foreach (var run in runs)
                        paragraph.AppendChild(run);
                    body.AppendChild(paragraph);
                }
                else if (block is ListBlock nested)
                {
                    // A nested list raises the indent level, which selects the next numbering
                    // level within its own new instance.
                    RenderList(body, nested, indentLevel + 1);
                }
                else
                {
                    // Later blocks of the item are rendered one level deeper, so a second
                    // paragraph gets 360 twips more indentation than the item's own level.
                    RenderBlock(body, block, indentLevel + 1);
                }
                // Cleared after the first block of any kind, which is why only a leading paragraph
                // gets a number.
                firstParagraph = false;
            }
        }
    }

    private void EnsureNumberingPart()
    {
        if (_numberingPart is not null)
            return;
        // Both abstract definitions are written together when the first list appears, whichever
        // kind it is.
        _numberingPart = _mainPart!.AddNewPart<NumberingDefinitionsPart>();
        _numberingPart.Numbering = new W.Numbering(new OpenXmlElement[]
        {
            BuildAbstractNum(BulletAbstractNumId, ordered: false),
            BuildAbstractNum(NumberedAbstractNumId, ordered: true)
        });
    }

    /// <summary>
    /// Defines all nine levels (0 to 8), each indented a further 360 twips. In ordered lists each
    /// level's text shows only its own counter, so a second-level item reads "1." rather than
    /// "1.1.".
    /// </summary>
    private static W.AbstractNum BuildAbstractNum(int abstractNumId, bool ordered)
    {
        var abstractNum = new W.AbstractNum { AbstractNumberId = abstractNumId };
        for (int level = 0; level <= 8; level++)
        {
            var lvl = new W.Level(new OpenXmlElement[]
            {
                new W.StartNumberingValue { Val = 1 },
                new W.NumberingFormat
                {
                    Val = ordered ? W.NumberFormatValues.Decimal : W.NumberFormatValues.Bullet
                },
                new W.LevelText { Val = ordered ? $"%{level + 1}." : "•" },
                new W.LevelJustification { Val = W.LevelJustificationValues.Left },
                new W.PreviousParagraphProperties(new OpenXmlElement[]
                {
                    new W.Indentation { Left = ((level + 1) * 360).ToString(), Hanging = "360" }
                })
            })
            {
                LevelIndex = level
            };
            abstractNum.Append(lvl);
        }
        return abstractNum;
    }

    /// <summary>
    /// Must be called during Build, since it may create the numbering part under the current main
    /// part.
    /// </summary>
    private int AllocateNumberingInstance(bool ordered)
    {
        EnsureNumberingPart();
        var numId = _nextNumId++;
        // The instance is appended after the abstract definitions, which keeps all abstract
        // numbering entries ahead of the instances that refer to them.
        var numbering = _numberingPart!.Numbering;
        numbering.Append(new OpenXmlElement[]
        {
            new W.NumberingInstance(new OpenXmlElement[]
            {
                new W.AbstractNumId { Val = ordered ? NumberedAbstractNumId : BulletAbstractNumId }
            })
            {
                NumberID = numId
            }
        });
        return numId;
    }

    /// <summary>
    /// The first row and any row Markdig flags as a header are bold and shaded. Rows are not
    /// padded, so a row with fewer cells than the grid produces fewer table cells.
    /// </summary>
    private W.Table BuildTable(Markdig.Extensions.Tables.Table table)
    {
        var docTable = new W.Table();
        docTable.AppendChild(BuildTableBorders());

        // Grid columns split the fixed text width evenly (see BuildTableGrid).
        int columnCount = Math.Max(1, table.OfType<Markdig.Extensions.Tables.TableRow>()
            .Select(row => row.Count(cell => cell is Markdig.Extensions.Tables.TableCell))
            .DefaultIfEmpty(table.ColumnDefinitions.Count)
            .Max());
        docTable.AppendChild(BuildTableGrid(columnCount));

        bool first = true;
        foreach (var block in table)
        {
            if (block is not Markdig.Extensions.Tables.TableRow row)
                continue;
            var isHeader = first || row.IsHeader;
            var docRow = new W.TableRow();

            foreach (var cellBlock in row)
            {
                if (cellBlock is not Markdig.Extensions.Tables.TableCell cell)
                    continue;
                var docCell = new W.TableCell();
                if (isHeader)
                    docCell.TableCellProperties = BuildHeaderCellShading();

                var hasContent = false;
                // Only paragraph children of a cell are rendered; each becomes its own paragraph
                // inside the cell.
                foreach (var cellChild in cell)
                {
                    if (cellChild is ParagraphBlock para)
                    {
                        var paragraph = new W.Paragraph(new OpenXmlElement[] { BuildCellParagraphProperties() });
                        foreach (var run in BuildRuns(para.Inline!, bold: isHeader, italic: false, code: false))
                            paragraph.AppendChild(run);
                        docCell.AppendChild(paragraph);
                        hasContent = true;
                    }
                }
                if (!hasContent) // ensure every TableCell has at least one paragraph (schema requirement)
                    docCell.AppendChild(new W.Paragraph(new OpenXmlElement[] { BuildCellParagraphProperties() }));
                docRow.AppendChild(docCell);
            }
            docTable.AppendChild(docRow);
            first = false;
        }
        return docTable;
    }

    // No spacing above or below table cell content.
    private static W.ParagraphProperties BuildCellParagraphProperties() =>
        new(new OpenXmlElement[]
        {
            new W.SpacingBetweenLines { Before = "0", After = "0" }
        });

    /// <summary>
    /// Header shading shared by Markdown tables and CSV tables.
    /// </summary>
    private W.TableCellProperties BuildHeaderCellShading() =>
        new(new OpenXmlElement[]
        {
            new W.Shading
            {
                Val = W.ShadingPatternValues.Clear,
                Color = "auto",
                Fill = HexColor(_style!.Colors.TableHeaderBackground)
            }
        });

    /// <summary>
    /// Width type Pct is measured in fiftieths of a percent, so 5000 spans the full text width.
    /// Fixed layout makes Word use the grid widths instead of fitting columns to their content.
    /// Cell margins are 108 twips left and right and none above or below.
    /// </summary>
    private W.TableProperties BuildTableBorders()
    {
        var borderColor = HexColor(_style!.Colors.TableBorder);
        return new W.TableProperties(new OpenXmlElement[]
        {
            new W.TableWidth { Width = "5000", Type = W.TableWidthUnitValues.Pct },
            new W.TableBorders(new OpenXmlElement[]
            {
                new W.TopBorder { Val = W.BorderValues.Single, Size = 4, Color = borderColor },
                new W.LeftBorder { Val = W.BorderValues.Single, Size = 4, Color = borderColor },
                new W.BottomBorder { Val = W.BorderValues.Single, Size = 4, Color = borderColor },
                new W.RightBorder { Val = W.BorderValues.Single, Size = 4, Color = borderColor },
                new W.InsideHorizontalBorder { Val = W.BorderValues.Single, Size = 4, Color = borderColor },
                new W.InsideVerticalBorder { Val = W.BorderValues.Single, Size = 4, Color = borderColor }
            }),
            new W.TableLayout { Type = W.TableLayoutValues.Fixed },
            new W.TableCellMarginDefault(new OpenXmlElement[]
            {
                new W.TopMargin { Width = "0", Type = W.TableWidthUnitValues.Dxa },
                new W.LeftMargin { Width = "108", Type = W.TableWidthUnitValues.Dxa },
                new W.BottomMargin { Width = "0", Type = W.TableWidthUnitValues.Dxa },
                new W.RightMargin { Width = "108", Type = W.TableWidthUnitValues.Dxa }
            })
        });
    }

    private static W.TableGrid BuildTableGrid(int columnCount)
    {
        // 9350 twips is split evenly with integer division; for example 4 columns get 2337 twips
        // each and the remainder is dropped. Max(1, ...) avoids a division by zero when the count
        // is 0.
        int columnWidth = 9350 / Math.Max(1, columnCount);
        var grid = new W.TableGrid();
        for (int i = 0; i < columnCount; i++)
            grid.AppendChild(new W.GridColumn { Width = columnWidth.ToString() });
        return grid;
    }

    /// <summary>
    /// Every footnote in the group is written to the footnotes part under its Markdig order number,
    /// the same id that BuildFootnoteReferenceRun writes into the body, which is how Word pairs
    /// each reference with its text.
    /// </summary>
    private void RegisterFootnotes(FootnoteGroup group)
    {
        foreach (var item in group)
        {
            if (item is not Footnote footnote)
                continue;
            // Called per footnote, though it creates the part only once.
            EnsureFootnotesPart();

            // The footnote starts with its own reference mark, followed by its text.
            var runs = new OpenXmlElement[]
            {
                new W.Run(new OpenXmlElement[]
                {
                    new W.RunProperties(new OpenXmlElement[]
                    {
                        new W.RunStyle { Val = "FootnoteReference" },
                    }),
                    new W.FootnoteReferenceMark()
                })
            };

            var paragraph = new W.Paragraph(runs);
            // All paragraph blocks of one footnote are merged into this single paragraph; any
            // other block type inside a footnote is not written.
            foreach (var block in footnote)
            {
                if (block is ParagraphBlock para)
                {
                    foreach (var run in BuildRuns(para.Inline!, bold: false, italic: false, code: false))
                        paragraph.AppendChild(run);
                }
            }

            _footnotesPart!.Footnotes.AppendChild(new W.Footnote(new OpenXmlElement[] { paragraph }) { Id = footnote.Order });
        }
    }

    private void EnsureFootnotesPart()
    {
        if (_footnotesPart is not null)
            return;
        // The separator entries below are created together with the part, so they appear exactly
        // once however many footnotes follow.
        _footnotesPart = _mainPart!.AddNewPart<FootnotesPart>();

        // Footnote ids -1 and 0 are the separator and continuation-separator entries;
        // real footnotes use their own order number.
        _footnotesPart.Footnotes = new W.Footnotes(new OpenXmlElement[]
        {
            new W.Footnote(new OpenXmlElement[]
            {
                new W.Paragraph(new OpenXmlElement[]
                {
                    new W.Run(new OpenXmlElement[] { new W.SeparatorMark() })
                })
            }) { Id = -1, Type = W.FootnoteEndnoteValues.Separator },
            new W.Footnote(new OpenXmlElement[]
            {
                new W.Paragraph(new OpenXmlElement[]
                {
                    new W.Run(new OpenXmlElement[] { new W.ContinuationSeparatorMark() })
                })
            }) { Id = 0, Type = W.FootnoteEndnoteValues.ContinuationSeparator }
        });
    }

    /// <summary>
    /// Also ensures the footnotes part, so the part exists whether a reference or a definition is
    /// rendered first.
    /// </summary>
    private W.Run BuildFootnoteReferenceRun(FootnoteLink link)
    {
        EnsureFootnotesPart();
        return new W.Run(new OpenXmlElement[]
        {
            new W.RunProperties(new OpenXmlElement[]
            {
                new W.VerticalTextAlignment { Val = W.VerticalPositionValues.Superscript }
            }),
            new W.FootnoteReference { Id = link.Footnote!.Order }
        });
    }

    /// <summary>
    /// Translates inlines into runs recursively, passing bold, italic and code down to nested
    /// content. Being an iterator, its image parts and drawing ids are only created when the
    /// sequence is enumerated, which every caller does while Build is still running. Inline types
    /// without a case, including footnote back links, yield no run, so their content is left out.
    /// </summary>
    private IEnumerable<W.Run> BuildRuns(ContainerInline inline, bool bold, bool italic, bool code)
    {
        if (inline is null)
            yield break;

        foreach (var current in inline)
        {
            switch (current)
            {
                case LiteralInline literal:
                    yield return BuildRun(literal.Content.ToString(), bold, italic, code);
                    break;

                case LineBreakInline:
                    yield return new W.Run(new OpenXmlElement[] { new W.Break() });
                    break;

                case CodeInline codeInline:
                    yield return BuildRun(codeInline.Content, bold, italic, code: true);
                    break;

                case EmphasisInline emphasis:
                    // Two '*' or '_' delimiters switch on bold and one switches on italic, on top
                    // of what the outer emphasis already set; other delimiter characters pass
                    // their children through with the inherited flags.
                    var emphasisBold = bold || (emphasis.DelimiterCount == 2 && emphasis.DelimiterChar is '*' or '_');
                    var emphasisItalic = italic || (emphasis.DelimiterCount == 1 && emphasis.DelimiterChar is '*' or '_');
                    foreach (var r in BuildRuns(emphasis, emphasisBold, emphasisItalic, code))
                        yield return r;
                    break;

                case FootnoteLink { IsBackLink: false } footnoteRef:
                    // The footnote text itself lives in the footnotes part (RegisterFootnotes).
                    yield return BuildFootnoteReferenceRun(footnoteRef);
                    break;

                case CrossReferenceInline crossReference:
                    yield return BuildCrossReferenceRun(crossReference);
                    break;

                // Must stay ahead of the image case at 1180, which catches every LinkInline this
                // one leaves. Only the link's direct literal text is written; the URL is not kept
                // in the run.
                case LinkInline { IsImage: false } link:
                    // WithColor overrides the colour BuildRun chose, so link text keeps the link
                    // colour even when bold.
                    yield return WithColor(BuildRun(ExtractText(link), bold, italic, code), _style!.Colors.LinkText);
                    break;

                case AutolinkInline autolink:
                    yield return WithColor(BuildRun(autolink.Url, bold, italic, code), _style!.Colors.LinkText);
                    break;

                case LinkInline image:
                    // Images in prose become inline drawings sized the same way as standalone
                    // images.
                    yield return BuildInlineImageRun(image, bold, italic, code);
                    break;

                case MathInline math:
                    yield return BuildInlineMathRun(math);
                    break;

                case TaskList task:
                    // The checkbox state is written as a symbol followed by a space, ahead of the
                    // item's text.
                    yield return BuildRun(task.Checked ? "☑ " : "☐ ", bold, italic, code);
                    break;
            }
        }
    }

    // Like BuildRuns, but for headings: no footnotes, cross-references, images or math,
    // and links are written as plain text without the link colour.
    private IEnumerable<W.Run> BuildPlainRuns(ContainerInline inline, bool bold, bool italic, bool code)
    {
        if (inline is null)
            yield break;

        foreach (var current in inline)
        {
            switch (current)
            {
                case LiteralInline literal:
                    yield return BuildRun(literal.Content.ToString(), bold, italic, code);
                    break;

                case LineBreakInline:
                    yield return new W.Run(new OpenXmlElement[] { new W.Break() });
                    break;

                case CodeInline codeInline:
                    yield return BuildRun(codeInline.Content, bold, italic, code: true);
                    break;

                case EmphasisInline emphasis:
                    var emphasisBold = bold || (emphasis.DelimiterCount == 2 && emphasis.DelimiterChar is '*' or '_');
                    var emphasisItalic = italic || (emphasis.DelimiterCount == 1 && emphasis.DelimiterChar is '*' or '_');
                    // Recurses into BuildPlainRuns, so nested content keeps the heading
                    // restrictions.
                    foreach (var r in BuildPlainRuns(emphasis, emphasisBold, emphasisItalic, code))
                        yield return r;
                    break;

                case LinkInline { IsImage: false } link:
                    yield return BuildRun(ExtractText(link), bold, italic, code);
                    break;

                case AutolinkInline autolink:
                    yield return BuildRun(autolink.Url, bold, italic, code);
                    break;

                case TaskList task:
                    yield return BuildRun(task.Checked ? "☑ " : "☐ ", bold, italic, code);
                    break;
            }
        }
    }

    /// <summary>
    /// A resolved reference is written as the category prefix and number in the link colour; an
    /// unknown label is written as italic text naming it. The surrounding bold or italic formatting
    /// is not passed in.
    /// </summary>
    private W.Run BuildCrossReferenceRun(CrossReferenceInline xref)
    {
        if (_crossReferences!.TryGetByLabel(xref.Label, out var entry))
        {
            var prefix = CrossReferenceLabels.Default.For(entry.Category);
            return WithColor(BuildRun($"{prefix} {entry.Number}", bold: false, italic: false, code: false), _style!.Colors.LinkText);
        }

        return BuildRun("[unresolved: " + xref.Label + "]", bold: false, italic: true, code: false);
    }

    /// <summary>
    /// Relies on the run having RunProperties, which every run from BuildRun has.
    /// </summary>
    private static W.Run WithColor(W.Run run, string colorHex)
    {
        run.RunProperties!.Color = new W.Color { Val = HexColor(colorHex) };
        return run;
    }

    /// <summary>
    /// Only direct literal children are read, so text inside nested emphasis or code is skipped;
    /// for a link whose text is "**a** b", only " b" is returned.
    /// </summary>
    private static string ExtractText(ContainerInline inline)
    {
        var text = "";
        foreach (var child in inline)
        {
            if (child is LiteralInline literal)
                text += literal.Content.ToString();
        }
        return text;
    }

    /// <summary>
    /// Accepts a hex color with or without a leading '#' - W.Color.Val expects the
    /// bare hex digits only.
    /// </summary>
    private static string HexColor(string hex) => hex.TrimStart('#');

    private W.Run BuildRun(string text, bool bold, bool italic, bool code)
    {
        // Code runs use the code font, colour and a fixed 10 pt size. Other runs use the body font
        // and size, and bold runs use the accent colour instead of the body colour.
        var fontFamily = code ? _style!.Typography.CodeFontFamily : _style!.Typography.BodyFontFamily;
        var color = code ? _style.Colors.CodeText : bold ? _style.Colors.Accent : _style.Colors.BodyText;
        var sizePt = code ? 10.0f : _style.Typography.BodyFontSizePt;

        // Example: a body size of 11 pt becomes "22" half-points, and code is always "20".
        var props = new W.RunProperties(new OpenXmlElement[]
        {
            new W.RunFonts { Ascii = fontFamily, HighAnsi = fontFamily },
            new W.Color { Val = HexColor(color) },
            new W.FontSize { Val = ((int)Math.Round(sizePt * 2)).ToString(System.Globalization.CultureInfo.InvariantCulture) } // docx FontSize is in half-points
        });
        if (bold)
            props.Bold = new W.Bold();
        if (italic)
            props.Italic = new W.Italic();
        // Inline code gets the same background fill as code blocks, applied at run level.
        if (code)
            props.Shading = new W.Shading
            {
                Val = W.ShadingPatternValues.Clear,
                Color = "auto",
                Fill = HexColor(_style.Colors.CodeBackground)
            };

        // Preserve keeps leading and trailing spaces that Word would otherwise trim, such as the
        // space between two literal runs.
        return new W.Run(new OpenXmlElement[]
        {
            props,
            new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }
        });
    }
}
