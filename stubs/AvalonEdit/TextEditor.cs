// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit), which is not served here: the editor control,
// with only the members FenbeTra calls. It hosts one TextArea.
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

public class TextEditor : ContentControl
{
    public TextEditor()
    {
        Content = TextArea;
        TextArea.Document.TextChanged += OnDocumentTextChanged;
        // The editor's colours reach the area and the box (whose own style sets its colours), as
        // AvalonEdit's template uses them: background behind the text, foreground for the caret.
        // The text view draws the text, so the box's own text is transparent.
        TextArea.SetBinding(Panel.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        TextArea.TextBox.Foreground = System.Windows.Media.Brushes.Transparent;
        TextArea.TextBox.SetBinding(TextBoxBase.CaretBrushProperty, new Binding(nameof(Foreground)) { Source = this });
    }

    public TextArea TextArea { get; } = new();

    public TextDocument Document
    {
        get => TextArea.Document;
        set
        {
            TextArea.Document.TextChanged -= OnDocumentTextChanged;
            TextArea.Document = value;
            value.TextChanged += OnDocumentTextChanged;
        }
    }

    public string Text
    {
        get => Document.Text;
        set => Document.Text = value;
    }

    /// <summary>Raised after every change of the document's text.</summary>
    public event EventHandler? TextChanged;

    public IHighlightingDefinition? SyntaxHighlighting
    {
        get => TextArea.TextView.Highlighting;
        set => TextArea.TextView.Highlighting = value;
    }

    public int CaretOffset
    {
        get => TextArea.Caret.Offset;
        set => TextArea.Caret.Offset = value;
    }

    public int SelectionStart => TextArea.TextBox.SelectionStart;

    public int SelectionLength => TextArea.TextBox.SelectionLength;

    public void Select(int start, int length) => TextArea.TextBox.Select(start, length);

    public void ScrollToLine(int line) => TextArea.TextBox.ScrollToLine(Math.Max(0, line - 1));

    /// <summary>Focus given to the editor goes on to the box the user types in.</summary>
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this))
        {
            TextArea.TextBox.Focus();
        }
    }

    private void OnDocumentTextChanged(object? sender, EventArgs e) => TextChanged?.Invoke(this, e);
}
