using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenbeTra.App.Files;
using FenbeTra.App.Markdown.Csv;
using FenbeTra.App.Services;

namespace FenbeTra.App.ViewModels;

/// <summary>
/// The open document (text, file, dirty state, recovery copy), the preferences and what the main
/// window shows. It holds no WPF type, so its document jobs run in tests; the window supplies the
/// editor, the file dialogs and the message boxes.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly DocumentService _documentService;
    private readonly PreferencesService _preferencesService;
    private readonly RecoveryService _recoveryService;

    /// <summary>The text as last opened or saved: the document is dirty while its text differs.</summary>
    private string _savedText;

    public MainViewModel(
        DocumentService documentService,
        PreferencesService preferencesService,
        RecoveryService recoveryService,
        LicenseService licenseService)
    {
        _documentService = documentService;
        _preferencesService = preferencesService;
        _recoveryService = recoveryService;
        Preferences = preferencesService.Load();
        LicensedToName = licenseService.LicensedToName;
        LicenseExpiresAtUtc = licenseService.ExpiresAtUtc;
        _recentFiles = documentService.LoadRecentFiles();

        // Until the user opens or creates a document once, the app starts on the sample.
        _savedText = Preferences.SampleDocumentDismissed ? "" : DefaultDocument.Text;
        _markdownText = _savedText;
        ReviewBaseline = _savedText;
    }

    /// <summary>Asks the user a yes/no question; the window supplies a message box.</summary>
    public Func<string, bool>? Confirm { get; set; }

    /// <summary>major.minor.build, the form the update check compares.</summary>
    public string AppVersion { get; } = typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public string? LicensedToName { get; }

    public DateTime? LicenseExpiresAtUtc { get; }

    public AppPreferences Preferences { get; private set; }

    [ObservableProperty]
    private string? _availableUpdateVersion;

    [ObservableProperty]
    private string _markdownText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DocumentTitle))]
    private bool _isDirty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DocumentTitle), nameof(DocumentDirectory))]
    private string? _currentFilePath;

    [ObservableProperty]
    private IReadOnlyList<string> _recentFiles;

    [ObservableProperty]
    private IReadOnlyList<FileTreeItem> _fileTree = [];

    [ObservableProperty]
    private DockPanelKind _activeDockPanel;

    [ObservableProperty]
    private EditorPreviewLayout _layout = EditorPreviewLayout.Both;

    [ObservableProperty]
    private VisorMode _visorMode;

    /// <summary>With <see cref="PreviewRenderCount"/>, drives the loading indicator shown until the first preview.</summary>
    [ObservableProperty]
    private bool _isPreviewLoading;

    [ObservableProperty]
    private int _previewRenderCount;

    /// <summary>The text as opened or created, or as last marked reviewed, that track changes compares against.</summary>
    public string ReviewBaseline { get; private set; }

    /// <summary>The file name (or "Untitled") with a star while there are unsaved changes.</summary>
    public string DocumentTitle =>
        (CurrentFilePath is null ? "Untitled" : Path.GetFileName(CurrentFilePath)) + (IsDirty ? " *" : "");

    /// <summary>The folder relative links resolve against; null for an unsaved document.</summary>
    public string? DocumentDirectory => CurrentFilePath is null ? null : Path.GetDirectoryName(CurrentFilePath);

    /// <summary>An unknown delimiter name in the preferences reads as a comma.</summary>
    public char CsvDelimiterChar =>
        (Enum.TryParse<CsvDelimiter>(Preferences.CsvDelimiter, out var delimiter) ? delimiter : CsvDelimiter.Comma).ToChar();

    /// <summary>Applies the change and saves the preferences at once, so a crash loses no setting.</summary>
    public void UpdatePreferences(Func<AppPreferences, AppPreferences> change)
    {
        Preferences = change(Preferences);
        _preferencesService.Save(Preferences);
    }

    public void NewDocument() => LoadDocument(null, "");

    /// <summary>False when the file cannot be read; the current document then stays.</summary>
    public bool OpenDocument(string path)
    {
        string text;
        try
        {
            text = _documentService.ReadFile(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        LoadDocument(path, text);
        AddRecentFile(path);
        return true;
    }

    /// <summary>
    /// The argument may be relative to the working folder, so it is made absolute before it
    /// becomes the document's path (its folder resolves the document's links).
    /// </summary>
    public void OpenFileFromCommandLine(string path) => OpenDocument(Path.GetFullPath(path));

    /// <summary>
    /// Writes the text to <paramref name="path"/>; IO errors reach the caller, which tells the user.
    /// The recovery copy under the previous name goes, as the text is now safe on disk.
    /// </summary>
    public void Save(string path)
    {
        _documentService.WriteFile(path, MarkdownText);
        _recoveryService.Clear(CurrentFilePath);
        _savedText = MarkdownText;
        CurrentFilePath = path;
        IsDirty = false;
        AddRecentFile(path);
    }

    /// <summary>Called on a timer: keeps a copy of unsaved text for a crash.</summary>
    public void SaveRecovery()
    {
        if (IsDirty)
        {
            _recoveryService.Save(CurrentFilePath, MarkdownText);
        }
    }

    /// <summary>Called when the user closes or replaces the document without needing its copy.</summary>
    public void ClearRecovery() => _recoveryService.Clear(CurrentFilePath);

    /// <summary>
    /// Offers the copy left by a session that ended with unsaved text, once: a declined copy is
    /// deleted.
    /// </summary>
    public void PromptForRecoveryIfNeeded()
    {
        var recovered = _recoveryService.TryLoad(CurrentFilePath, MarkdownText);
        if (recovered is null)
        {
            return;
        }

        if (Confirm?.Invoke("FenbeTra found unsaved changes from a previous session. Restore them?") == true)
        {
            MarkdownText = recovered;
        }
        else
        {
            _recoveryService.Clear(CurrentFilePath);
        }
    }

    public void MarkReviewed() => ReviewBaseline = MarkdownText;

    public void RevertToBaseline() => MarkdownText = ReviewBaseline;

    /// <summary>Clicking the open panel's icon closes it.</summary>
    [RelayCommand]
    private void ToggleDockPanel(DockPanelKind kind) =>
        ActiveDockPanel = ActiveDockPanel == kind ? DockPanelKind.None : kind;

    [RelayCommand]
    private void SetLayout(EditorPreviewLayout layout) => Layout = layout;

    [RelayCommand]
    private void SetVisorMode(VisorMode mode) => VisorMode = mode;

    partial void OnMarkdownTextChanged(string value) => IsDirty = value != _savedText;

    partial void OnCurrentFilePathChanged(string? value) => RefreshFileTree();

    partial void OnActiveDockPanelChanged(DockPanelKind value) => RefreshFileTree();

    /// <summary>Opening or creating a document dismisses the sample for good.</summary>
    private void LoadDocument(string? path, string text)
    {
        _savedText = text;
        ReviewBaseline = text;
        CurrentFilePath = path;
        MarkdownText = text;
        // Set as well, for a document whose text equals the last one's.
        IsDirty = false;
        if (!Preferences.SampleDocumentDismissed)
        {
            UpdatePreferences(p => p with { SampleDocumentDismissed = true });
        }
    }

    private void AddRecentFile(string path)
    {
        _documentService.AddRecentFile(path);
        RecentFiles = _documentService.LoadRecentFiles();
    }

    /// <summary>Walked only while the Files panel shows, as a deep folder takes a while.</summary>
    private void RefreshFileTree()
    {
        if (ActiveDockPanel == DockPanelKind.Files)
        {
            FileTree = DocumentDirectory is { } directory ? FileTreeBuilder.Build(directory) : [];
        }
    }
}
