/*
 * Drives MainViewModel through open, edit, save, recovery and preferences over real services
 * rooted in a temporary folder. xUnit makes a new class instance for each test, so each test gets
 * its own folder, and Dispose deletes it. Start builds a fresh view model over the same folder
 * each time it is called. A second Start in the same test therefore acts as a restart that reads
 * what the first left on disk: recovery copies, recent files, preferences and whether the sample
 * document was dismissed.
 */
using FenbeTra.App.Services;
using FenbeTra.App.ViewModels;
using Xunit;

namespace FenbeTra.Tests;

public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// Created once per test instance; every service below shares this folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fenbetra-window-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A start of the app over services in the temporary folder.</summary>
    private MainViewModel Start() => new(
        new DocumentService(_dir),
        new PreferencesService(_dir),
        new RecoveryService(Path.Combine(_dir, "recovery")),
        new LicenseService(_dir));

    private string WriteFile(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void OpenEditSave_TracksDirtyWritesTheFileAndPutsItFirstInRecent()
    {
        // Opening doc.md, then other.md, then doc.md again should leave the recent list as doc.md
        // then other.md, with no duplicate.
        var other = WriteFile("other.md", "other");
        var path = WriteFile("doc.md", "# Title");
        var viewModel = Start();
        Assert.True(viewModel.OpenDocument(path));
        Assert.True(viewModel.OpenDocument(other));

        viewModel.MarkdownText = "other, edited";
        Assert.True(viewModel.IsDirty);
        Assert.Equal("other.md *", viewModel.DocumentTitle);
        // Typing the file's text back clears IsDirty, so dirty means the text differs from the
        // saved text, not that an edit happened.
        viewModel.MarkdownText = "other";
        Assert.False(viewModel.IsDirty);

        viewModel.OpenDocument(path);
        viewModel.MarkdownText = "# Title\n\nMore";
        viewModel.Save(viewModel.CurrentFilePath!);

        Assert.False(viewModel.IsDirty);
        Assert.Equal("# Title\n\nMore", File.ReadAllText(path));
        Assert.Equal([path, other], viewModel.RecentFiles);
    }

    [Fact]
    public void OpenDocument_UnreadableFile_KeepsTheCurrentDocument()
    {
        var viewModel = Start();
        viewModel.MarkdownText = "draft";

        // A missing file makes OpenDocument return false and leaves the unsaved draft, the absent
        // path and the dirty state as they were.
        Assert.False(viewModel.OpenDocument(Path.Combine(_dir, "missing.md")));
        Assert.Equal("draft", viewModel.MarkdownText);
        Assert.Null(viewModel.CurrentFilePath);
        Assert.True(viewModel.IsDirty);
    }

    [Fact]
    public void SampleDocument_ShownUntilANewDocumentDismissesItForGood()
    {
        var first = Start();
        Assert.Equal(DefaultDocument.Text, first.MarkdownText);
        Assert.False(first.IsDirty);

        first.NewDocument();

        Assert.Equal("", first.MarkdownText);
        Assert.Equal("", Start().MarkdownText);
    }

    [Theory]
    [InlineData("# Saved", false)]
    [InlineData("# Saved, then edited", true)]
    public void Recovery_OfferedAtStartOnlyWhenTheCopyDiffersFromTheFile(string copy, bool offered)
    {
        var path = WriteFile("doc.md", "# Saved");
        new RecoveryService(Path.Combine(_dir, "recovery")).Save(path, copy);
        var viewModel = Start();
        var asked = 0;
        // ++asked > 0 is always true, so this stub counts each prompt and accepts it.
        viewModel.Confirm = _ => ++asked > 0;
        viewModel.OpenFileFromCommandLine(path);

        viewModel.PromptForRecoveryIfNeeded();

        Assert.Equal(offered ? 1 : 0, asked);
        // When the copy equals the file, no prompt is shown and the file's text stays; when it
        // differs, the accepted copy replaces the text and leaves it dirty.
        Assert.Equal(copy, viewModel.MarkdownText);
        Assert.Equal(offered, viewModel.IsDirty);
    }

    [Fact]
    public void Recovery_DeclinedCopyIsNotOfferedAgain()
    {
        new RecoveryService(Path.Combine(_dir, "recovery")).Save(null, "lost text");
        var asked = 0;
        var first = Start();
        // ++asked < 0 is always false, so this stub counts each prompt and declines it.
        first.Confirm = _ => ++asked < 0;
        first.PromptForRecoveryIfNeeded();

        var second = Start();
        second.Confirm = _ => ++asked < 0;
        second.PromptForRecoveryIfNeeded();

        // The second start does not ask again and shows the sample document, so declining
        // discarded the copy.
        Assert.Equal(1, asked);
        Assert.Equal(DefaultDocument.Text, second.MarkdownText);
    }

    [Fact]
    public void Recovery_DirtyTextKeptOnTheTimerAndClearedBySaving()
    {
        var path = WriteFile("doc.md", "# Saved");
        var recovery = new RecoveryService(Path.Combine(_dir, "recovery"));
        var viewModel = Start();
        viewModel.OpenDocument(path);
        viewModel.SaveRecovery();
        // Comparing against "" means any stored non-empty copy would come back, so null proves
        // that a clean document stored nothing.
        Assert.Null(recovery.TryLoad(path, ""));

        viewModel.MarkdownText = "# Unsaved";
        viewModel.SaveRecovery();
        Assert.Equal("# Unsaved", recovery.TryLoad(path, ""));

        // Saving the file removes its recovery copy.
        viewModel.Save(path);
        Assert.Null(recovery.TryLoad(path, ""));
    }

    [Fact]
    public void CorruptPreferences_StartOnDefaultsAndTheNextChangeWritesACleanFile()
    {
        WriteFile("preferences.json", "{ not json");

        var viewModel = Start();
        Assert.Equal(DefaultDocument.Text, viewModel.MarkdownText);
        // Unreadable preferences fall back to defaults: the sample document and a comma delimiter.
        Assert.Equal(',', viewModel.CsvDelimiterChar);

        viewModel.UpdatePreferences(p => p with { CsvDelimiter = "Semicolon" });
        // The stored name "Semicolon" reads back as ';' in a new start, so the change rewrote the
        // corrupt file.
        Assert.Equal(';', Start().CsvDelimiterChar);
    }
}
