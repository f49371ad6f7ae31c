/*
 * Tests the app's file-backed services, each over a temporary folder that is new for each test:
 * atomic writes, documents and recent files, preferences, recovery copies, snippets, style
 * profiles and local file loading. The update check tests run against an HttpListener on a
 * loopback port, reached through an environment variable the service reads. That variable is
 * process-wide, so those tests sit in their own non-parallel collection and restore the variable
 * afterwards. The last helper in that class finds a free port for the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using FenbeTra.App.Rendering;
using FenbeTra.App.Services;
using Xunit;

namespace FenbeTra.Tests;

public sealed class ServicesTests : IDisposable
{
    /// <summary>
    /// A new folder for each test; Dispose removes it and everything inside.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fenbetra-services-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void AtomicFile_ReplacesTargetWithoutBomOrLeftoverTempFile()
    {
        var path = Path.Combine(_dir, "a.txt");
        // The old content is longer than the new, so leftover trailing bytes would show in the
        // byte comparison.
        File.WriteAllText(path, "an older and longer content");

        AtomicFile.WriteAllText(path, "néw");

        // Encoding.UTF8.GetBytes adds no preamble, so equal bytes mean no BOM and no trailing
        // remnant.
        Assert.Equal(Encoding.UTF8.GetBytes("néw"), File.ReadAllBytes(path));
        // The target being the only file shows that no temporary file was left beside it.
        Assert.Equal([path], Directory.GetFiles(_dir));
    }

    [Fact]
    public void AtomicFile_FailedMove_ThrowsAndDeletesTempFile()
    {
        // A folder in the target's place makes every move fail.
        var target = Directory.CreateDirectory(Path.Combine(_dir, "taken")).FullName;

        Assert.ThrowsAny<IOException>(() => AtomicFile.WriteAllText(target, "text"));
        // GetFiles lists files only, so the "taken" folder is ignored and an empty result means
        // the temporary file was removed.
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public void DocumentService_SavesWithoutBomAndReadsBack()
    {
        var service = new DocumentService(_dir);
        var path = Path.Combine(_dir, "doc.md");

        service.WriteFile(path, "# Nadpis ř");

        // The first byte being '#' rather than a BOM byte shows the file starts with the text
        // itself.
        Assert.Equal((byte)'#', File.ReadAllBytes(path)[0]);
        Assert.Equal("# Nadpis ř", service.ReadFile(path));
    }

    [Fact]
    public void DocumentService_RecentFiles_NewestFirstWithoutDuplicatesCappedAndPruned()
    {
        var service = new DocumentService(_dir);
        // Ten files, 0.md to 9.md, each added in turn, so 9 is the newest.
        var files = Enumerable.Range(0, 10).Select(i => Path.Combine(_dir, $"{i}.md")).ToList();
        foreach (var file in files)
        {
            File.WriteAllText(file, "");
            service.AddRecentFile(file);
        }

        service.AddRecentFile(files[5]);
        File.Delete(files[9]);

        // The seven entries are the eight newest with 5 moved to the front (5, 9, 8, 7, 6, 4, 3,
        // 2) less the deleted 9, which fits a cap of eight applied before missing files are
        // dropped.
        Assert.Equal([files[5], files[8], files[7], files[6], files[4], files[3], files[2]], service.LoadRecentFiles());
    }

    [Fact]
    public void DocumentService_CorruptRecentList_GivesEmptyList()
    {
        // Truncated JSON in the recent list yields an empty list rather than an exception.
        File.WriteAllText(Path.Combine(_dir, "recent.json"), "[\"unterminated");

        Assert.Empty(new DocumentService(_dir).LoadRecentFiles());
    }

    [Fact]
    public void PreferencesService_RoundTripsSavedPreferences()
    {
        var service = new PreferencesService(_dir);
        var saved = new AppPreferences
        {
            Window = new WindowGeometry(10, 20, 800, 600, IsMaximized: true),
            Theme = "StudioDark",
            AiPasteRuleIds = ["emoji", "dashes"],
            PageSetup = new PageSetupSettings { PaperSize = PaperSize.Letter, GutterMm = 8, GutterSide = GutterSide.Right, HeaderTextMode = HeaderTextMode.Custom, HeaderCustomText = "Draft" },
            StyleProfilePath = "styles/report.json",
            EditorFontSize = 16,
        };

        service.Save(saved);
        var loaded = service.Load();

        // The rule list is compared by content here; record equality compares a list member by
        // reference.
        Assert.Equal(saved.AiPasteRuleIds, loaded.AiPasteRuleIds);
        // Every other member must round-trip, checked with record equality after copying the saved
        // list into the loaded record.
        Assert.Equal(saved, loaded with { AiPasteRuleIds = saved.AiPasteRuleIds });
    }

    [Theory]
    [InlineData("{ \"Theme\": ")]
    [InlineData("null")]
    public void PreferencesService_UnreadableFile_GivesDefaults(string content)
    {
        // Both truncated JSON and a literal null fall back to a default-built AppPreferences.
        File.WriteAllText(Path.Combine(_dir, "preferences.json"), content);

        Assert.Equal(new AppPreferences(), new PreferencesService(_dir).Load());
    }

    [Fact]
    public void RecoveryService_OffersChangedTextPerDocumentUntilCleared()
    {
        var service = new RecoveryService(_dir);
        var document = Path.Combine(_dir, "Doc.md");

        service.Save(document, "draft");
        service.Save(null, "untitled draft");

        // The upper-cased path still finds the copy, so documents match regardless of case, and
        // the copy comes back because it differs from "saved text".
        Assert.Equal("draft", service.TryLoad(document.ToUpperInvariant(), "saved text"));
        // A copy equal to the current text is not offered.
        Assert.Null(service.TryLoad(document, "draft"));
        // A null path keeps its own copy for an untitled document.
        Assert.Equal("untitled draft", service.TryLoad(null, ""));
        service.Clear(document);
        Assert.Null(service.TryLoad(document, "saved text"));
    }

    [Fact]
    public void SnippetsService_ImportNumbersTakenNamesAndListsByName()
    {
        var source = Directory.CreateDirectory(Path.Combine(_dir, "source")).FullName;
        var snippets = new SnippetsService(Path.Combine(_dir, "snippets"));
        var note = Path.Combine(source, "note.md");
        File.WriteAllText(note, "text");
        File.WriteAllText(Path.Combine(source, "Alpha.md"), "");

        // Import returns the path of the copy; a name already taken gets " (2)", then " (3)".
        var imported = new[] { note, note, note }.Select(snippets.Import).Select(Path.GetFileName).ToList();
        snippets.Import(Path.Combine(source, "Alpha.md"));

        Assert.Equal(["note.md", "note (2).md", "note (3).md"], imported);
        // List drops the extension and sorts by name, so "Alpha" comes before "note".
        Assert.Equal(["Alpha", "note", "note (2)", "note (3)"], snippets.List().Select(s => s.Name));
        // Index 3 is "note (3)", a copy of note.md, so it holds "text".
        Assert.Equal("text", snippets.ReadContent(snippets.List()[3].FilePath));
    }

    [Fact]
    public void DocumentStyleService_LoadsProfilesAndListsThemByName()
    {
        var service = new DocumentStyleService(_dir);
        var report = Path.Combine(_dir, "report.json");
        var broken = Path.Combine(_dir, "broken.json");
        File.WriteAllText(report, """{ "Name": "Zprava", "MermaidTheme": "dark" }""");
        File.WriteAllText(broken, "{");

        var profile = service.Load(report);

        Assert.Equal(("Zprava", "dark"), (profile.Name, profile.MermaidTheme));
        Assert.Equal(DocumentStyleProfile.BuiltInDefault.Typography, profile.Typography);
        // An unreadable profile is still listed, under its file name, and "broken" sorts before
        // the capitalised name, so the order ignores case.
        Assert.Equal([new DocumentStyleProfileInfo("broken", broken), new DocumentStyleProfileInfo("Zprava", report)], service.List());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"Name\": 3 }")]
    [InlineData("null")]
    public void DocumentStyleService_MissingOrInvalidProfile_GivesBuiltInDefault(string? content)
    {
        var path = Path.Combine(_dir, "profile.json");
        if (content is not null)
        {
            File.WriteAllText(path, content);
        }

        // A missing file, a Name of the wrong JSON type and a literal null all give the very same
        // BuiltInDefault instance.
        Assert.Same(DocumentStyleProfile.BuiltInDefault, new DocumentStyleService(_dir).Load(path));
    }

    [Theory]
    [InlineData("img/a%20b.png", "img/a b.png")]
    [InlineData("https://example.com/a.png", null)]
    [InlineData("data:image/png;base64,AAAA", null)]
    [InlineData(" ", null)]
    public void LocalFileLoader_ResolvesOnlyLocalPaths(string url, string? expectedRelative)
    {
        // Expected results are full paths under the base folder, with percent escapes decoded.
        var expected = expectedRelative is null ? null : Path.GetFullPath(Path.Combine(_dir, expectedRelative));

        Assert.Equal(expected, LocalFileLoader.ResolvePath(url, _dir));
    }

    [Fact]
    public void LocalFileLoader_LoadsExistingFilesOnly()
    {
        var path = Path.Combine(_dir, "a.bin");
        File.WriteAllBytes(path, [1, 2, 3]);

        // A file URI loads with no base folder; a relative path with no base folder fails, as does
        // a missing file.
        Assert.True(LocalFileLoader.TryLoadBytes(new Uri(path).AbsoluteUri, null, out var bytes));
        Assert.Equal([1, 2, 3], bytes);
        Assert.False(LocalFileLoader.TryLoadBytes("a.bin", null, out _));
        Assert.False(LocalFileLoader.TryLoadBytes("missing.bin", _dir, out _));
    }

    [Fact]
    public void LocalFileLoader_ResolvedPathWithPercentLoadsAgain()
    {
        // Renderers resolve a URL first and then load the resolved path with no base directory.
        var path = Path.Combine(_dir, "50%25 done.png");
        File.WriteAllBytes(path, [7]);

        // "%2525" decodes once to "%25" and "%20" to a space, giving "50%25 done.png"; loading
        // that path must not decode it again into "50% done.png".
        var resolved = LocalFileLoader.ResolvePath("50%2525%20done.png", _dir);

        Assert.Equal(path, resolved);
        Assert.True(LocalFileLoader.TryLoadBytes(resolved, null, out _));
    }
}

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other test collection.
/// </summary>
[CollectionDefinition(nameof(UpdateCheckUrlCollection), DisableParallelization = true)]
public sealed class UpdateCheckUrlCollection;

/// <summary>Sets the process-wide update check address, so it runs apart from the other tests.</summary>
[Collection(nameof(UpdateCheckUrlCollection))]
public sealed class UpdateCheckServiceTests
{
    [Fact]
    public async Task CheckAsync_PostsMachineAndLicenceAndReadsTheReply()
    {
        var (result, form) = await CheckAgainstLocalServerAsync(200, """{"latestVersion":"9.9.9","downloadUrl":"https://example.com/get"}""");

        Assert.Equal(new UpdateCheckResult(true, "9.9.9", "https://example.com/get"), result);
        // "pocitac" must be 64 upper-case hex digits equal to this machine's identifier.
        Assert.Matches("^[0-9A-F]{64}$", form["pocitac"]);
        Assert.Equal(MachineIdentifier.Get(), form["pocitac"]);
        Assert.Equal("1.2.3", form["verze"]);
        // "jmeno" carries the name as base64 of its UTF-8 bytes, and "platnost" carries the expiry
        // as year-month-day.
        Assert.Equal("Jiří", Encoding.UTF8.GetString(Convert.FromBase64String(form["jmeno"]!)));
        Assert.Equal("2027-03-01", form["platnost"]);
    }

    [Theory]
    [InlineData(500, """{"latestVersion":"9.9.9"}""")]
    [InlineData(200, "<html>maintenance</html>")]
    public async Task CheckAsync_FailedReply_GivesNull(int status, string body)
    {
        // A 500 status, or a 200 whose body is not JSON, both give a null result.
        var (result, _) = await CheckAgainstLocalServerAsync(status, body);

        Assert.Null(result);
    }

    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("1.2", "1.2", false)]
    [InlineData("v2", "1.0", false)]
    [InlineData(null, "1.0", false)]
    public void IsNewerVersion_ComparesNumerically(string? latest, string installed, bool expected) =>
        Assert.Equal(expected, UpdateCheckService.IsNewerVersion(latest, installed));

    /// <summary>
    /// Starts the check before accepting the request, answers it with the given status and body,
    /// then returns the result and the posted form decoded from URL encoding.
    /// </summary>
    private static async Task<(UpdateCheckResult? Result, System.Collections.Specialized.NameValueCollection Form)> CheckAgainstLocalServerAsync(int status, string body)
    {
        var prefix = $"http://127.0.0.1:{FreeLoopbackPort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        var previous = Environment.GetEnvironmentVariable(UpdateCheckService.CheckUrlVariable);
        // The service sends its check to the address in this variable, so it reaches the local
        // listener.
        Environment.SetEnvironmentVariable(UpdateCheckService.CheckUrlVariable, prefix + "version-check");
        try
        {
            var check = new UpdateCheckService().CheckAsync("1.2.3", "Jiří", new DateTime(2027, 3, 1, 0, 0, 0, DateTimeKind.Utc));
            // The time limit makes a request that never arrives fail the test instead of hanging
            // it.
            var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            string form;
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                form = await reader.ReadToEndAsync();
            }

            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            // Closing the response completes the reply, so the awaited check can finish.
            context.Response.Close();
            return (await check.WaitAsync(TimeSpan.FromSeconds(10)), HttpUtility.ParseQueryString(form));
        }
        finally
        {
            // Restoring the earlier value, even when it was null, keeps the address change from
            // reaching other tests.
            Environment.SetEnvironmentVariable(UpdateCheckService.CheckUrlVariable, previous);
        }
    }

    private static int FreeLoopbackPort()
    {
        // Binding to port 0 lets the system pick a free loopback port, which the probe reads back
        // and then releases.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
