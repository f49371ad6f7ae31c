// TEMP placeholder: replaced by the `editor` helper before merge.
using System.Windows.Controls;

namespace FenbeTra.App;

public partial class EditorView : UserControl
{
    public EditorView() => InitializeComponent();

    public ICSharpCode.AvalonEdit.TextEditor Editor => TextEditor;
    public Func<bool> IsSyntaxSuggestionsEnabled { get; set; } = () => true;
    public bool IsFloatingToolbarEnabled { get; set; }
    public int FirstVisibleLineNumber => throw new InvalidOperationException("TEMP");
    public event EventHandler<string[]>? ImageFilesDropped;
    public event EventHandler? ScrollChanged;
    public void ApplyTheme(Theme.AppThemeKind theme) => throw new InvalidOperationException("TEMP");
    public void SetEditorFont(string family, double size) => throw new InvalidOperationException("TEMP");
    public void InsertAtCaret(string text) => throw new InvalidOperationException("TEMP");
    public void GoToLine(int lineNumber) => throw new InvalidOperationException("TEMP");
    public void ShowFindReplace() { ImageFilesDropped?.Invoke(this, []); ScrollChanged?.Invoke(this, EventArgs.Empty); }
}
