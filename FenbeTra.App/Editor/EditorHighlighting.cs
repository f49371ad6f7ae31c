using System;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace FenbeTra.App.Editor;

/// <summary>
/// MarkdownHighlighting.xshd is an Embedded Resource, not
/// HighlightingManager's default location (a file on disk) - AvalonEdit needs
/// it resolved into an IHighlightingDefinition itself.
/// </summary>
public static class EditorHighlighting
{
    /// <summary>
    /// Cached after the first successful load and shared by every editor; ApplyTheme mutates this
    /// one instance, so a theme change recolours all editors using it.
    /// </summary>
    private static IHighlightingDefinition? _definition;

    public static IHighlightingDefinition Load()
    {
        if (_definition is not null)
        {
            return _definition;
        }

        // The resource name is namespace plus file path, so moving or renaming the xshd file or
        // the namespace makes this throw.
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("FenbeTra.App.Editor.MarkdownHighlighting.xshd")
                ?? throw new InvalidOperationException("Embedded resource FenbeTra.App.Editor.MarkdownHighlighting.xshd not found.");
        using var reader = new XmlTextReader(stream);
        // Passing HighlightingManager.Instance as the resolver lets the definition resolve rule
        // sets it imports by name.
        _definition = HighlightingLoader.Load(reader, HighlightingManager.Instance);
        return _definition;
    }

    /// <summary>
    /// Tuned for readable contrast rather than faithful VS Code Markdown
    /// colours. Only the app's own light/dark theme is tracked: the light
    /// theme gets the light palette, every other theme the dark one.
    /// </summary>
    public static void ApplyTheme(Theme.AppThemeKind theme, ICSharpCode.AvalonEdit.Rendering.TextView textView)
    {
        var definition = Load();
        // Only BlueprintLight selects the light palette; any other or newly added theme kind falls
        // through to dark.
        var palette = theme switch
        {
            Theme.AppThemeKind.BlueprintLight => LightPalette,
            _ => DarkPalette,
        };
        foreach (var (name, color) in palette)
        {
            // A palette name missing from the xshd is skipped rather than failing, so the two
            // lists can drift without error.
            var highlighting = definition.GetNamedColor(name);
            if (highlighting is not null)
            {
                highlighting.Foreground = new SimpleHighlightingBrush(color);
            }
        }

        // Link text is drawn with TextView.LinkTextForegroundBrush, a separate
        // setting from the named highlighting colours - hence set here as its
        // own step after the loop above.
        var linkColor = palette.First(pair => pair.Name == "Link").Color;
        textView.LinkTextForegroundBrush = new SolidColorBrush(linkColor);
    }

    private static readonly (string Name, Color Color)[] DarkPalette =
    [
        // Plain RGB values chosen for legibility against the dark editor
        // background, not derived from CSS variables at runtime.
        ("Heading", Color.FromRgb(0x4F, 0xC1, 0xFF)),
        ("InlineCode", Color.FromRgb(0xCE, 0x91, 0x78)),
        ("CodeBlock", Color.FromRgb(0x6A, 0x99, 0x55)),
        ("Link", Color.FromRgb(0x8A, 0xB4, 0xF8)),
        ("Blockquote", Color.FromRgb(0x8A, 0x9C, 0x5B)),
        ("Admonition", Color.FromRgb(0xD7, 0xBA, 0x7D)),
        ("ListMarker", Color.FromRgb(0xD7, 0xBA, 0x7D)),
        ("HorizontalRule", Color.FromRgb(0x9A, 0xA0, 0xA6)),
        ("MathDelimiter", Color.FromRgb(0xC5, 0x86, 0xC0)),
        ("MathCommand", Color.FromRgb(0x4E, 0xC9, 0xB0)),
        ("MathBrace", Color.FromRgb(0xD4, 0xD4, 0xD4)),
    ];

    private static readonly (string Name, Color Color)[] LightPalette =
    [
        ("Heading", Color.FromRgb(0x00, 0x52, 0xCC)),
        ("InlineCode", Color.FromRgb(0xA3, 0x36, 0x02)),
        ("CodeBlock", Color.FromRgb(0x1A, 0x7F, 0x37)),
        ("Link", Color.FromRgb(0x08, 0x5A, 0xB8)),
        ("Blockquote", Color.FromRgb(0x4B, 0x6B, 0x2E)),
        ("Admonition", Color.FromRgb(0x8A, 0x6D, 0x00)),
        ("ListMarker", Color.FromRgb(0x8A, 0x6D, 0x00)),
        ("HorizontalRule", Color.FromRgb(0x6B, 0x72, 0x80)),
        ("MathDelimiter", Color.FromRgb(0x9A, 0x2F, 0x94)),
        ("MathCommand", Color.FromRgb(0x0F, 0x76, 0x6E)),
        ("MathBrace", Color.FromRgb(0x37, 0x41, 0x51)),
    ];
}
