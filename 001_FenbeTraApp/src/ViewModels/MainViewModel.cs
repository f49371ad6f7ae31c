// TEMP placeholder: replaced by the `window` helper before merge.
using CommunityToolkit.Mvvm.ComponentModel;

namespace FenbeTra.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public string AppVersion => throw new InvalidOperationException("TEMP");
    public string? LicensedToName => throw new InvalidOperationException("TEMP");
    public DateTime? LicenseExpiresAtUtc => throw new InvalidOperationException("TEMP");
    public string? AvailableUpdateVersion { get; set; }
    public bool IsDirty => throw new InvalidOperationException("TEMP");
    public string? CurrentFilePath => throw new InvalidOperationException("TEMP");
    public string MarkdownText => throw new InvalidOperationException("TEMP");
    public void OpenFileFromCommandLine(string path) => throw new InvalidOperationException("TEMP");
    public void PromptForRecoveryIfNeeded() => throw new InvalidOperationException("TEMP");
    public Services.AppPreferences Preferences => throw new InvalidOperationException("TEMP"); // TEMP until window merge
    public void UpdatePreferences(Func<Services.AppPreferences, Services.AppPreferences> change) => throw new InvalidOperationException("TEMP"); // TEMP until window merge
    public string? DocumentDirectory => throw new InvalidOperationException("TEMP"); // TEMP until window merge
    public string ReviewBaseline => throw new InvalidOperationException("TEMP"); // TEMP until window merge
    public void MarkReviewed() => throw new InvalidOperationException("TEMP"); // TEMP until window merge
    public void RevertToBaseline() => throw new InvalidOperationException("TEMP"); // TEMP until window merge
    public bool OpenDocument(string path) => throw new InvalidOperationException("TEMP"); // TEMP until window merge
    public char CsvDelimiterChar => throw new InvalidOperationException("TEMP"); // TEMP until window merge
}
