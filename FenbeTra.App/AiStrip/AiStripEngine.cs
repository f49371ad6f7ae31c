/*
 * Applies an ordered set of text-cleanup rules to a string, and separately finds the spans those
 * rules would touch so they can be shown highlighted in WPF. Clean passes the text through each
 * rule in turn, so each rule sees the output of the rules before it. It records a per-rule match
 * count, and CleanResult sums those counts by kind. FindHighlightMarks matches each pattern-based
 * rule against the unchanged input and keeps a sorted, non-overlapping set of spans.
 * AiStripHighlightRenderer turns those spans into a FlowDocument of plain and colored runs.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace FenbeTra.App.AiStrip;

public static class AiStripEngine
{
    /// <summary>
    /// Count is the number of matches the rule rewrote, or whatever number its Apply function
    /// reports.
    /// </summary>
    public sealed record RuleResult(AiStripRule Rule, int Count);
    public sealed record CleanResult(string Output, IReadOnlyList<RuleResult> PerRule)
    {
        /// <summary>
        /// Only Removed and Replaced kinds get their own totals; counts from Normal-kind rules
        /// appear only in TotalCount.
        /// </summary>
        public int RemovedCount => PerRule.Where(r => r.Rule.Kind == AiStripRuleKind.Removed).Sum(r => r.Count);
        public int ReplacedCount => PerRule.Where(r => r.Rule.Kind == AiStripRuleKind.Replaced).Sum(r => r.Count);
        public int TotalCount => PerRule.Sum(r => r.Count);
    }

    public static CleanResult Clean(string text, IReadOnlyCollection<AiStripRule> rules)
    {
        var results = new List<RuleResult>();
        var current = text;
        // Collection order matters, because a rule can create or destroy matches for the rules
        // after it. An empty collection returns the input unchanged with an empty PerRule list.
        foreach (var rule in rules)
        {
            var (next, count) = ApplyRule(rule, current);
            current = next;
            results.Add(new RuleResult(rule, count));
        }
        return new CleanResult(current, results);
    }

    /// <summary>
    /// 단일 규칙을 적용한다. Apply가 주어지면 정규식 치환으로 표현할 수 없는 규칙(문맥 판정 등)이다.
    /// </summary>
    private static (string output, int count) ApplyRule(AiStripRule rule, string text)
    {
        // Apply-based rules produce both the output and the count themselves, so Pattern and
        // Replace are not consulted for them.
        if (rule.Apply is not null) return rule.Apply(text);
        var count = 0;
        // Without Apply, Pattern is required. Each match increments the count inside the
        // evaluator, and a null Replace deletes the match.
        var output = rule.Pattern!.Replace(text, m =>
        {
            count++;
            return rule.Replace?.Invoke(m) ?? "";
        });
        return (output, count);
    }

    public sealed record HighlightMark(int Start, int End, AiStripRule Rule);

    public static IReadOnlyList<HighlightMark> FindHighlightMarks(string text, IReadOnlyCollection<AiStripRule> rules)
    {
        var marks = new List<HighlightMark>();
        foreach (var rule in rules)
        {
            if (rule.Pattern is null) continue; // 문맥 판정 규칙(Apply)은 패턴이 없어 하이라이트 표시는 생략한다.
            foreach (Match m in rule.Pattern.Matches(text))
            {
                // A zero-length match would produce an empty span, so it is skipped.
                if (m.Length == 0) continue;
                marks.Add(new HighlightMark(m.Index, m.Index + m.Length, rule));
            }
        }
        // Marks are sorted by Start, and at equal Start the longest comes first, so the loop below
        // keeps the widest span at each position.
        marks.Sort((a, b) => a.Start != b.Start ? a.Start.CompareTo(b.Start) : (b.End - b.Start).CompareTo(a.End - a.Start));
        var kept = new List<HighlightMark>();
        foreach (var m in marks)
        {
            // A mark that begins before the last kept mark ends is dropped. For [0,5), [0,2) and
            // [3,7), only [0,5) survives, since 0 and 3 are both below 5.
            if (kept.Count > 0 && m.Start < kept[^1].End) continue;
            kept.Add(m);
        }
        return kept;
    }
}

public static class AiStripHighlightRenderer
{
    private static readonly SolidColorBrush RemovedBackground = new(Color.FromRgb(255, 214, 214));
    private static readonly SolidColorBrush ReplacedBackground = new(Color.FromRgb(255, 238, 184));
    private static readonly SolidColorBrush NormalBackground = new(Color.FromRgb(214, 233, 255));

    /// <summary>
    /// Marks must be sorted by Start and non-overlapping, as FindHighlightMarks returns them;
    /// otherwise m.Start - pos would be negative.
    /// </summary>
    public static FlowDocument Render(string text, IReadOnlyList<AiStripEngine.HighlightMark> marks)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Consolas"), FontSize = 13, PagePadding = new Thickness(8)
        };
        var para = new Paragraph();
        doc.Blocks.Add(para);
        // Empty text gets a gray italic placeholder instead of a blank document.
        if (text.Length == 0)
        {
            para.Inlines.Add(new Run("(empty)") { FontStyle = FontStyles.Italic, Foreground = Brushes.Gray });
            return doc;
        }
        var pos = 0;
        foreach (var m in marks)
        {
            if (m.Start > pos) para.Inlines.Add(new Run(text.Substring(pos, m.Start - pos)));
            var piece = text.Substring(m.Start, m.End - m.Start);
            // An invisible character would show nothing, so its run displays the rule's glyph in
            // brackets, such as "[NBSP]". pos still advances to m.End in the original text, which
            // keeps later offsets aligned.
            var run = new Run(m.Rule.Invisible ? "[" + m.Rule.Glyph + "]" : piece)
            {
                Background = BackgroundFor(m.Rule.Kind),
                ToolTip = m.Rule.Label,
            };
            para.Inlines.Add(run);
            pos = m.End;
        }
        if (pos < text.Length) para.Inlines.Add(new Run(text.Substring(pos)));
        return doc;
    }

    /// <summary>
    /// Normal-kind rules, and any other kind, get the third brush.
    /// </summary>
    private static SolidColorBrush BackgroundFor(AiStripRuleKind kind) => kind switch
    {
        AiStripRuleKind.Removed => RemovedBackground,
        AiStripRuleKind.Replaced => ReplacedBackground,
        _ => NormalBackground,
    };
}
