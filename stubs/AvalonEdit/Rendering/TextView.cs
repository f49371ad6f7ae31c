// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit), which is not served here: the view layer that
// background renderers draw on, with only the members FenbeTra calls.
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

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
/// Lies under the editor's text box and lets each registered background renderer draw on it.
/// </summary>
public class TextView : FrameworkElement
{
    public TextDocument Document { get; set; } = new();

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

    public Brush LinkTextForegroundBrush { get; set; } = Brushes.Blue;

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
    }
}
