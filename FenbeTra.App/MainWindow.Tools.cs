using System.IO;
using System.Windows;
using FenbeTra.App.AiStrip;
using FenbeTra.App.Editor;
using FenbeTra.App.Markdown.Linting;
using FenbeTra.App.Packaging;
using FenbeTra.App.Services;
using Microsoft.Win32;

namespace FenbeTra.App;

/// <summary>
/// The Tools, Insert and paste commands of the main window: each one hands the current document to
/// its engine and its window, and puts what comes back into the editor or a file.
/// </summary>
public partial class MainWindow
{
    private const string ImageFileFilter =
        "Images (*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff|All files (*.*)|*.*";

    /// <summary>
    /// The file name offered by the save dialogs and used inside a package. An unsaved document
    /// has none of its own.
    /// </summary>
    private string DocumentBaseName => Path.GetFileNameWithoutExtension(_viewModel.CurrentFilePath) ?? "Untitled";

    private async void OnExportPdfClick(object sender, RoutedEventArgs e)
    {
        var preferences = _viewModel.Preferences;
        // The header's date is the file's own; an unsaved document is dated now.
        var lastWriteTime = _viewModel.CurrentFilePath is { } path ? File.GetLastWriteTime(path) : DateTime.Now;
        var document = await _questPdfRenderer.BuildAsync(
            _viewModel.MarkdownText,
            _pipelineFactory.Pipeline,
            preferences.PageSetup ?? new PageSetupSettings(),
            _viewModel.DocumentDirectory,
            _styleService.Load(preferences.StyleProfilePath),
            lastWriteTime,
            _viewModel.CsvDelimiterChar);

        // The preview window prints and saves the PDF itself.
        var preview = new ReportPreviewWindow(document, $"PDF preview - {DocumentBaseName}", DocumentBaseName) { Owner = this };
        await preview.LoadAsync();
        preview.ShowDialog();
    }

    private void OnExportDocxClick(object sender, RoutedEventArgs e)
    {
        if (AskSavePath(".docx", "Word documents (*.docx)|*.docx") is not { } path)
        {
            return;
        }

        var bytes = _docxRenderer.Build(_viewModel.MarkdownText, _pipelineFactory.Pipeline, _viewModel.DocumentDirectory,
            _styleService.Load(_viewModel.Preferences.StyleProfilePath), _viewModel.CsvDelimiterChar);
        ExportGuard.TryRun(this, () => File.WriteAllBytes(path, bytes));
    }

    private void OnExportHtmlClick(object sender, RoutedEventArgs e)
    {
        if (AskSavePath(".html", "HTML files (*.html)|*.html") is not { } path)
        {
            return;
        }

        var html = _htmlRenderer.Build(_viewModel.MarkdownText, _pipelineFactory.Pipeline, _viewModel.DocumentDirectory,
            _styleService.Load(_viewModel.Preferences.StyleProfilePath), _viewModel.CsvDelimiterChar);
        ExportGuard.TryRun(this, () => File.WriteAllText(path, html));
    }

    private void OnExportPackageClick(object sender, RoutedEventArgs e)
    {
        if (AskSavePath(".zip", "Document packages (*.zip)|*.zip") is not { } path)
        {
            return;
        }

        // The packaged file is always named .md, because Import looks for *.md at the archive root.
        ExportGuard.TryRun(this, () => DocumentPackager.Export(DocumentBaseName + ".md", _viewModel.MarkdownText,
            _viewModel.DocumentDirectory, _pipelineFactory.Pipeline, path));
    }

    private void OnImportPackageClick(object sender, RoutedEventArgs e)
    {
        var zipDialog = new OpenFileDialog { Filter = "Document packages (*.zip)|*.zip" };
        if (zipDialog.ShowDialog(this) != true)
        {
            return;
        }

        var folderDialog = new OpenFolderDialog { Title = "Choose the folder to unpack the document into" };
        if (folderDialog.ShowDialog(this) != true)
        {
            return;
        }

        string markdownPath;
        try
        {
            // A folder of its own, named after the package, so another document already in the
            // chosen folder is not the one opened.
            markdownPath = DocumentPackager.Import(zipDialog.FileName,
                Path.Combine(folderDialog.FolderName, Path.GetFileNameWithoutExtension(zipDialog.FileName)));
        }
        // InvalidDataException covers both a file that is not a zip and a zip without a Markdown file.
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"The package could not be opened.\n\n({ex.Message})", "FenbeTra", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (ConfirmReplaceDocument())
        {
            OpenDocument(markdownPath);
        }
    }

    private void OnLintClick(object sender, RoutedEventArgs e)
    {
        // An unsaved document has no folder, so its relative paths resolve nowhere and are reported
        // as missing.
        var warnings = MarkdownLinter.Lint(_viewModel.MarkdownText, _pipelineFactory.Pipeline,
            _viewModel.DocumentDirectory ?? string.Empty, _viewModel.CsvDelimiterChar);
        var results = new LintResultsWindow(warnings) { Owner = this };
        results.ShowDialog();
        if (results.SelectedLineNumber is int lineNumber)
        {
            EditorHost.GoToLine(lineNumber);
        }
    }

    private void OnTrackChangesClick(object sender, RoutedEventArgs e)
    {
        var changes = new TrackChangesWindow(_viewModel.ReviewBaseline, _viewModel.MarkdownText) { Owner = this };
        changes.ShowDialog();
        if (changes.RevertRequested)
        {
            _viewModel.RevertToBaseline();
        }
        else if (changes.MarkReviewedRequested)
        {
            _viewModel.MarkReviewed();
        }
    }

    private void OnPasteWithoutAiClick(object sender, RoutedEventArgs e)
    {
        if (!Clipboard.ContainsText())
        {
            MessageBox.Show(this, "The clipboard holds no text.", "FenbeTra", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Null means the rules were never chosen, so each rule starts at its default; an empty
        // saved list means the user turned them all off.
        var ruleIds = _viewModel.Preferences.AiPasteRuleIds
            ?? AiStripRules.All.Where(r => r.DefaultEnabled).Select(r => r.Id).ToList();
        var dialog = new AiStripDialog(Clipboard.GetText(), ruleIds) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.ResultText is not { } cleaned)
        {
            return;
        }

        EditorHost.InsertAtCaret(cleaned);
        _viewModel.UpdatePreferences(p => p with { AiPasteRuleIds = dialog.AppliedRuleIds });
    }

    private void OnInsertImageClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = ImageFileFilter, Multiselect = true };
        if (dialog.ShowDialog(this) == true)
        {
            InsertImages(dialog.FileNames);
        }
    }

    /// <summary>From the Insert menu and from image files dropped on the editor.</summary>
    private void InsertImages(string[] files)
    {
        if (files.Length == 0)
        {
            return;
        }

        var dialog = new InsertImageDialog(files) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is not { } options)
        {
            return;
        }

        InsertBlockAtCaret(InsertMarkdownBuilder.BuildImages(files, options, _viewModel.DocumentDirectory, _viewModel.MarkdownText));
    }

    private void OnInsertChartClick(object sender, RoutedEventArgs e)
    {
        var dialog = new InsertChartDialog(_viewModel.CsvDelimiterChar) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is not { } chart)
        {
            return;
        }

        InsertBlockAtCaret(InsertMarkdownBuilder.BuildChart(chart, _viewModel.DocumentDirectory));
    }

    /// <summary>
    /// An image paragraph, a table or a fence has to begin a line of its own, or it would join the
    /// text before the caret.
    /// </summary>
    private void InsertBlockAtCaret(string markdown)
    {
        var editor = EditorHost.Editor;
        var atLineStart = editor.CaretOffset == 0 || editor.Document.GetCharAt(editor.CaretOffset - 1) == '\n';
        EditorHost.InsertAtCaret(atLineStart ? markdown : "\n" + markdown);
    }

    /// <summary>The chosen path, or null when the user cancels.</summary>
    private string? AskSavePath(string extension, string filter)
    {
        var dialog = new SaveFileDialog { FileName = DocumentBaseName + extension, Filter = filter };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }
}
