using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenbeTra.App.Markdown.Chart;
using FenbeTra.App.Markdown.Csv;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace FenbeTra.App;

/// <summary>
///     Collects the options for a chart block that is inserted into the editor.
///     The CSV file is picked through a file dialog and its header row fills the column lists.
/// </summary>
public partial class InsertChartDialog : FluentWindow
{
    private readonly char _csvDelimiter;
    private IReadOnlyList<string> _allColumns = Array.Empty<string>();

    /// <summary>
    ///     <paramref name="csvDelimiter" /> is the editor's active delimiter, applied when its
    ///     header row is read.
    /// </summary>
    public InsertChartDialog(char csvDelimiter = ',')
    {
        InitializeComponent();
        _csvDelimiter = csvDelimiter;

        ChartTypeCombo.ItemsSource = Enum.GetValues<ChartType>();
        ChartTypeCombo.SelectedItem = ChartType.Line;

        ChartScaleCombo.ItemsSource = Enum.GetValues<ChartScale>();
        ChartScaleCombo.SelectedItem = ChartScale.Linear;
    }

    /// <summary>Set when the user chooses <c>Insert</c>.</summary>
    public ChartInsertResult? Result { get; private set; }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        CsvPathText.Text = dialog.FileName;
        LoadColumns(dialog.FileName);
    }

    private void LoadColumns(string csvFilePath)
    {
        try
        {
            var rows = CsvParser.Parse(File.ReadAllText(csvFilePath), _csvDelimiter);
            // Only the header row is kept; a file with no rows leaves both column lists empty.
            _allColumns = rows.Count > 0 ? rows[0] : Array.Empty<string>();
        }
        catch (IOException)
        {
            _allColumns = Array.Empty<string>();
        }

        XColumnCombo.ItemsSource = _allColumns;
        // With columns present the first becomes X, which also fires OnXColumnChanged and rebuilds
        // the Y list.
        XColumnCombo.SelectedIndex = _allColumns.Count > 0 ? 0 : -1;
        RefreshYColumnsList();
        // A new file clears any earlier error, because the message may no longer apply.
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void OnXColumnChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshYColumnsList();
    }

    /// <summary>
    ///     Rebuilds the Y-column candidate list, excluding whichever column is currently the X
    ///     axis, and carrying selection and legend-label state forward for columns that were
    ///     already listed under the same name.
    /// </summary>
    private void RefreshYColumnsList()
    {
        var xColumn = XColumnCombo.SelectedItem as string;
        // DistinctBy keeps the first entry per name, because ToDictionary throws on duplicate keys
        // when a header repeats a column name.
        var previous =
            (YColumnsList.ItemsSource as IEnumerable<SelectableColumn>)?.DistinctBy(c => c.Name).ToDictionary(c => c.Name)
            ?? new Dictionary<string, SelectableColumn>();
        // Entries are reused by name, so a column's tick and legend text survive changing the X
        // column or reloading a file with the same headers; a column that becomes X drops out and
        // returns with its old state.
        YColumnsList.ItemsSource = _allColumns
            .Where(c => c != xColumn)
            .Select(c => previous.TryGetValue(c, out var existing) ? existing : new SelectableColumn
                { Name = c, IsSelected = false, SeriesLabel = c })
            .ToList();
    }

    private void OnInsertClick(object sender, RoutedEventArgs e)
    {
        var selectedColumns =
            (YColumnsList.ItemsSource as IEnumerable<SelectableColumn>)?.Where(c => c.IsSelected).ToList()
            ?? [];
        var yColumns = selectedColumns.Select(c => c.Name).ToList();
        // A series' name stays null when its legend entry would just repeat its column name.
        var seriesLabels = selectedColumns
            .Select(c => string.IsNullOrWhiteSpace(c.SeriesLabel) || c.SeriesLabel == c.Name
                ? null
                : c.SeriesLabel)
            .ToList();
        // When every label is null the whole list is passed as null, so a result with no custom
        // legend looks the same as one built without SeriesLabels.
        var anySeriesLabel = seriesLabels.Any(label => label != null);

        // The pattern match also binds xColumn, which the result further down relies on.
        if (string.IsNullOrEmpty(CsvPathText.Text) || XColumnCombo.SelectedItem is not string xColumn ||
            yColumns.Count == 0)
        {
            ErrorText.Text = "Choose a CSV file, an X column, and at least one Y column.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // The checks stop at the first bound that fails, and the other out values are then never
        // read.
        if (!TryParseOptionalNumber(XMinText.Text, out var xMin)
            || !TryParseOptionalNumber(XMaxText.Text, out var xMax)
            || !TryParseOptionalNumber(YMinText.Text, out var yMin)
            || !TryParseOptionalNumber(YMaxText.Text, out var yMax))
        {
            ErrorText.Text = "Axis range values must be plain numbers, or left blank.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        Result = new ChartInsertResult(
            (ChartType)ChartTypeCombo.SelectedItem,
            (ChartScale)ChartScaleCombo.SelectedItem,
            NullIfBlank(TitleText.Text),
            xColumn,
            yColumns,
            NullIfBlank(XLabelText.Text),
            NullIfBlank(YLabelText.Text),
            CsvPathText.Text,
            NullIfBlank(CrossReferenceLabelText.Text),
            xMin,
            xMax,
            yMin,
            yMax,
            anySeriesLabel ? seriesLabels : null);
        // Setting DialogResult closes the dialog; Result is only set on this path, so a cancelled
        // dialog leaves it null.
        DialogResult = true;
    }

    /// <summary>
    /// Trims kept text, so a title of "  Sales " becomes "Sales".
    /// </summary>
    private static string? NullIfBlank(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Parses an optional axis bound; blank is always valid and means the limit stays automatic.</summary>
    private static bool TryParseOptionalNumber(string text, out double? value)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            value = null;
            return true;
        }

        // Parsing uses the invariant culture, so "1.5" is read the same on every machine, while
        // "1,5" fails; Float allows a sign and an exponent, as in "-2e3".
        if (double.TryParse(
                text.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed))
        {
            value = parsed;
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>One CSV column offered as a candidate Y series, carrying its own legend label.</summary>
    private sealed class SelectableColumn
    {
        public required string Name { get; init; }
        public bool IsSelected { get; set; }
        public string SeriesLabel { get; set; } = "";
    }
}
