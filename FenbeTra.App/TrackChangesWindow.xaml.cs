/*
 * Shows a line diff from a baseline text to the current text, shading added lines green and
 * removed lines red. It does not act on the user's choice itself: it sets RevertRequested or
 * MarkReviewedRequested and closes, and the caller reads the flags afterwards. Both flags stay
 * false if the window is closed with Escape or any other way. Both action buttons are disabled
 * when the diff has no added or removed lines.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenbeTra.App.Diff;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace FenbeTra.App;

public partial class TrackChangesWindow : FluentWindow
{
    /// <summary>
    /// Unchanged rows use a transparent background instead.
    /// </summary>
    private static readonly Brush AddedBackground = new SolidColorBrush(Color.FromRgb(0xE6, 0xFF, 0xEC));
    private static readonly Brush RemovedBackground = new SolidColorBrush(Color.FromRgb(0xFF, 0xEB, 0xE9));

    public bool RevertRequested { get; private set; }
    public bool MarkReviewedRequested { get; private set; }

    public TrackChangesWindow(string baselineText, string currentText)
    {
        InitializeComponent();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Escape)
            {
                Close();
            }
        };

        var diff = TextDiffer.Diff(baselineText, currentText);
        var added = diff.Count(d => d.Kind is DiffLineKind.Added);
        var removed = diff.Count(d => d.Kind is DiffLineKind.Removed);
        var hasChanges = added > 0 || removed > 0;

        SummaryText.Text = hasChanges
            ? $"{added} line(s) added, {removed} line(s) removed since the baseline was last marked reviewed."
            : "No changes since the baseline was last marked reviewed.";

        // With no changes the list is left empty, even if the diff holds unchanged lines, so only
        // the summary shows.
        DiffList.ItemsSource = hasChanges ? diff.Select(ToView).ToList() : Array.Empty<DiffLineView>();

        RevertButton.IsEnabled = hasChanges;
        MarkReviewedButton.IsEnabled = hasChanges;
    }

    private void OnRevert(object sender, RoutedEventArgs e)
    {
        // Only revert asks for confirmation; any answer but Yes leaves the window open and the
        // flag false.
        var result = MessageBox.Show(this,
            "This discards every change since the baseline was last marked reviewed and restores that earlier text. Continue?",
            "FenbeTra", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        RevertRequested = true;
        Close();
    }

    private void OnMarkReviewed(object sender, RoutedEventArgs e)
    {
        MarkReviewedRequested = true;
        Close();
    }

    /// <summary>
    /// The two-character prefixes keep the text aligned: "+ " for added lines, "- " for removed
    /// lines and two spaces for all others.
    /// </summary>
    private static DiffLineView ToView(DiffLine line) => line.Kind switch
    {
        DiffLineKind.Added => new DiffLineView("+ " + line.Text, AddedBackground),
        DiffLineKind.Removed => new DiffLineView("- " + line.Text, RemovedBackground),
        _ => new DiffLineView("  " + line.Text, Brushes.Transparent),
    };

    private sealed record DiffLineView(string DisplayText, Brush Background);
}
