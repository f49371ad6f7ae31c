using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace FenbeTra.App
{
    /// <summary>
    /// Result of the insert-image dialog. <c>Width</c> is null when the user
    /// leaves the width blank (meaning "natural size, capped to the page").
    /// <c>Center</c> and <c>CrossReferenceLabel</c> are only ever non-default
    /// when <c>InsertAsTable</c> is false - the two aren't offered together,
    /// because a table cell's content isn't scanned for <c>{#fig:...}</c>
    /// cross-reference labels, so any label/center intent would be silently
    /// left unused.
    /// </summary>
    public sealed record ImageInsertOptions(string? AltText, int? Width, bool Center, string? CrossReferenceLabel,
                                            bool InsertAsTable, ImageTableLayout TableLayout, int TableColumns,
                                            bool TableIncludeHeader);

    public partial class InsertImageDialog : FluentWindow
    {
        private const string CrossReferenceHint =
            "Optional - used as a base name, each image gets its own numbered label (e.g. \"photo\" -> fig:photo-1, fig:photo-2, ...). Leave blank to derive one from each file name instead. A labeled image is automatically centered and gets a numbered caption, whether or not \"Center on the page\" is checked.";

        private const string TableModeCrossReferenceHint =
            "Not available when arranging images into a table - a table cell's content isn't scanned for labels.";

        public InsertImageDialog(IReadOnlyList<string> filePaths)
        {
            this.InitializeComponent();
            // Checking Grid here fires OnTableLayoutChanged, so the column box starts visible and
            // a Grid layout is always selected even though the table panel is still collapsed.
            this.TableLayoutGridRadio.IsChecked = true;

            this.FilesSummaryText.Text = $"{filePaths.Count} images selected:";
            // Only the file names are listed; the full paths are not kept by this dialog.
            this.FilesList.ItemsSource = filePaths.Select(Path.GetFileName).ToList();

            this.CrossReferenceHintText.Text = CrossReferenceHint;
        }

        public ImageInsertOptions? Result { get; private set; }

        /// <summary>
        /// Shows/hides the table-only options (layout + column count/header) and
        /// toggles the reference-label box's enabled state - while turning table
        /// mode on, the label is cleared and disabled since it has no effect there.
        /// </summary>
        private void OnInsertAsTableChanged(object sender, RoutedEventArgs e)
        {
            var inTableMode = this.InsertAsTableCheck.IsChecked == true;

            this.TableOptionsPanel.Visibility = inTableMode ? Visibility.Visible : Visibility.Collapsed;

            // Centering has no effect inside a table cell - same trade-off as the
            // reference label already being disabled in table mode.
            this.CenterCheck.IsEnabled = !inTableMode;
            // Only turning table mode on clears the check; turning it off re-enables the box but
            // leaves it unchecked.
            if (inTableMode)
            {
                this.CenterCheck.IsChecked = false;
            }

            this.CrossReferenceLabelText.IsEnabled = !inTableMode;
            if (inTableMode)
            {
                // The label text is dropped, not kept, so leaving table mode again starts with an
                // empty label.
                this.CrossReferenceLabelText.Text = "";
            }

            this.CrossReferenceHintText.Text = inTableMode ? TableModeCrossReferenceHint : CrossReferenceHint;
        }

        /// <summary>Shows the column-count box only while the Grid layout is selected.</summary>
        private void OnTableLayoutChanged(object sender, RoutedEventArgs e)
        {
            this.GridColumnsPanel.Visibility = this.TableLayoutGridRadio.IsChecked == true
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void OnInsertClick(object sender, RoutedEventArgs e)
        {
            // Width is checked before the column count, so when both are invalid only the width
            // error shows.
            var widthText = this.WidthText.Text.Trim();
            int? width = null;
            if (widthText.Length > 0)
            {
                if (!int.TryParse(widthText, out var parsed) || parsed <= 0)
                {
                    this.ErrorText.Text = "Enter the width as a positive whole number, or leave it blank.";
                    this.ErrorText.Visibility = Visibility.Visible;
                    return;
                }
                width = parsed;
            }

            var inTableMode = this.InsertAsTableCheck.IsChecked == true;
            // Anything other than Notes falls back to Grid, so the layout value is valid even when
            // table mode is off and the radios were never touched.
            var tableLayout = this.TableLayoutNotesRadio.IsChecked == true ? ImageTableLayout.ImageWithNotes : ImageTableLayout.Grid;
            // The column count stays 3 unless the Grid table is chosen, so Notes layouts and
            // non-table inserts never fail on a bad column box.
            var tableColumns = 3;
            if (inTableMode && tableLayout == ImageTableLayout.Grid)
            {
                // TryParse writes 0 on failure, but this path returns before that value can reach
                // the result.
                if (!int.TryParse(this.TableColumnsText.Text.Trim(), out tableColumns) || tableColumns < 1)
                {
                    this.ErrorText.Text = "Enter a whole number of 1 or more for the number of table columns.";
                    this.ErrorText.Visibility = Visibility.Visible;
                    return;
                }
            }

            this.Result = new ImageInsertOptions(
                AltText: NullIfBlank(this.AltText.Text),
                Width: width,
                Center: this.CenterCheck.IsEnabled && this.CenterCheck.IsChecked == true,
                CrossReferenceLabel: this.CrossReferenceLabelText.IsEnabled
                    ? NullIfBlank(this.CrossReferenceLabelText.Text)
                    : null,
                InsertAsTable: inTableMode,
                TableLayout: tableLayout,
                TableColumns: tableColumns,
                TableIncludeHeader: this.TableHeaderCheck.IsChecked == true);
            // Setting DialogResult closes the dialog; an error path returns first, leaving Result
            // null and the dialog open with the message shown.
            this.DialogResult = true;
        }

        /// <summary>
        /// Whitespace-only input becomes null, and "  photo " becomes "photo".
        /// </summary>
        private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
