/*
 * Collects warnings about Markdown source in two passes. The raw-text checks (unclosed fences, odd
 * comment markers, missing H1) read the original lines, so their line numbers already match the
 * file. The text then goes through front-matter extraction, variable interpolation and image-size
 * annotation before Markdig parses it. The AST checks (heading jumps, images, csv and chart
 * blocks) run on that result, and their body-relative lines are shifted by the front-matter line
 * count. Both sets are merged and sorted by line.
 */
using System.Text.RegularExpressions;
using FenbeTra.App.Markdown.Chart;
using FenbeTra.App.Markdown.Csv;
using FenbeTra.App.Markdown.FrontMatter;
using FenbeTra.App.Markdown.ImageSize;
using FenbeTra.App.Rendering;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace FenbeTra.App.Markdown.Linting;

/// <summary>
/// Static checks over Markdown source. Opportunistic - produces warnings, never errors, and never throws.
/// </summary>
public static class MarkdownLinter
{
    /// <summary>
    /// baseDirectory resolves the relative paths of images, csv blocks and chart data. csvDelimiter
    /// is only used to read chart data when looking for its header columns.
    /// </summary>
    public static IReadOnlyList<LintWarning> Lint(
        string markdownText,
        MarkdownPipeline pipeline,
        string baseDirectory,
        char csvDelimiter = ',')
    {
        var warnings = new List<LintWarning>();

        // These scan the RAW text (fenced code is still fenced), so they run before any transformation.
        LintUnclosedFencedCodeBlock(markdownText, warnings);
        LintUnclosedComments(markdownText, warnings);
        LintMissingTopLevelHeading(markdownText, pipeline, warnings);

        // Mirror the render path (FrontMatterParser -> FrontMatterInterpolator ->
        // ImageSizeAnnotator -> Markdig.Parse) before the AST checks.
        (IReadOnlyDictionary<string, string> variables, string body) = FrontMatterParser.Extract(markdownText);
        int frontMatterLineCount = CountFrontMatterLines(markdownText, body);
        string interpolated = FrontMatterInterpolator.Interpolate(body, variables);
        MarkdownDocument document = Markdig.Markdown.Parse(
            ImageSizeAnnotator.Annotate(interpolated),
            pipeline);

        // Kept apart from warnings so that only AST-based results get the front-matter offset.
        var astWarnings = new List<LintWarning>();
        LintHeadingLevelSkips(document, astWarnings);
        LintImages(document, baseDirectory, astWarnings);
        LintCsvReferences(document, baseDirectory, astWarnings);
        LintChartReferences(document, baseDirectory, csvDelimiter, astWarnings);

        // Normalise body-relative AST lines back to whole-document lines.
        warnings.AddRange(astWarnings.Select(w => w with { LineNumber = w.LineNumber + frontMatterLineCount }));

        // OrderBy is stable, so warnings on the same line keep their order: raw-text checks first,
        // then AST checks in call order.
        return warnings
            .OrderBy(w => w.LineNumber)
            .ToList();
    }

    // The AST lines are relative to the body, so they are off by every front-matter line.
    private static int CountFrontMatterLines(string markdownText, string body)
    {
        string normalised = markdownText.Replace("\r\n", "\n");
        // Without front matter the body is the unnormalised original text. With CRLF endings it is
        // longer than normalised, so bodyStart goes negative and the guard returns 0.
        int bodyStart = normalised.Length - body.Length;
        return bodyStart <= 0 ? 0 : normalised[..bodyStart].Count(c => c == '\n');
    }

    /// <summary>
    /// A line counts as an opener when it starts with ``` or ~~~ after leading whitespace. Only
    /// those first three characters are kept as the marker, and any later line starting with them
    /// closes the fence. At most one warning is produced, for the fence still open at the end.
    /// </summary>
    private static void LintUnclosedFencedCodeBlock(string markdownText, List<LintWarning> warnings)
    {
        string[] lines = markdownText.Replace("\r\n", "\n").Split('\n');
        bool inFence = false;
        string? fenceMarker = null;
        int openLine = -1;

        for (int i = 0; i < lines.Length; i++)
        {
            string trimmed = lines[i].TrimStart();
            if (!inFence)
            {
                if (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal))
                {
                    inFence = true;
                    fenceMarker = trimmed[..3];
                    openLine = i;
                }
            }
            else if (trimmed.StartsWith(fenceMarker!, StringComparison.Ordinal))
            {
                inFence = false;
            }
        }

        if (inFence)
        {
            warnings.Add(new LintWarning(
                openLine + 1,
                $"Fenced code block opened with '{fenceMarker}' is never closed - everything after it will be treated as code."));
        }
    }

    private static void LintUnclosedComments(string markdownText, List<LintWarning> warnings)
    {
        // Front matter and fenced code are skipped.
        string[] lines = markdownText.Replace("\r\n", "\n").Split('\n');
        bool inFrontMatter = false;
        bool inFence = false;
        string fenceMarker = string.Empty;

        for (int i = 0; i < lines.Length; i++)
        {
            string trimmed = lines[i].TrimStart();

            if (i == 0 && trimmed == "---") // only the real opening delimiter, not any '---' rule
            {
                inFrontMatter = true;
                continue;
            }

            if (inFrontMatter)
            {
                if (trimmed == "---")
                {
                    inFrontMatter = false;
                }

                continue;
            }

            // A fence opener line is not itself checked. Regex.Matches counts non-overlapping
            // '%%', so "a %% b %% c" gives 2 and passes, while "a %% b" gives 1 and warns. A
            // comment spanning two lines therefore warns on both lines.
            if (!inFence)
            {
                if (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal))
                {
                    inFence = true;
                    fenceMarker = trimmed[..3];
                }
                else if (Regex.Matches(lines[i], @"%%").Count % 2 != 0)
                {
                    // Heuristic: an odd count of '%%' on one line suggests an unclosed comment.
                    warnings.Add(new LintWarning(
                        i + 1,
                        "Odd number of '%%' comment markers on this line - a comment may be unclosed."));
                }
            }
            else if (trimmed.StartsWith(fenceMarker, StringComparison.Ordinal))
            {
                inFence = false;
            }
        }
    }

    private static void LintMissingTopLevelHeading(string markdownText, MarkdownPipeline pipeline, List<LintWarning> warnings)
    {
        MarkdownDocument document = Markdig.Markdown.Parse(markdownText, pipeline);
        if (!document.OfType<HeadingBlock>().Any(h => h.Level == 1))
        {
            warnings.Add(new LintWarning(1, "Document has no top-level heading (H1) - consider adding a title."));
        }
    }

    private static void LintHeadingLevelSkips(MarkdownDocument document, List<LintWarning> warnings)
    {
        int previousLevel = 0;
        foreach (HeadingBlock heading in document.OfType<HeadingBlock>())
        {
            // Only top-level headings are walked. The first heading never warns because
            // previousLevel starts at 0, and moving to a shallower level never warns. Example: H1
            // then H3 gives 3 > 2, which warns and suggests H2.
            if (previousLevel > 0 && heading.Level > previousLevel + 1)
            {
                warnings.Add(new LintWarning(
                    heading.Line + 1,
                    $"Heading jumps from H{previousLevel} to H{heading.Level} - consider an intermediate H{previousLevel + 1}."));
            }

            previousLevel = heading.Level;
        }
    }

    private static void LintImages(MarkdownDocument document, string baseDirectory, List<LintWarning> warnings)
    {
        // Walks every block, nested ones included, and checks images anywhere in each leaf block's
        // inline tree.
        foreach (Block block in MarkdownAstWalker.EnumerateAllBlocks(document))
        {
            if (block is not LeafBlock leaf || leaf.Inline is null)
            {
                continue;
            }

            foreach (LinkInline image in MarkdownAstWalker.EnumerateInlineTree(leaf.Inline).OfType<LinkInline>().Where(l => l.IsImage))
            {
                // The image's child inlines are its alt text, so no children means an empty alt.
                if (!image.Any())
                {
                    warnings.Add(new LintWarning(image.Line + 1, $"Image '{image.Url}' has no alt text."));
                }

                // Blank and remote URLs are not checked on disk. Size suffixes were already moved
                // into the title by the annotator, so the URL holds no "=WxH".
                if (!string.IsNullOrWhiteSpace(image.Url) && !IsRemoteUrl(image.Url)
                    && !LocalFileLoader.TryLoadBytes(image.Url, baseDirectory, out _))
                {
                    warnings.Add(new LintWarning(image.Line + 1, $"Image file not found: {image.Url}"));
                }
            }
        }
    }

    private static void LintCsvReferences(MarkdownDocument document, string baseDirectory, List<LintWarning> warnings)
    {
        foreach (Block block in MarkdownAstWalker.EnumerateAllBlocks(document))
        {
            if (block is not FencedCodeBlock { Info: "csv" } csvBlock)
            {
                continue;
            }

            // The whole trimmed block content is taken as one path.
            string path = csvBlock.Lines.ToString().Trim();
            if (path.Length == 0)
            {
                warnings.Add(new LintWarning(csvBlock.Line + 1, "CSV block has no file path."));
                continue;
            }

            if (!LocalFileLoader.TryLoadBytes(path, baseDirectory, out _))
            {
                warnings.Add(new LintWarning(csvBlock.Line + 1, $"CSV file not found: {path}"));
            }
        }
    }

    private static void LintChartReferences(MarkdownDocument document, string baseDirectory, char csvDelimiter, List<LintWarning> warnings)
    {
        foreach (Block block in MarkdownAstWalker.EnumerateAllBlocks(document))
        {
            if (block is not FencedCodeBlock { Info: "chart" } chartBlock)
            {
                continue;
            }

            // A null spec means the block lacked x, y or data, and no file lookup is tried.
            var spec = ChartSpecParser.Parse(chartBlock.Lines.ToString());
            if (spec is null)
            {
                warnings.Add(new LintWarning(chartBlock.Line + 1, "Chart block is missing required fields (x/y/data)."));
                continue;
            }

            if (!LocalFileLoader.TryLoadBytes(spec.DataPath, baseDirectory, out byte[]? dataBytes))
            {
                warnings.Add(new LintWarning(chartBlock.Line + 1, $"Chart data file not found: {spec.DataPath}"));
                continue;
            }

            // Data is decoded as UTF-8 and split with the configured delimiter. Row 0 is treated
            // as the header.
            IReadOnlyList<IReadOnlyList<string>> rows = CsvParser.Parse(System.Text.Encoding.UTF8.GetString(dataBytes), csvDelimiter);

            // An empty file has no header, so every referenced column counts as missing.
            IEnumerable<string> referenced = new[] { spec.XColumn }.Concat(spec.YColumns);
            // All missing columns, x first, go into a single warning for the block.
            List<string> missing = rows.Count == 0
                ? referenced.ToList()
                : referenced.Where(c => !HasColumn(rows[0], c)).ToList();
            if (missing.Count > 0)
            {
                warnings.Add(new LintWarning(chartBlock.Line + 1, $"Chart column(s) not found in {spec.DataPath}: '{string.Join("', '", missing)}'."));
            }
        }
    }

    /// <summary>
    /// Header names match without regard to case, so "Year" satisfies "year".
    /// </summary>
    private static bool HasColumn(IReadOnlyList<string> header, string name)
    {
        return header.Any(h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Relative paths fail absolute parsing and file: URIs are excluded, so both count as local.
    /// Any other absolute URI, such as http, is skipped by the file check.
    /// </summary>
    private static bool IsRemoteUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && !uri.IsFile;
    }
}
