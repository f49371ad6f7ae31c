using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;

using FenbeTra.App.Markdown.Linting;

namespace FenbeTra.App
{
    public partial class LintResultsWindow : FluentWindow
    {
        /// <summary>
        /// Null when the user closed the window without double-clicking a warning
        /// (Esc, "Close"); otherwise the 1-based line number the caller should jump
        /// the editor cursor to.
        /// </summary>
        public int? SelectedLineNumber { get; private set; }

        public LintResultsWindow(IReadOnlyList<LintWarning> warnings)
        {
            this.InitializeComponent();

            // Escape closes through Close, leaving SelectedLineNumber null, the same result as the
            // Close button.
            this.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    this.Close();
                }
            };

            this.WarningsList.ItemsSource = warnings;
            this.SummaryText.Text = warnings.Count switch
            {
                0 => "No issues found.",
                1 => "1 issue found. Double-click it to jump to that line.",
                _ => $"{warnings.Count} issues found. Double-click one to jump to that line.",
            };
        }

        private void OnWarningDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click that lands on empty list space or with nothing selected is ignored
            // and keeps the window open.
            if (this.WarningsList.SelectedItem is not LintWarning warning)
            {
                return;
            }

            // The line is set before Close so the caller can read it once the window has closed.
            this.SelectedLineNumber = warning.LineNumber;
            this.Close();
        }
    }
}
