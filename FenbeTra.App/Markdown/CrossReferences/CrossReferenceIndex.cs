using System.Text;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using FenbeTra.App.Markdown.Math;

namespace FenbeTra.App.Markdown.CrossReferences;

/// <summary>
/// Immutable index of <see cref="CrossReferenceEntry"/>s for one document: maps an
/// identifier to its entry (numbered in the order captions are introduced during a
/// single document walk) and back from an owner block to its entry (so a captioned
/// block can look up its own number). <see cref="Empty"/> is the shared no-label instance.
/// </summary>
public sealed class CrossReferenceIndex
{
    private readonly Dictionary<string, CrossReferenceEntry> _byLabel;
    private readonly Dictionary<Block, CrossReferenceEntry> _byOwner;
    private readonly HashSet<Block> _consumedBlocks;
    private readonly Dictionary<Block, string> _tableCaptions;

    private CrossReferenceIndex(
        Dictionary<string, CrossReferenceEntry> byLabel,
        Dictionary<Block, CrossReferenceEntry> byOwner,
        HashSet<Block> consumedBlocks,
        Dictionary<Block, string> tableCaptions)
    {
        _byLabel = byLabel;
        _byOwner = byOwner;
        _consumedBlocks = consumedBlocks;
        _tableCaptions = tableCaptions;
    }

    /// <summary>An empty index: nothing resolves, nothing is consumed.</summary>
    public static CrossReferenceIndex Empty { get; } = new(
        new Dictionary<string, CrossReferenceEntry>(),
        new Dictionary<Block, CrossReferenceEntry>(),
        new HashSet<Block>(),
        new Dictionary<Block, string>());

    public bool TryGetByLabel(string label, out CrossReferenceEntry entry) =>
        _byLabel.TryGetValue(label, out entry!);

    public bool TryGetByOwner(Block owner, out CrossReferenceEntry entry) =>
        _byOwner.TryGetValue(owner, out entry!);

    /// <summary>True when the block was consumed as the caption paragraph of a table.</summary>
    public bool IsConsumed(Block block) => _consumedBlocks.Contains(block);

    /// <summary>The text after "Table:" in the paragraph that captions the table (null if none).</summary>
    public string? GetTableCaption(Block tableOwner) =>
        _tableCaptions.GetValueOrDefault(tableOwner);

    /// <summary>
    /// Walks the parsed document in order, assigning each entry a number the moment
    /// its captioned block is found. Markdig has already extracted the [fig:]/[eq:]
    /// prefix into an <see cref="HtmlAttributes"/> id for non-table captions; a table
    /// caption arrives as a paragraph immediately after the Table block instead, so
    /// that pairing is detected in the same loop.
    /// </summary>
    public static CrossReferenceIndex Build(MarkdownDocument document)
    {
        // Only top-level blocks are walked, so captioned items nested in lists or quotes get no
        // entry and no number.
        var blocks = document.ToList();
        var consumed = new HashSet<Block>();
        var tableCaptions = new Dictionary<Block, string>();
        var captions = new List<(string Label, CrossReferenceCategory Category, Block Owner)>();

        for (int i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            // The block after the current one is looked at here because a table's caption is a
            // separate paragraph that follows it.
            var next = i + 1 < blocks.Count ? blocks[i + 1] : null;

            switch (block)
            {
                // An image paragraph counts once, under the first [fig:] image found in it; later
                // labelled images in the same paragraph get no entry.
                case ParagraphBlock p when TryFindImageLabel(p, out var figLabel):
                    captions.Add((figLabel, CrossReferenceCategory.Figure, p));
                    break;
                case MathBlock m when TryGetLabel(m, CrossReferenceCategory.Equation, out var eqLabel):
                    captions.Add((eqLabel, CrossReferenceCategory.Equation, m));
                    break;
                // Only fences whose info string is exactly "mermaid" or "chart" can be figures;
                // other fenced code is never numbered.
                case FencedCodeBlock { Info: "mermaid" } m when TryGetLabel(m, CrossReferenceCategory.Figure, out var mermaidLabel):
                    captions.Add((mermaidLabel, CrossReferenceCategory.Figure, m));
                    break;
                case FencedCodeBlock { Info: "chart" } c when TryGetLabel(c, CrossReferenceCategory.Figure, out var chartLabel):
                    captions.Add((chartLabel, CrossReferenceCategory.Figure, c));
                    break;
                case Markdig.Extensions.Tables.Table table:
                    if (next is ParagraphBlock captionParagraph
                        && TryGetTableCaption(captionParagraph, out var tableLabel, out var captionText))
                    {
                        captions.Add((tableLabel, CrossReferenceCategory.Table, table));
                        // The caption paragraph is marked as consumed so it can be left out when
                        // it renders and does not appear a second time below the table.
                        consumed.Add(captionParagraph);
                        // "Table:" with nothing after it still numbers the table, but no caption
                        // text is stored, so GetTableCaption returns null.
                        if (captionText.Length > 0)
                        {
                            tableCaptions[table] = captionText;
                        }
                    }
                    break;
            }
        }

        // Numbering is kept per category, so figures, equations and tables each count up from 1 on
        // their own. For example, fig, eq, fig gives Figure 1, Equation 1, Figure 2.
        var counters = new Dictionary<CrossReferenceCategory, int>();
        var byLabel = new Dictionary<string, CrossReferenceEntry>();
        var byOwner = new Dictionary<Block, CrossReferenceEntry>();
        foreach (var (label, category, owner) in captions)
        {
            // First caption wins for a given label: a [fig:x] image and a [fig:x] code
            // fence would otherwise be two different entries with the same id.
            if (byLabel.ContainsKey(label))
            {
                continue;
            }

            // TryGetValue leaves count at 0 for a category that has not been seen yet, so the
            // first entry of each category gets number 1.
            counters.TryGetValue(category, out var count);
            counters[category] = count + 1;

            var entry = new CrossReferenceEntry(label, category, count + 1, owner);
            byLabel[label] = entry;
            // A block that lost its label to an earlier duplicate is never added here, so
            // TryGetByOwner fails for it and it stays unnumbered.
            byOwner[owner] = entry;
        }

        return new CrossReferenceIndex(byLabel, byOwner, consumed, tableCaptions);
    }

    /// <summary>
    /// Finds the first image in the paragraph carrying a [fig:] id, which Markdig
    /// extracts from the attribute syntax into an HtmlAttributes id.
    /// </summary>
    private static bool TryFindImageLabel(ParagraphBlock paragraph, out string label)
    {
        label = "";
        if (paragraph.Inline == null)
        {
            return false;
        }

        foreach (var inline in paragraph.Inline)
        {
            if (inline is LinkInline { IsImage: true } image)
            {
                var id = image.TryGetAttributes()?.Id;
                // The check is ordinal and case-sensitive, so an id written as "Fig:x" is not
                // treated as a figure label.
                if (!string.IsNullOrEmpty(id)
                    && id.StartsWith(CrossReferenceCategory.Figure.Prefix() + ":", StringComparison.Ordinal))
                {
                    label = id;
                    return true;
                }
            }
        }
        return false;
    }

    private static bool TryGetLabel(Block block, CrossReferenceCategory category, out string label)
    {
        label = "";
        var id = block.TryGetAttributes()?.Id;
        if (string.IsNullOrEmpty(id) || !id.StartsWith(category.Prefix() + ":", StringComparison.Ordinal))
        {
            return false;
        }
        label = id;
        return true;
    }

    /// <summary>
    /// A paragraph following a table is its caption when it carries a [tbl:] id and
    /// its text begins with "Table:"; the rest of that text is the caption.
    /// </summary>
    private static bool TryGetTableCaption(ParagraphBlock paragraph, out string label, out string caption)
    {
        label = "";
        caption = "";

        var id = paragraph.TryGetAttributes()?.Id;
        if (string.IsNullOrEmpty(id) || !id.StartsWith(CrossReferenceCategory.Table.Prefix() + ":", StringComparison.Ordinal))
        {
            return false;
        }

        var text = ExtractPlainText(paragraph.Inline);
        // The "Table:" lead-in is matched case-insensitively, unlike the ordinal match on the id
        // prefix.
        if (!text.StartsWith("Table:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        label = id;
        // For example, the text "Table:  Results " gives the caption "Results".
        caption = text["Table:".Length..].Trim();
        return true;
    }

    /// <summary>Concatenates the literal and code content of an inline tree, ignoring
    /// formatting wrappers (emphasis, links, etc.).</summary>
    private static string ExtractPlainText(ContainerInline? inlineContainer)
    {
        if (inlineContainer == null)
        {
            return "";
        }
        var result = new StringBuilder();
        Collect(inlineContainer);
        return result.ToString();

        void Collect(ContainerInline container)
        {
            foreach (var inline in container)
            {
                switch (inline)
                {
                    case LiteralInline literal:
                        result.Append(literal.Content.ToString());
                        break;
                    case CodeInline code:
                        result.Append(code.Content);
                        break;
                    // This case comes after the literal and code cases, so emphasis and link
                    // wrappers are walked into while their own markup is left out.
                    case ContainerInline sub:
                        Collect(sub);
                        break;
                }
            }
        }
    }
}
