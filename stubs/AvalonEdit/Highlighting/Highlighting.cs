// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit), which is not served here: a highlighting
// definition holding the named colours of an .xshd file, with only the members FenbeTra calls.
using System.Windows.Media;
using System.Xml;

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

    /// <summary>A highlighting definition's rules are kept as text; the named colours are read.</summary>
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

    internal sealed class XshdHighlightingDefinition : IHighlightingDefinition
    {
        private readonly Dictionary<string, HighlightingColor> _colors;

        public XshdHighlightingDefinition(IEnumerable<HighlightingColor> colors) =>
            _colors = colors.ToDictionary(color => color.Name!, StringComparer.Ordinal);

        public HighlightingColor? GetNamedColor(string name) => _colors.GetValueOrDefault(name);
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        /// <summary>Reads the named &lt;Color&gt; elements of an .xshd file (name and foreground).</summary>
        public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
        {
            var colors = new List<HighlightingColor>();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Color" && reader.GetAttribute("name") is { } colorName)
                {
                    var foreground = reader.GetAttribute("foreground");
                    colors.Add(new HighlightingColor
                    {
                        Name = colorName,
                        Foreground = foreground is null ? null : new SimpleHighlightingBrush((Color)ColorConverter.ConvertFromString(foreground)),
                    });
                }
            }

            return new XshdHighlightingDefinition(colors);
        }
    }
}
