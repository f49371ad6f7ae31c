// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit), which is not served here: a highlighting
// definition holding the named colours of an .xshd file, with only the members FenbeTra calls.
using System.Windows.Media;
using System.Xml;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public abstract class HighlightingBrush
    {
        public abstract Brush? GetBrush();
    }

    public sealed class SimpleHighlightingBrush : HighlightingBrush
    {
        private readonly SolidColorBrush _brush;

        public SimpleHighlightingBrush(Color color)
        {
            _brush = new SolidColorBrush(color);
            _brush.Freeze();
        }

        public override Brush GetBrush() => _brush;
    }

    public sealed class HighlightingColor
    {
        public string? Name { get; set; }
        public HighlightingBrush? Foreground { get; set; }
        public bool? IsBold { get; set; }
        public bool? IsItalic { get; set; }
    }

    /// <summary>A highlighting definition's rules are kept as text; the named colours are read.</summary>
    public interface IHighlightingDefinition
    {
        string Name { get; }

        IEnumerable<HighlightingColor> NamedHighlightingColors { get; }

        HighlightingColor? GetNamedColor(string name);
    }

    public interface IHighlightingDefinitionReferenceResolver
    {
        IHighlightingDefinition? GetDefinition(string name);
    }

    /// <summary>Keeps the definitions registered by name.</summary>
    public sealed class HighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        private readonly Dictionary<string, IHighlightingDefinition> _definitions = new(StringComparer.OrdinalIgnoreCase);

        public static HighlightingManager Instance { get; } = new();

        public IHighlightingDefinition? GetDefinition(string name) => _definitions.GetValueOrDefault(name);

        public void RegisterHighlighting(IHighlightingDefinition definition) => _definitions[definition.Name] = definition;
    }

    internal sealed class XshdHighlightingDefinition : IHighlightingDefinition
    {
        private readonly Dictionary<string, HighlightingColor> _colors;

        public XshdHighlightingDefinition(string name, IEnumerable<HighlightingColor> colors)
        {
            Name = name;
            _colors = colors.ToDictionary(color => color.Name!, StringComparer.Ordinal);
        }

        public string Name { get; }

        public IEnumerable<HighlightingColor> NamedHighlightingColors => _colors.Values;

        public HighlightingColor? GetNamedColor(string name) => _colors.GetValueOrDefault(name);
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        /// <summary>
        /// Reads the definition's name and its named &lt;Color&gt; elements (name, foreground,
        /// fontWeight, fontStyle); the resolver learns the definition under its name.
        /// </summary>
        public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
        {
            var name = string.Empty;
            var colors = new List<HighlightingColor>();
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                if (reader.LocalName == "SyntaxDefinition")
                {
                    name = reader.GetAttribute("name") ?? string.Empty;
                }
                else if (reader.LocalName == "Color" && reader.GetAttribute("name") is { } colorName)
                {
                    var foreground = reader.GetAttribute("foreground");
                    colors.Add(new HighlightingColor
                    {
                        Name = colorName,
                        Foreground = foreground is null ? null : new SimpleHighlightingBrush((Color)ColorConverter.ConvertFromString(foreground)),
                        IsBold = reader.GetAttribute("fontWeight") is { } weight ? weight == "bold" : null,
                        IsItalic = reader.GetAttribute("fontStyle") is { } style ? style == "italic" : null,
                    });
                }
            }

            var definition = new XshdHighlightingDefinition(name, colors);
            (resolver as HighlightingManager)?.RegisterHighlighting(definition);
            return definition;
        }
    }
}
