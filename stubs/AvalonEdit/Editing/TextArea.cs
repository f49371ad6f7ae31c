// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit), which is not served here: the editing area,
// caret and selection, with only the members FenbeTra calls. The text itself is edited in a plain
// WPF TextBox that the TextArea keeps in step with its TextDocument.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

public sealed class Caret
{
    private readonly TextArea _textArea;

    internal Caret(TextArea textArea) => _textArea = textArea;

    public int Offset
    {
        get => _textArea.TextBox.CaretIndex;
        set => _textArea.TextBox.CaretIndex = Math.Clamp(value, 0, _textArea.Document.TextLength);
    }

    /// <summary>The caret's rectangle in document coordinates (the text box's, plus its scroll).</summary>
    public Rect CalculateCaretRectangle()
    {
        var box = _textArea.TextBox;
        var rect = box.GetRectFromCharacterIndex(box.CaretIndex);
        return rect.IsEmpty ? Rect.Empty : new Rect(rect.X + box.HorizontalOffset, rect.Y + box.VerticalOffset, rect.Width, rect.Height);
    }
}

/// <summary>A selected range of a text area.</summary>
public sealed class Selection
{
    private Selection(int startOffset, int endOffset)
    {
        StartOffset = startOffset;
        EndOffset = endOffset;
    }

    public int StartOffset { get; }
    public int EndOffset { get; }
    public int Length => EndOffset - StartOffset;
    public bool IsEmpty => Length == 0;

    public static Selection Create(TextArea textArea, int startOffset, int endOffset) =>
        new(Math.Min(startOffset, endOffset), Math.Max(startOffset, endOffset));
}

public class TextArea : Grid
{
    private bool _syncing;

    public TextArea()
    {
        Caret = new Caret(this);
        TextBox = new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            TextWrapping = TextWrapping.NoWrap,
            // AvalonEdit keeps showing the selection while another control (the find bar) has focus.
            IsInactiveSelectionHighlightEnabled = true,
        };
        TextView.TextBox = TextBox;
        Children.Add(TextView);
        Children.Add(TextBox);
        Document = new TextDocument();
        TextBox.TextChanged += (_, _) =>
        {
            if (_syncing)
            {
                return;
            }

            _syncing = true;
            Document.Text = TextBox.Text;
            _syncing = false;
            TextView.Redraw();
        };
        TextBox.SelectionChanged += (_, _) =>
        {
            TextView.Redraw();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        };
        TextBox.PreviewTextInput += (_, e) => TextEntering?.Invoke(this, e);
        // The box inserts the text and marks the event handled; handledEventsToo hears it after
        // the text is in the box and, through TextChanged, in the document.
        TextBox.AddHandler(TextInputEvent, new TextCompositionEventHandler((_, e) => TextEntered?.Invoke(this, e)), handledEventsToo: true);
        TextBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
        {
            TextView.ScrollOffset = new Vector(e.HorizontalOffset, e.VerticalOffset);
            TextView.Redraw();
        }));
    }

    /// <summary>The box the user types in; it lies over the <see cref="TextView"/>.</summary>
    public TextBox TextBox { get; }

    public TextView TextView { get; } = new();

    public Caret Caret { get; }

    /// <summary>Raised before typed text goes into the document; setting Handled keeps it out.</summary>
    public event TextCompositionEventHandler? TextEntering;

    /// <summary>Raised after typed text has gone into the document, with the caret after it.</summary>
    public event TextCompositionEventHandler? TextEntered;

    /// <summary>Raised when the selection or the caret moves.</summary>
    public event EventHandler? SelectionChanged;

    public TextDocument Document
    {
        get => TextView.Document;
        set
        {
            TextView.Document.TextChanged -= OnDocumentTextChanged;
            TextView.Document = value;
            value.TextChanged += OnDocumentTextChanged;
            OnDocumentTextChanged(value, EventArgs.Empty);
        }
    }

    public Selection Selection
    {
        get => Selection.Create(this, TextBox.SelectionStart, TextBox.SelectionStart + TextBox.SelectionLength);
        set => TextBox.Select(value.StartOffset, value.Length);
    }

    private void OnDocumentTextChanged(object? sender, EventArgs e)
    {
        if (_syncing)
        {
            return;
        }

        // A change made through the document (a completion, a list edit) is copied into the box,
        // keeping the caret where it was as far as the new text allows.
        _syncing = true;
        var caret = TextBox.CaretIndex;
        TextBox.Text = Document.Text;
        TextBox.CaretIndex = Math.Min(caret, Document.TextLength);
        _syncing = false;
        TextView.Redraw();
    }
}
