/*
 * Renders Markdown to a PDF with QuestPdfRenderer, then parses the bytes with PdfPig to check page
 * count, page text, page size and where letters and images land. Each test renders over a fresh
 * temporary folder that serves as the base folder for relative image addresses. Page setup varies
 * per test, and the style profile stays the built-in default. The last two tests cover how the
 * command line for PDF export is read.
 */
using FenbeTra.App;
using FenbeTra.App.Export;
using FenbeTra.App.Markdown;
using FenbeTra.App.Rendering;
using FenbeTra.App.Services;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;
using UglyToad.PdfPig;
using Xunit;

namespace FenbeTra.Tests;

// Theory data names the enum members: xunit does not discover theories whose data holds an enum of
// the app assembly here.
public sealed class PdfExportTests : IDisposable
{
    /// <summary>
    /// Passed to BuildAsync as the document folder, so "picture.png" and "missing.png" resolve
    /// inside it.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("fenbetra-pdf-").FullName;

    // QuestPDF's own library setting; App sets it in its constructor before any document.
    static PdfExportTests() => QuestPDF.Settings.License = LicenseType.Community;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// A new BlockImageCache per render keeps images from carrying over between tests; ',' is the
    /// CSV delimiter given to the renderer.
    /// </summary>
    private async Task<PdfDocument> RenderAsync(string markdown, PageSetupSettings? pageSetup = null, DateTime lastWriteTime = default)
    {
        var document = await new QuestPdfRenderer(new BlockImageCache()).BuildAsync(markdown, new MarkdownPipelineFactory().Pipeline,
            pageSetup ?? new PageSetupSettings(), _directory, DocumentStyleProfile.BuiltInDefault, lastWriteTime, ',');
        // GeneratePdf gives the PDF bytes, and PdfPig opens them so the pages can be read back as
        // text.
        return PdfDocument.Open(document.GeneratePdf());
    }

    [Fact]
    public async Task BuildsAPageForEachPageBreakWithTheHeadingText()
    {
        // Heading, list, table and code block all sit before the page break, and the break alone
        // makes the second page.
        const string markdown = """
            # Quarterly report

            - first point
            - second point

            | Name | Value |
            |:-----|------:|
            | a    | 1     |

            ```csharp
            var total = 42;
            ```

            \pagebreak

            The second page.
            """;

        using var pdf = await RenderAsync(markdown);

        Assert.Equal(2, pdf.NumberOfPages);
        Assert.Contains("Quarterly report", pdf.GetPage(1).Text);
        Assert.Contains("The second page.", pdf.GetPage(2).Text);
    }

    [Theory]
    [InlineData(nameof(HeaderTextMode.Title))]
    [InlineData(nameof(HeaderTextMode.FirstHeading))]
    [InlineData(nameof(HeaderTextMode.LastEdited))]
    [InlineData(nameof(HeaderTextMode.Custom))]
    [InlineData(nameof(HeaderTextMode.Date))]
    public async Task HeaderShowsTheTextOfItsMode(string modeName)
    {
        var mode = Enum.Parse<HeaderTextMode>(modeName);
        var lastWriteTime = new DateTime(2024, 5, 6, 7, 8, 0);
        // Title comes from the front matter, LastEdited formats the passed time with "g", and Date
        // is today's date formatted with "d" in the current culture.
        var expected = mode switch
        {
            HeaderTextMode.Title => "Front title",
            // The heading is in the body as well, so the header makes it appear twice.
            HeaderTextMode.FirstHeading => "Body heading",
            HeaderTextMode.LastEdited => "Last edited " + lastWriteTime.ToString("g"),
            HeaderTextMode.Custom => "Custom words",
            _ => DateTime.Now.ToString("d"),
        };

        // The custom text is set for every mode, but only the Custom case expects to find it.
        using var pdf = await RenderAsync("---\ntitle: Front title\n---\n## Body heading\n\nText.",
            new PageSetupSettings { HeaderTextMode = mode, HeaderCustomText = "Custom words" }, lastWriteTime);

        var text = pdf.GetPage(1).Text;
        // Splitting on the expected text gives one more part than there are occurrences, so "x A y
        // A" split on "A" gives 3 parts, meaning 2 occurrences: header plus body for FirstHeading.
        Assert.Equal(mode == HeaderTextMode.FirstHeading ? 2 : 1, text.Split(expected).Length - 1);
        // The front matter block must not show up as body text.
        Assert.DoesNotContain("title:", text);
    }

    [Theory]
    [InlineData(nameof(PageNumberFormat.Text), "Page 2 of 2")]
    [InlineData(nameof(PageNumberFormat.NumberOnly), "2")]
    public async Task FooterNumbersPagesByFormat(string formatName, string expected)
    {
        var format = Enum.Parse<PageNumberFormat>(formatName);
        // The page break gives two pages, so page 2's footer reads either "Page 2 of 2" or just
        // "2".
        using var pdf = await RenderAsync("First\n\n\\pagebreak\n\nSecond", new PageSetupSettings { PageNumberFormat = format });

        var text = pdf.GetPage(2).Text;
        Assert.Contains(expected, text);
        Assert.Equal(format == PageNumberFormat.Text, text.Contains("Page "));
    }

    [Theory]
    [InlineData(nameof(PaperSize.A4), 595, 842)]
    [InlineData(nameof(PaperSize.Letter), 612, 792)]
    [InlineData(nameof(PaperSize.Legal), 612, 1008)]
    public async Task PageHasThePaperSize(string paperSize, int width, int height)
    {
        // The expected sizes are in points: A4 210 x 297 mm is about 595.3 x 841.9 pt, Letter 8.5
        // x 11 in is 612 x 792, and Legal 8.5 x 14 in is 612 x 1008.
        using var pdf = await RenderAsync("Text", new PageSetupSettings { PaperSize = Enum.Parse<PaperSize>(paperSize) });

        var page = pdf.GetPage(1);
        Assert.Equal(width, (int)Math.Round(page.Width));
        Assert.Equal(height, (int)Math.Round(page.Height));
    }

    [Theory]
    [InlineData(nameof(GutterSide.Left), 30)]
    [InlineData(nameof(GutterSide.Right), 20)]
    public async Task GutterWidensTheMarginOnItsSide(string side, double leftMarginMm)
    {
        // A 10 mm gutter on the left makes the left margin 30 mm, so the base margin is 20 mm, and
        // a right gutter leaves the left at 20 mm. Custom mode with no custom text is meant to
        // keep header letters from coming before the body's 'T'.
        using var pdf = await RenderAsync("Text", new PageSetupSettings { GutterMm = 10, GutterSide = Enum.Parse<GutterSide>(side), HeaderTextMode = HeaderTextMode.Custom });

        var firstLetter = pdf.GetPage(1).Letters.First(letter => letter.Value == "T");
        // Millimetres become points by x * 72 / 25.4, so 30 mm is about 85.0 pt, compared to whole
        // points.
        Assert.Equal(leftMarginMm * 72 / 25.4, firstLetter.StartBaseLine.X, 0);
    }

    [Fact]
    public async Task CommentNeverReachesThePdf()
    {
        // Text between %% markers is a comment and must be dropped along with the markers.
        using var pdf = await RenderAsync("Visible %%secret note%% text");

        var text = pdf.GetPage(1).Text;
        Assert.Contains("Visible", text);
        Assert.DoesNotContain("secret", text);
        Assert.DoesNotContain("%%", text);
    }

    [Fact]
    public async Task MissingImageShowsItsAddress()
    {
        // The " =200x" size suffix is not part of the address that is shown in place of the
        // missing image.
        using var pdf = await RenderAsync("![Diagram](missing.png =200x)");

        var page = pdf.GetPage(1);
        Assert.StartsWith("missing.png", page.Text);
        Assert.Empty(page.GetImages());
    }

    /// <summary>
    /// Sizes are in pixels at 0.75 pt each: =150x gives 112.5 pt and, keeping 2:1, 56.25 pt high.
    /// =50% is half the content width: A4's 595.3 pt less two 20 mm margins is 481.9 pt, half of
    /// which is 240.9.
    /// </summary>
    [Theory]
    [InlineData("=150x", 112.5, 56.25)]
    [InlineData("=100x80", 75, 60)]
    [InlineData("=50%", 240.9, 120.5)]
    public async Task ImageTakesItsAnnotatedSize(string size, double widthPt, double heightPt)
    {
        // 200 x 100 px, so a width alone keeps the 2:1 aspect ratio.
        using (var bitmap = new SKBitmap(200, 100))
        using (var png = bitmap.Encode(SKEncodedImageFormat.Png, 100))
            await File.WriteAllBytesAsync(Path.Combine(_directory, "picture.png"), png.ToArray());

        using var pdf = await RenderAsync($"![Picture](picture.png {size})");

        var bounds = Assert.Single(pdf.GetPage(1).GetImages()).BoundingBox;
        // Precision 0 compares after rounding to whole points.
        Assert.Equal(widthPt, bounds.Width, 0);
        Assert.Equal(heightPt, bounds.Height, 0);
    }

    /// <summary>
    /// The flag matches in any case and may follow another argument, but it needs both paths after
    /// it; otherwise parsing fails with empty strings.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--export-pdf", "in.md", "out.pdf" }, true, "in.md", "out.pdf")]
    [InlineData(new[] { "mdv", "--EXPORT-PDF", "a.md", "b.pdf" }, true, "a.md", "b.pdf")]
    [InlineData(new[] { "--export-pdf", "in.md" }, false, "", "")]
    [InlineData(new[] { "in.md", "out.pdf" }, false, "", "")]
    public void ExportPdfArgumentsNeedBothPathsAfterTheFlag(string[] args, bool parsed, string input, string output)
    {
        Assert.Equal(parsed, ExportPdfCommandLine.TryParseExportPdfArgs(args, out var inputPath, out var outputPath));
        Assert.Equal(input, inputPath);
        Assert.Equal(output, outputPath);
    }

    [Theory]
    [InlineData(new[] { "notes.md", "--Export-Pdf" }, true)]
    [InlineData(new[] { "notes.md" }, false)]
    public void ExportPdfFlagIsFoundAnywhereIgnoringCase(string[] args, bool expected) =>
        Assert.Equal(expected, ExportPdfCommandLine.HasExportPdfFlag(args));
}
