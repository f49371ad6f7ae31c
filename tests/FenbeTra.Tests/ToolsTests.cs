/*
 * Tests the app's tools outside the window: DOCX and HTML export, Markdig parsing of math and
 * front matter, code tokens, document packages, linting, line diffs, pasted-text cleaning and the
 * Markdown built for image and chart inserts. All parsing and rendering share one pipeline from
 * MarkdownPipelineFactory, so the tests see the same extensions the renderers use. Tests that need
 * files write them under a temporary root, which is new for each test and is deleted by Dispose.
 * Several tests parse generated Markdown back to check that the renderers read the same values.
 */
using DocumentFormat.OpenXml.Packaging;
using FenbeTra.App;
using FenbeTra.App.AiStrip;
using FenbeTra.App.Diff;
using FenbeTra.App.Editor;
using FenbeTra.App.Export;
using FenbeTra.App.Markdown;
using FenbeTra.App.Markdown.Assets;
using FenbeTra.App.Markdown.Chart;
using FenbeTra.App.Markdown.CrossReferences;
using FenbeTra.App.Markdown.ImageAlignment;
using FenbeTra.App.Markdown.ImageSize;
using FenbeTra.App.Markdown.FrontMatter;
using FenbeTra.App.Markdown.Linting;
using FenbeTra.App.Markdown.Math;
using FenbeTra.App.Markdown.SyntaxHighlighting;
using FenbeTra.App.Packaging;
using FenbeTra.App.Rendering;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Xunit;

namespace FenbeTra.Tests;

public sealed class ToolsTests : IDisposable
{
    /// <summary>
    /// A heading and a one-row table, shared by the DOCX and HTML checks.
    /// </summary>
    private const string Report = "# Quarterly report\n\n| Region | Sales |\n|---|---|\n| North | 42 |\n";

    /// <summary>
    /// Static, so the pipeline is built once and reused by every test.
    /// </summary>
    private static readonly Markdig.MarkdownPipeline Pipeline = new MarkdownPipelineFactory().Pipeline;

    private readonly string _root = Directory.CreateTempSubdirectory("fenbetra-tools-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void DocxExportHoldsHeadingAndTableText()
    {
        var bytes = new DocxRenderer().Build(Report, Pipeline);

        // Opened read-only from memory; InnerText joins every text run of the body.
        using var docx = WordprocessingDocument.Open(new MemoryStream(bytes), false);
        var text = docx.MainDocumentPart!.Document.Body!.InnerText;
        Assert.Contains("Quarterly report", text);
        Assert.Contains("Region", text);
        Assert.Contains("North", text);
        Assert.Contains("42", text);
    }

    [Fact]
    public void HtmlExportHoldsHeadingAndTable()
    {
        var html = new HtmlRenderer().Build(Report, Pipeline);

        Assert.Matches("<h1[^>]*>Quarterly report</h1>", html);
        Assert.Matches("<table[^>]*>", html);
        Assert.Matches("<td[^>]*>North</td>", html);
    }

    [Fact]
    public void ExportsLinkAutolinksButNoScriptUrl()
    {
        // A javascript: link, a URL autolink and an e-mail autolink on one line.
        const string markdown = "[run](javascript:alert(1)) and <https://example.org> or <me@example.org>\n";
        var html = new HtmlRenderer().Build(markdown, Pipeline);
        using var docx = WordprocessingDocument.Open(new MemoryStream(new DocxRenderer().Build(markdown, Pipeline)), false);

        Assert.DoesNotContain("javascript:", html);
        // The script link keeps its text but loses its href, while autolinks keep theirs, the
        // e-mail one with a mailto: prefix.
        Assert.Contains("<a>run</a>", html);
        Assert.Contains("<a href=\"https://example.org\">https://example.org</a>", html);
        Assert.Contains("<a href=\"mailto:me@example.org\">me@example.org</a>", html);
        // In DOCX the line becomes plain text, with link text only and nothing added between the
        // parts.
        Assert.Equal("run and https://example.org or me@example.org", docx.MainDocumentPart!.Document.Body!.InnerText);
    }

    [Fact]
    public void MathOnTheOpeningFenceLineStaysInTheBlock()
    {
        var block = Assert.IsType<MathBlock>(Markdig.Markdown.Parse("$$ a +\nb\n$$\n", Pipeline).Single());

        Assert.Equal("a +\nb", block.Content);
    }

    [Fact]
    public void EmptyFrontMatterIsTakenOutOfTheBody()
    {
        // A front matter block with no lines gives no variables and leaves only the body after the
        // closing fence.
        var (variables, body) = FrontMatterParser.Extract("---\n---\n# Title\n");

        Assert.Empty(variables);
        Assert.Equal("# Title\n", body);
    }

    [Fact]
    public void CodeTokensColourEachCapturedScopeOnItsOwn()
    {
        var tokens = CodeTokenizer.Tokenize("<div class=\"a\">x</div>", "html")!;

        // Joining the token texts gives back the input, so tokenizing loses no characters.
        Assert.Equal("<div class=\"a\">x</div>", string.Concat(tokens.Select(t => t.Text)));
        // The tag name and the attribute name get different colours.
        Assert.NotEqual(tokens.First(t => t.Text == "div").ForegroundHex, tokens.Single(t => t.Text == "class").ForegroundHex);
    }

    [Fact]
    public void PackageRoundTripKeepsSubfolderAndSeparatesClashingNames()
    {
        var documentDirectory = Directory.CreateDirectory(Path.Combine(_root, "doc")).FullName;
        var photo = WriteFile(Path.Combine(documentDirectory, "img", "photo.png"), [1]);
        var logoA = WriteFile(Path.Combine(_root, "a", "logo.png"), [2]);
        var logoB = WriteFile(Path.Combine(_root, "b", "logo.png"), [3]);
        // The photo is referenced both relatively and by absolute path, and two different files
        // share the name logo.png.
        var markdown = $"# Doc\n\n![photo](img/photo.png)\n\n![again]({photo})\n\n![a]({logoA})\n\n![b]({logoB})\n";
        var zip = Path.Combine(_root, "doc.zip");

        DocumentPackager.Export("doc.md", markdown, documentDirectory, Pipeline, zip);
        var importDirectory = Path.Combine(_root, "unpacked");
        // Import unpacks into a new folder and returns the path of the unpacked document.
        var imported = DocumentPackager.Import(zip, importDirectory);

        Assert.Equal(Path.Combine(importDirectory, "doc.md"), imported);
        Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(importDirectory, "img", "photo.png")));
        // Each reference of the unpacked document still finds its own file.
        var assets = DocumentAssetScanner.Scan(File.ReadAllText(imported), Pipeline);
        // Four image references yield three assets, and their first bytes 1, 2 and 3 show the
        // photo and each logo reached separately.
        Assert.Equal(3, assets.Count);
        var loaded = assets.Select(a => LocalFileLoader.TryLoadBytes(a.Url, importDirectory, out var bytes) ? bytes[0] : -1);
        Assert.Equal(new[] { 1, 2, 3 }, loaded);
        // No reference still points into the original folders, so absolute paths were rewritten to
        // paths inside the package.
        Assert.DoesNotContain(assets, a => a.Url.Contains(_root));
    }

    [Fact]
    public void LinterReportsMissingImageAndBadChartOnDocumentLines()
    {
        var markdown = "---\nAuthor: Jane\n---\n# Title\n\n![chart](missing.png)\n\n```chart\nx: Month\n```\n";

        var warnings = MarkdownLinter.Lint(markdown, Pipeline, _root);

        Assert.Contains(new LintWarning(6, "Image file not found: missing.png"), warnings);
        Assert.Contains(new LintWarning(8, "Chart block is missing required fields (x/y/data)."), warnings);
    }

    [Fact]
    public void TextDifferCountsAddedRemovedAndUnchangedLines()
    {
        // "a b c" against "a B c d": a and c are unchanged, b is removed, and B and d are added.
        var diff = TextDiffer.Diff("a\nb\nc", "a\nB\nc\nd");

        Assert.Equal(2, diff.Count(d => d.Kind == DiffLineKind.Unchanged));
        Assert.Equal(2, diff.Count(d => d.Kind == DiffLineKind.Added));
        Assert.Equal(1, diff.Count(d => d.Kind == DiffLineKind.Removed));
    }

    [Fact]
    public void AiStripDefaultRulesDropZeroWidthAndStraightenQuotesButKeepEmoji()
    {
        var defaults = AiStripRules.All.Where(r => r.DefaultEnabled).ToList();

        // The zero-width space is removed, the two curly double and two curly single quotes become
        // straight, and the emoji stays.
        var result = AiStripEngine.Clean("Say\u200B \u201Chi\u201D \u2018there\u2019 \U0001F600", defaults);

        Assert.Equal("Say \"hi\" 'there' \U0001F600", result.Output);
        Assert.Equal(1, result.RemovedCount);
        Assert.Equal(4, result.ReplacedCount);
    }

    [Fact]
    public void AiStripRemovesSmileyAndTransportEmojiAndTrimsWindowsLines()
    {
        var rules = AiStripRules.All.Where(r => r.Id is "emoji" or "trimTrailing" or "collapseBlanks").ToList();

        // The expected output drops both emoji, keeps CRLF endings and collapses the three blank
        // lines to one.
        var result = AiStripEngine.Clean("Hi\U0001F600 \U0001F697  \r\n\r\n\r\n\r\nBye", rules);

        Assert.Equal("Hi \r\n\r\nBye", result.Output);
    }

    [Fact]
    public void LabelledImageGetsRelativePathWidthAndUniqueLabel()
    {
        var documentDirectory = Path.Combine(_root, "doc");
        // The existing text already uses fig:photo, so the new label becomes fig:photo-2.
        var options = new ImageInsertOptions("Sunset", 300, Center: true, CrossReferenceLabel: "photo",
            InsertAsTable: false, ImageTableLayout.Grid, TableColumns: 3, TableIncludeHeader: false);

        var file = Path.Combine(_root, "my pictures", "sun (1).png");
        var markdown = InsertMarkdownBuilder.BuildImages([file], options, documentDirectory, "![old](old.png){#fig:photo}");

        // The path is relative to the document folder, with spaces and parentheses
        // percent-encoded, followed by the width suffix and the label and centre attributes.
        Assert.Equal("![Sunset](../my%20pictures/sun%20%281%29.png =300x){#fig:photo-2 .center}\n", markdown);
        // The renderers read back the file, the width, the label and the centring.
        var paragraph = (ParagraphBlock)Markdig.Markdown.Parse(ImageSizeAnnotator.Annotate(markdown), Pipeline)[0];
        var image = Assert.IsType<LinkInline>(Assert.Single(paragraph.Inline!));
        Assert.Equal(file, LocalFileLoader.ResolvePath(image.Url, documentDirectory));
        Assert.Equal(300, ImageSizeAnnotator.TryExtractSize(image.Title).Width);
        Assert.Equal("fig:photo-2", image.GetAttributes().Id);
        Assert.True(ImageCentering.ParagraphHasCenteredImage(paragraph));
    }

    [Fact]
    public void TwoColumnGridWithoutHeaderStartsWithTheFirstImages()
    {
        // Two columns with no header row: the first table row holds the first two images, and the
        // separator row still follows it.
        var options = new ImageInsertOptions(null, null, Center: false, CrossReferenceLabel: null,
            InsertAsTable: true, ImageTableLayout.Grid, TableColumns: 2, TableIncludeHeader: false);
        string[] files = [Path.Combine(_root, "a.png"), Path.Combine(_root, "b.png"), Path.Combine(_root, "c d.png")];

        var markdown = InsertMarkdownBuilder.BuildImages(files, options, _root, "");

        // The third image starts a second row padded with an empty cell, and its name with a space
        // is written in angle brackets.
        Assert.Equal("| ![](a.png) | ![](b.png) |\n| --- | --- |\n| ![](<c d.png>) |  |\n", markdown);
    }

    [Fact]
    public void ChartBlockReadsBackToTheSameSpec()
    {
        var documentDirectory = Path.Combine(_root, "doc");
        // A bar chart with a data file inside the document folder, a null lower Y limit and a null
        // second legend label.
        var chart = new ChartInsertResult(ChartType.Bar, ChartScale.SemilogY, "Sales, 2024", "Month", ["North", "South"],
            "Month of year", "Units", Path.Combine(documentDirectory, "data", "sales.csv"), "sales",
            XMin: 0, XMax: 12.5, YMin: null, YMax: 1e6, SeriesLabels: ["North region", null!]);

        var markdown = InsertMarkdownBuilder.BuildChart(chart, documentDirectory);

        var block = Assert.IsType<FencedCodeBlock>(Markdig.Markdown.Parse(markdown, Pipeline).Single());
        Assert.Equal("chart", block.Info);
        Assert.Equal("fig:sales", block.GetAttributes().Id);
        // Parsing the block's lines must give back every field, with the data path made relative
        // to the document folder as "data/sales.csv".
        var spec = ChartSpecParser.Parse(block.Lines.ToString())!;
        Assert.Equal(
            (ChartType.Bar, ChartScale.SemilogY, "Sales, 2024", "Month", "Month of year", "Units", "data/sales.csv"),
            (spec.Type, spec.Scale, spec.Title, spec.XColumn, spec.XLabel, spec.YLabel, spec.DataPath));
        Assert.Equal(new[] { "North", "South" }, spec.YColumns);
        Assert.Equal((0d, 12.5d, (double?)null, 1e6d), (spec.XMin, spec.XMax, spec.YMin, spec.YMax));
        // The null legend entry stays null instead of being dropped or filled in.
        Assert.Equal(new[] { "North region", null! }, spec.Legend!);
    }

    /// <summary>
    /// Creates the parent folders first, since paths such as "img/photo.png" point into folders
    /// that do not exist yet.
    /// </summary>
    private static string WriteFile(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }
}
