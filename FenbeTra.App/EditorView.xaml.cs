using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenbeTra.App.Editor;
using ICSharpCode.AvalonEdit.CodeCompletion;

namespace FenbeTra.App;

/// <summary>
/// The editor of the main window: AvalonEdit's TextEditor with the Markdown highlighting and the
/// placeholder renderer, its TextEntering/TextEntered handlers (slash commands and the syntax
/// suggestion lists), list continuation on Enter, the find and replace bar and the floating
/// toolbar over a selection.
/// </summary>
public partial class EditorView : UserControl
{
    /// <summary>Image files a drop hands on: the formats the exports embed.</summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff"];

    private CompletionWindow? _completionWindow;
    /// <summary>
    /// Set in TextEntering when a "\" is about to go into an empty math span: once it is typed
    /// the span is no longer empty, so TextEntered can no longer ask.
    /// </summary>
    private bool _mathCompletionPending;
    private bool _isFloatingToolbarEnabled = true;

    public EditorView()
    {
        InitializeComponent();
        Editor.SyntaxHighlighting = EditorHighlighting.Load();
        var textArea = Editor.TextArea;
        // Asked through the property on every draw, so a Func set later is the one read.
        textArea.TextView.BackgroundRenderers.Add(new PlaceholderRenderer(textArea, () => IsSyntaxSuggestionsEnabled()));
        textArea.TextEntering += OnTextEntering;
        textArea.TextEntered += OnTextEntered;
        textArea.PreviewKeyDown += OnTextAreaPreviewKeyDown;
        textArea.SelectionChanged += (_, _) => UpdateFloatingToolbar();
        textArea.TextView.ScrollOffsetChanged += (_, _) =>
        {
            UpdateFloatingToolbar();
            ScrollChanged?.Invoke(this, EventArgs.Empty);
        };
        Editor.IsKeyboardFocusWithinChanged += (_, _) => UpdateFloatingToolbar();
        Editor.PreviewDragOver += OnEditorPreviewDragOver;
        Editor.PreviewDrop += OnEditorPreviewDrop;
    }

    public ICSharpCode.AvalonEdit.TextEditor Editor => TextEditor;

    /// <summary>Read on each keystroke and each draw of the placeholder hints.</summary>
    public Func<bool> IsSyntaxSuggestionsEnabled { get; set; } = () => true;

    public bool IsFloatingToolbarEnabled
    {
        get => _isFloatingToolbarEnabled;
        set
        {
            _isFloatingToolbarEnabled = value;
            UpdateFloatingToolbar();
        }
    }

    public int FirstVisibleLineNumber
    {
        get
        {
            var textView = Editor.TextArea.TextView;
            return textView.GetDocumentLineByVisualTop(textView.ScrollOffset.Y).LineNumber;
        }
    }

    public event EventHandler<string[]>? ImageFilesDropped;

    public event EventHandler? ScrollChanged;

    public void ApplyTheme(Theme.AppThemeKind theme)
    {
        EditorHighlighting.ApplyTheme(theme, Editor.TextArea.TextView);
        // The named colours changed in place; the view draws again to show them.
        Editor.TextArea.TextView.Redraw();
    }

    public void SetEditorFont(string family, double size)
    {
        Editor.FontFamily = new FontFamily(family);
        Editor.FontSize = size;
    }

    public void InsertAtCaret(string text)
    {
        var start = Editor.SelectionStart;
        Editor.Document.Replace(start, Editor.SelectionLength, text);
        Editor.CaretOffset = start + text.Length;
    }

    public void GoToLine(int lineNumber)
    {
        var line = Editor.Document.GetLineByNumber(Math.Clamp(lineNumber, 1, Editor.Document.LineCount));
        Editor.CaretOffset = line.Offset;
        Editor.ScrollToLine(line.LineNumber);
        Editor.Focus();
    }

    public void ShowFindReplace()
    {
        FindReplaceBar.Visibility = Visibility.Visible;
        FindBox.Focus();
        FindBox.SelectAll();
    }

    private void OnTextEntering(object sender, TextCompositionEventArgs e) =>
        _mathCompletionPending = e.Text == "\\"
            && _completionWindow is null
            && IsSyntaxSuggestionsEnabled()
            && SyntaxSuggestionTriggers.IsCaretInsideEmptyMathSpan(Editor.Document, Editor.CaretOffset);

    /// <summary>
    /// Opens the list the typed character calls for. The completion segment starts where the
    /// entry's own text starts: at the "/" of a slash command, the "\" of a math command and the
    /// first letter of a chart key; right after the trigger for the others, whose entries are
    /// appended ("NOTE]" after "[!", "=300x" after the space, "{.center}" after the ")").
    /// </summary>
    private void OnTextEntered(object sender, TextCompositionEventArgs e)
    {
        var mathPending = _mathCompletionPending;
        _mathCompletionPending = false;
        if (_completionWindow is not null || e.Text.Length != 1)
        {
            return;
        }

        var document = Editor.Document;
        var caret = Editor.CaretOffset;
        var typed = e.Text[0];
        if (typed == '/' && caret - 1 == document.GetLineByOffset(caret).Offset)
        {
            ShowCompletion(SlashCommands.All, caret - 1);
            return;
        }

        if (!IsSyntaxSuggestionsEnabled())
        {
            return;
        }

        if (mathPending && typed == '\\')
        {
            ShowCompletion(MathCommandSuggestions.All, caret - 1);
        }
        else if (typed == '!' && caret >= 2 && document.GetText(caret - 2, 2) == "[!"
                 && SyntaxSuggestionTriggers.IsCaretOnBlockquoteLine(document, caret))
        {
            ShowCompletion(AdmonitionSuggestions.All, caret);
        }
        else if (char.IsLetter(typed) && SyntaxSuggestionTriggers.IsFirstCharOnLineInsideFencedBlock(document, caret, "chart"))
        {
            ShowCompletion(ChartKeySuggestions.All, caret - 1);
        }
        else if (SyntaxSuggestionTriggers.IsRightAfterImagePathSpace(document, caret))
        {
            ShowCompletion(ImageSizeSuggestions.All, caret);
        }
        else if (typed == ')' && SyntaxSuggestionTriggers.IsCaretRightAfterImageClosingParen(document, caret))
        {
            ShowCompletion(ImageCenterSuggestions.All, caret);
        }
        // The keyword alone matches too, but "scale=" belongs after a space.
        else if (char.IsWhiteSpace(typed) && SyntaxSuggestionTriggers.IsRightAfterMermaidFenceKeyword(document, caret))
        {
            ShowCompletion(MermaidScaleSuggestions.All, caret);
        }
    }

    private void ShowCompletion(IEnumerable<ICompletionData> entries, int startOffset)
    {
        var window = new CompletionWindow(Editor.TextArea) { StartOffset = startOffset };
        foreach (var entry in entries)
        {
            window.CompletionList.CompletionData.Add(entry);
        }

        window.Closed += (_, _) => _completionWindow = null;
        _completionWindow = window;
        window.Show();
    }

    /// <summary>Enter inside a list item: ListContinuation's edit instead of a plain line break.</summary>
    private void OnTextAreaPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // An open completion list takes Enter itself; Enter over a selection replaces it as usual.
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None || _completionWindow is not null || Editor.SelectionLength > 0)
        {
            return;
        }

        var document = Editor.Document;
        var edit = ListContinuation.OnEnterPressed(document, Editor.CaretOffset);
        if (edit is null)
        {
            return;
        }

        // Renumber offsets refer to the text before the edit and lie on the lines after the
        // caret's, so they go first, from the last back, leaving every other offset valid.
        foreach (var renumber in edit.Renumbers.OrderByDescending(renumber => renumber.Offset))
        {
            document.Replace(renumber.Offset, renumber.Length, renumber.NewText);
        }

        document.Replace(edit.RemoveOffset, edit.RemoveLength, edit.InsertText);
        Editor.CaretOffset = edit.NewCaretOffset;
        e.Handled = true;
    }

    private void UpdateFloatingToolbar()
    {
        var textArea = Editor.TextArea;
        var caret = textArea.Caret.CalculateCaretRectangle();
        var show = _isFloatingToolbarEnabled && Editor.SelectionLength > 0 && Editor.IsKeyboardFocusWithin && !caret.IsEmpty;
        if (show)
        {
            // The caret's line (an end of the selection), in the editor's viewport.
            FloatingToolbar.PlacementRectangle = new Rect(caret.Location - textArea.TextView.ScrollOffset, caret.Size);
        }

        FloatingToolbar.IsOpen = show;
    }

    private void OnBoldClick(object sender, RoutedEventArgs e) => WrapSelection("**", "**");

    private void OnItalicClick(object sender, RoutedEventArgs e) => WrapSelection("*", "*");

    private void OnInlineCodeClick(object sender, RoutedEventArgs e) => WrapSelection("`", "`");

    private void OnLinkClick(object sender, RoutedEventArgs e)
    {
        WrapSelection("[", "]()");
        // The caret goes between the parentheses, ready for the address.
        Editor.Select(Editor.SelectionStart + Editor.SelectionLength + 2, 0);
    }

    /// <summary>The wrapped text stays selected, so another button can wrap it again (bold and italic).</summary>
    private void WrapSelection(string prefix, string suffix)
    {
        var start = Editor.SelectionStart;
        var length = Editor.SelectionLength;
        Editor.Document.Replace(start, length, prefix + Editor.Document.GetText(start, length) + suffix);
        Editor.Select(start + prefix.Length, length);
    }

    private static string[] DroppedImageFiles(DragEventArgs e) =>
        e.Data.GetData(DataFormats.FileDrop) is string[] files
            ? files.Where(file => ImageExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)).ToArray()
            : [];

    /// <summary>Handled in the preview, before the text box turns file drops away.</summary>
    private void OnEditorPreviewDragOver(object sender, DragEventArgs e)
    {
        if (DroppedImageFiles(e).Length > 0)
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private void OnEditorPreviewDrop(object sender, DragEventArgs e)
    {
        var files = DroppedImageFiles(e);
        if (files.Length > 0)
        {
            e.Handled = true;
            ImageFilesDropped?.Invoke(this, files);
        }
    }

    private Regex? BuildFindRegex() =>
        FindReplaceEngine.BuildRegex(FindBox.Text, MatchCaseBox.IsChecked == true, WholeWordBox.IsChecked == true, RegexBox.IsChecked == true);

    /// <summary>
    /// Match.Result reads "$1" and "$$" in the replacement; outside regex mode a "$" means
    /// itself, so it is doubled.
    /// </summary>
    private string ReplacementTemplate() => RegexBox.IsChecked == true ? ReplaceBox.Text : ReplaceBox.Text.Replace("$", "$$");

    /// <summary>Selects the next (or previous) match from the selection, wrapping at the ends, and shows the count.</summary>
    private void Find(bool forward)
    {
        var regex = BuildFindRegex();
        var text = Editor.Text;
        FindStatusText.Text = $"{(regex is null ? 0 : FindReplaceEngine.FindAll(text, regex).Count)} match(es)";
        var match = regex is null
            ? null
            : forward
                ? FindReplaceEngine.FindNext(text, regex, Editor.SelectionStart + Editor.SelectionLength)
                : FindReplaceEngine.FindPrevious(text, regex, Editor.SelectionStart);
        if (match is null)
        {
            return;
        }

        Editor.Select(match.Offset, match.Length);
        Editor.ScrollToLine(Editor.Document.GetLineByOffset(match.Offset).LineNumber);
    }

    private void OnFindNextClick(object sender, RoutedEventArgs e) => Find(forward: true);

    private void OnFindPreviousClick(object sender, RoutedEventArgs e) => Find(forward: false);

    /// <summary>Replaces the selection only when it is itself a match, then finds the next one.</summary>
    private void OnReplaceClick(object sender, RoutedEventArgs e)
    {
        var regex = BuildFindRegex();
        var match = regex?.Match(Editor.Text, Editor.SelectionStart);
        if (match is { Success: true } && match.Index == Editor.SelectionStart && match.Length == Editor.SelectionLength)
        {
            var replacement = match.Result(ReplacementTemplate());
            Editor.Document.Replace(match.Index, match.Length, replacement);
            Editor.Select(match.Index + replacement.Length, 0);
        }

        Find(forward: true);
    }

    private void OnReplaceAllClick(object sender, RoutedEventArgs e)
    {
        var regex = BuildFindRegex();
        var (text, count) = regex is null ? (Editor.Text, 0) : FindReplaceEngine.ReplaceAll(Editor.Text, regex, ReplacementTemplate());
        if (count > 0)
        {
            Editor.Document.Replace(0, Editor.Document.TextLength, text);
        }

        FindStatusText.Text = $"{count} replacement(s)";
    }

    private void OnFindReplaceBarKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseFindReplace();
        }
        else if (e.Key == Key.Enter && ReferenceEquals(e.OriginalSource, FindBox))
        {
            Find(forward: !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        }
        else
        {
            return;
        }

        e.Handled = true;
    }

    private void OnCloseFindReplaceClick(object sender, RoutedEventArgs e) => CloseFindReplace();

    private void CloseFindReplace()
    {
        FindReplaceBar.Visibility = Visibility.Collapsed;
        Editor.Focus();
    }
}
