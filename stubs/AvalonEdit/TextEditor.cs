// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit), which is not served here: the editor control,
// with only the members FenbeTra calls. It hosts one TextArea.
using System.Windows.Controls;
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

    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public int CaretOffset
    {
        get => TextArea.Caret.Offset;
        set => TextArea.Caret.Offset = value;
    }

    public void ScrollToLine(int line) => TextArea.TextBox.ScrollToLine(Math.Max(0, line - 1));

    private void OnDocumentTextChanged(object? sender, EventArgs e) => TextChanged?.Invoke(this, e);
}
