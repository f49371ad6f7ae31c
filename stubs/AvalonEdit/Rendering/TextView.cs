// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit), which is not served here: the view layer that
// background renderers draw on and that draws the visible lines in their highlighting colours,
// with only the members FenbeTra calls.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit.Rendering;

public enum KnownLayer
{
    Background,
}

/// <summary>Draws behind or over the text of a <see cref="TextView"/>.</summary>
public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }

    void Draw(TextView textView, DrawingContext drawingContext);
}

/// <summary>
/// Lies under the editor's text box, whose own text is transparent: lets each registered background
/// renderer draw on it, then draws the text of the lines the box shows, where the box lays them out.
/// </summary>
public class TextView : FrameworkElement
{
    /// <summary>Web addresses, drawn in <see cref="LinkTextForegroundBrush"/>.</summary>
    private static readonly Regex WebAddress = new(@"\b(?:https?://|www\.)[^\s<>()\[\]""'`]*[^\s<>()\[\]""'`.,;:!?]");

    private Brush _linkTextForegroundBrush = Brushes.Blue;
    private IHighlightingDefinition? _highlighting;

    public TextView() => ClipToBounds = true;

    public TextDocument Document { get; set; } = new();

    /// <summary>The box whose lines this view draws; set by the text area.</summary>
    internal TextBox? TextBox { get; set; }

    internal IHighlightingDefinition? Highlighting
    {
        get => _highlighting;
        set
        {
            _highlighting = value;
            Redraw();
        }
    }

    private Vector _scrollOffset;

    /// <summary>How far the text is scrolled; renderers shift document coordinates by it.</summary>
    public Vector ScrollOffset
    {
        get => _scrollOffset;
        set
        {
            if (_scrollOffset == value)
            {
                return;
            }

            _scrollOffset = value;
            ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? ScrollOffsetChanged;

    /// <summary>Set after the highlighting colours on a theme change, so its redraw shows them all.</summary>
    public Brush LinkTextForegroundBrush
    {
        get => _linkTextForegroundBrush;
        set
        {
            _linkTextForegroundBrush = value;
            Redraw();
        }
    }

    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();

    public void Redraw() => InvalidateVisual();

    /// <summary>The line drawn at a height in document coordinates (0 is the top of the first line).</summary>
    public DocumentLine GetDocumentLineByVisualTop(double visualTop)
    {
        // The text box draws every line, unwrapped, at the font's line spacing, so the height
        // alone names the line.
        var lineHeight = TextElement.GetFontFamily(this).LineSpacing * TextElement.GetFontSize(this);
        var number = lineHeight > 0 ? (int)(visualTop / lineHeight) + 1 : 1;
        return Document.GetLineByNumber(Math.Clamp(number, 1, Document.LineCount));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        foreach (var renderer in BackgroundRenderers)
        {
            renderer.Draw(this, drawingContext);
        }

        DrawLines(drawingContext);
    }

    /// <summary>
    /// The text of each visible line in the box's font, each run of one colour where the box lays out
    /// its first character, so a tab or a width the box measures otherwise does not shift the rest.
    /// The spans still open where the first visible line starts are found by colouring the lines
    /// before it.
    /// </summary>
    private void DrawLines(DrawingContext drawingContext)
    {
        var box = TextBox;
        var first = box?.GetFirstVisibleLineIndex() + 1 ?? 0;
        if (box is null || first < 1 || box.Text.Length != Document.TextLength)
        {
            return;
        }

        var last = Math.Min(box.GetLastVisibleLineIndex() + 1, Document.LineCount);
        var definition = Highlighting as XshdHighlightingDefinition;
        var openSpans = new Stack<HighlightingSpan>();
        var typeface = new Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch);
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // One brush a colour name, so characters of one colour share it and form one run.
        var foreground = TextElement.GetForeground(this);
        var brushes = new Dictionary<string, Brush>();
        Brush BrushOf(string? name) =>
            name is null ? foreground
            : brushes.TryGetValue(name, out var brush) ? brush
            : brushes[name] = definition!.GetNamedColor(name)?.Foreground is SimpleHighlightingBrush named ? new SolidColorBrush(named.Color) : foreground;
        for (var number = definition is null ? first : 1; number <= last; number++)
        {
            var line = Document.GetLineByNumber(number);
            var text = Document.GetText(line.Offset, line.Length);
            var colors = definition?.HighlightLine(text, openSpans);
            if (number < first)
            {
                continue;
            }

            var runBrushes = Enumerable.Range(0, text.Length).Select(i => BrushOf(colors?[i])).ToArray();
            foreach (Match address in WebAddress.Matches(text))
            {
                Array.Fill(runBrushes, LinkTextForegroundBrush, address.Index, address.Length);
            }

            for (var start = 0; start < text.Length;)
            {
                var end = start + 1;
                while (end < text.Length && text[start] != '\t' && text[end] != '\t' && runBrushes[end] == runBrushes[start])
                {
                    end++;
                }

                var origin = box.GetRectFromCharacterIndex(line.Offset + start);
                if (text[start] != '\t' && !origin.IsEmpty)
                {
                    drawingContext.DrawText(new FormattedText(text[start..end], CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        typeface, box.FontSize, runBrushes[start], pixelsPerDip), origin.TopLeft);
                }

                start = end;
            }
        }
    }
}
