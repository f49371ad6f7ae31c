/*
 * Holds the user settings that PreferencesService stores as JSON. Each property's initializer is
 * the value used when the key is missing from the file or no file exists.
 */
namespace FenbeTra.App.Services;

public sealed record AppPreferences
{
    public const string DefaultEditorFontFamily = "Consolas";
    public const double DefaultEditorFontSize = 14;

    public WindowGeometry? Window { get; init; }
    public string Theme { get; init; } = "BlueprintLight";
    public bool SyntaxSuggestionsEnabled { get; init; } = true;
    public bool FloatingToolbarEnabled { get; init; } = true;
    public bool SyncScrollEnabled { get; init; } = true;
    public bool SampleDocumentDismissed { get; init; }
    /// <summary>
    /// Null means no list was stored, which differs from an empty list.
    /// </summary>
    public IReadOnlyList<string>? AiPasteRuleIds { get; init; }
    public PageSetupSettings? PageSetup { get; init; }
    public bool FileAssociationEnabled { get; init; }
    public string? StyleProfilePath { get; init; }
    public string EditorFontFamily { get; init; } = DefaultEditorFontFamily;
    public double EditorFontSize { get; init; } = DefaultEditorFontSize;
    public string CsvDelimiter { get; init; } = "Comma";
}
