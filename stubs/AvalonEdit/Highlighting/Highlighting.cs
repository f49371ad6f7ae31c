// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit), which is not served here: a highlighting
// definition read from an .xshd file (named colours, rule sets with their rules and spans), with
// only the members FenbeTra calls, and the colouring of a line that the text view draws with.
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public abstract class HighlightingBrush
    {
    }

    public sealed class SimpleHighlightingBrush : HighlightingBrush
    {
        public SimpleHighlightingBrush(Color color) => Color = color;

        public Color Color { get; }
    }

    public sealed class HighlightingColor
    {
        public string? Name { get; set; }
        public HighlightingBrush? Foreground { get; set; }
    }

    public interface IHighlightingDefinition
    {
        HighlightingColor? GetNamedColor(string name);
    }

    /// <summary>Resolves the rule sets a definition imports by name; this stand-in reads no imports.</summary>
    public interface IHighlightingDefinitionReferenceResolver
    {
    }

    public sealed class HighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        public static HighlightingManager Instance { get; } = new();
    }

    /// <summary>A regex whose matches take a named colour.</summary>
    internal sealed record HighlightingRule(Regex Regex, string Color);

    /// <summary>
    /// Text from a match of Begin to the next match of End, in one colour; inside it only the rules
    /// of its own rule set apply. A span that is not multiline ends with its line.
    /// </summary>
    internal sealed record HighlightingSpan(Regex Begin, Regex End, string? Color, string? RuleSetName, bool Multiline);

    internal sealed record HighlightingRuleSet(List<HighlightingRule> Rules, List<HighlightingSpan> Spans);

    internal sealed class XshdHighlightingDefinition : IHighlightingDefinition
    {
        private static readonly HighlightingRuleSet Empty = new([], []);
        private readonly Dictionary<string, HighlightingColor> _colors;
        private readonly Dictionary<string, HighlightingRuleSet> _ruleSets;
        private readonly HighlightingRuleSet _mainRuleSet;

        public XshdHighlightingDefinition(IEnumerable<HighlightingColor> colors, Dictionary<string, HighlightingRuleSet> ruleSets,
                                          HighlightingRuleSet mainRuleSet)
        {
            _colors = colors.ToDictionary(color => color.Name!, StringComparer.Ordinal);
            _ruleSets = ruleSets;
            _mainRuleSet = mainRuleSet;
        }

        public HighlightingColor? GetNamedColor(string name) => _colors.GetValueOrDefault(name);

        /// <summary>
        /// The colour name of each character of <paramref name="line"/> (null: the editor's own
        /// foreground). <paramref name="openSpans"/> holds the spans open where the line starts and,
        /// on return, those left open at its end for the next line.
        /// </summary>
        public string?[] HighlightLine(string line, Stack<HighlightingSpan> openSpans)
        {
            var colors = new string?[line.Length];
            var position = 0;
            while (position < line.Length || openSpans.TryPeek(out _))
            {
                var span = openSpans.Count > 0 ? openSpans.Peek() : null;
                var ruleSet = span is null ? _mainRuleSet
                    : span.RuleSetName is null ? Empty : _ruleSets.GetValueOrDefault(span.RuleSetName, Empty);
                var end = span?.End.Match(line, position);

                // The match that starts first wins; on a tie the span listed first, then the rule.
                (int Index, int Length, string? Color, HighlightingSpan? Opens)? next = null;
                foreach (var candidate in ruleSet.Spans)
                {
                    var match = candidate.Begin.Match(line, position);
                    if (match.Success && match.Length > 0 && (next is null || match.Index < next.Value.Index))
                    {
                        next = (match.Index, match.Length, candidate.Color, candidate);
                    }
                }

                foreach (var rule in ruleSet.Rules)
                {
                    var match = rule.Regex.Match(line, position);
                    if (match.Success && match.Length > 0 && (next is null || match.Index < next.Value.Index))
                    {
                        next = (match.Index, match.Length, rule.Color, null);
                    }
                }

                if (end is { Success: true } && (next is null || end.Index <= next.Value.Index))
                {
                    Fill(colors, position, end.Index + end.Length, span!.Color);
                    position = end.Index + end.Length;
                    openSpans.Pop();
                    continue;
                }

                if (next is null)
                {
                    Fill(colors, position, line.Length, span?.Color);
                    break;
                }

                Fill(colors, position, next.Value.Index, span?.Color);
                Fill(colors, next.Value.Index, next.Value.Index + next.Value.Length, next.Value.Color ?? span?.Color);
                position = next.Value.Index + next.Value.Length;
                if (next.Value.Opens is { } opened)
                {
                    openSpans.Push(opened);
                }
            }

            while (openSpans.TryPeek(out var open) && !open.Multiline)
            {
                openSpans.Pop();
            }

            return colors;
        }

        private static void Fill(string?[] colors, int start, int end, string? color) => Array.Fill(colors, color, start, end - start);
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        private static readonly XNamespace Xshd = "http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008";

        /// <summary>
        /// Reads the named &lt;Color&gt; elements of an .xshd file (name and foreground) and its rule
        /// sets: the one without a name is the main one, the named ones are used by spans.
        /// </summary>
        public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
        {
            var root = XDocument.Load(reader).Root!;
            var colors = root.Elements(Xshd + "Color").Select(color => new HighlightingColor
            {
                Name = (string?)color.Attribute("name"),
                Foreground = (string?)color.Attribute("foreground") is { } foreground
                    ? new SimpleHighlightingBrush((Color)ColorConverter.ConvertFromString(foreground))
                    : null,
            });
            var ruleSets = root.Elements(Xshd + "RuleSet").ToList();
            return new XshdHighlightingDefinition(
                colors,
                ruleSets.Where(set => set.Attribute("name") is not null).ToDictionary(set => (string)set.Attribute("name")!, ReadRuleSet),
                ReadRuleSet(ruleSets.Single(set => set.Attribute("name") is null)));
        }

        private static HighlightingRuleSet ReadRuleSet(XElement ruleSet) => new(
            ruleSet.Elements(Xshd + "Rule").Select(rule => new HighlightingRule(new Regex(rule.Value), (string)rule.Attribute("color")!)).ToList(),
            ruleSet.Elements(Xshd + "Span").Select(span => new HighlightingSpan(
                new Regex(span.Element(Xshd + "Begin")!.Value),
                new Regex(span.Element(Xshd + "End")!.Value),
                (string?)span.Attribute("color"),
                (string?)span.Attribute("ruleSet"),
                (bool?)span.Attribute("multiline") ?? false)).ToList());
    }
}
