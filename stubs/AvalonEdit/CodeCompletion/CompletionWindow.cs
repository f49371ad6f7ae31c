// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit), which is not served here: the completion
// window, with only the members FenbeTra calls. A popup under the caret lists the entries whose
// Text holds what was typed since StartOffset; Enter, Tab or a double click completes the chosen
// one, and Escape, a blank typed, a caret outside the typed text or lost focus closes it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

/// <summary>The list of a completion window; <see cref="CompletionData"/> is filled before Show.</summary>
public class CompletionList : ListBox
{
    public CompletionList()
    {
        DisplayMemberPath = nameof(ICompletionData.Content);
        MaxHeight = 220;
        // Neither the list nor its items take focus, so the caret stays in the editor when an
        // entry is clicked.
        Focusable = false;
        ItemContainerStyle = new Style(typeof(ListBoxItem)) { Setters = { new Setter(FocusableProperty, false) } };
        // An item that takes no focus is not selected by a click, so the click selects the item
        // under the mouse here, and a double click completes that one.
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (ContainerFromElement((DependencyObject)e.OriginalSource) is ListBoxItem item)
            {
                item.IsSelected = true;
            }
        };
    }

    public IList<ICompletionData> CompletionData { get; } = new List<ICompletionData>();
}

public class CompletionWindow
{
    private readonly Popup _popup;
    private readonly TextBlock _description = new() { MaxWidth = 320, Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
    private bool _isOpen;

    public CompletionWindow(TextArea textArea)
    {
        TextArea = textArea;
        StartOffset = EndOffset = textArea.Caret.Offset;
        CompletionList.SelectionChanged += (_, _) =>
            _description.Text = (CompletionList.SelectedItem as ICompletionData)?.Description.ToString();
        CompletionList.MouseDoubleClick += (_, e) => RequestInsertion(e);
        _popup = new Popup
        {
            PlacementTarget = textArea,
            Placement = PlacementMode.Bottom,
            Child = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = SystemColors.ActiveBorderBrush,
                Background = SystemColors.WindowBrush,
                Child = new StackPanel { Children = { CompletionList, _description } },
            },
        };
    }

    public TextArea TextArea { get; }

    public CompletionList CompletionList { get; } = new();

    /// <summary>Start of the text the chosen entry replaces; the caret when the window is made, by default.</summary>
    public int StartOffset { get; set; }

    /// <summary>End of that text: the caret, as it moves while the user types.</summary>
    public int EndOffset { get; set; }

    public event EventHandler? Closed;

    public void Show()
    {
        _isOpen = true;
        var box = TextArea.TextBox;
        box.PreviewKeyDown += OnPreviewKeyDown;
        box.TextChanged += OnTextOrCaretChanged;
        box.SelectionChanged += OnTextOrCaretChanged;
        box.LostKeyboardFocus += OnLostKeyboardFocus;
        OnTextOrCaretChanged(box, EventArgs.Empty);
        if (!_isOpen)
        {
            return;
        }

        var caret = TextArea.Caret.CalculateCaretRectangle();
        if (!caret.IsEmpty)
        {
            _popup.PlacementRectangle = new Rect(caret.Location - TextArea.TextView.ScrollOffset, caret.Size);
        }

        _popup.IsOpen = true;
    }

    public void Close()
    {
        if (!_isOpen)
        {
            return;
        }

        _isOpen = false;
        var box = TextArea.TextBox;
        box.PreviewKeyDown -= OnPreviewKeyDown;
        box.TextChanged -= OnTextOrCaretChanged;
        box.SelectionChanged -= OnTextOrCaretChanged;
        box.LostKeyboardFocus -= OnLostKeyboardFocus;
        _popup.IsOpen = false;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Filters the list by the text typed since StartOffset; closes when nothing is left to offer.</summary>
    private void OnTextOrCaretChanged(object? sender, EventArgs e)
    {
        // The box's own text, as the document may not have caught up yet when the caret moves.
        var text = TextArea.TextBox.Text;
        var caret = TextArea.TextBox.CaretIndex;
        var typed = caret >= StartOffset && caret <= text.Length ? text[StartOffset..caret] : null;
        var matches = typed is null || typed.Any(char.IsWhiteSpace)
            ? []
            : CompletionList.CompletionData.Where(data => data.Text.Contains(typed, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0)
        {
            Close();
            return;
        }

        EndOffset = caret;
        CompletionList.ItemsSource = matches;
        CompletionList.SelectedIndex = 0;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down or Key.Up:
                var index = CompletionList.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                CompletionList.SelectedIndex = Math.Clamp(index, 0, CompletionList.Items.Count - 1);
                CompletionList.ScrollIntoView(CompletionList.SelectedItem);
                break;
            case Key.Enter or Key.Tab:
                RequestInsertion(e);
                break;
            case Key.Escape:
                Close();
                break;
            default:
                return;
        }

        e.Handled = true;
    }

    private void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => Close();

    /// <summary>Closes first, so the entry's own edit of the document does not filter the list again.</summary>
    private void RequestInsertion(EventArgs e)
    {
        if (CompletionList.SelectedItem is not ICompletionData data)
        {
            return;
        }

        var segment = new TextSegment(StartOffset, EndOffset - StartOffset);
        Close();
        data.Complete(TextArea, segment, e);
    }
}
