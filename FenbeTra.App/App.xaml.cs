using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using FenbeTra.App.Export;
using FenbeTra.App.Markdown;
using FenbeTra.App.Markdown.Csv;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using FenbeTra.App.Rendering;
using FenbeTra.App.Services;
using FenbeTra.App.Theme;
using FenbeTra.App.ViewModels;

namespace FenbeTra.App;

/// <summary>
/// Hosts the application, wires up dependency injection, and applies the user's saved
/// theme at startup.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Passing -1 to AttachConsole attaches to the console of the parent process, so CLI output
    /// reaches the terminal that launched the app.
    /// </summary>
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);

    public App()
    {
        // The PDF license must be set before any QuestPDF document is generated, so it is set
        // before services are built.
        QuestPDF.Settings.License = LicenseType.Professional;

        var services = new ServiceCollection();
        ConfigureServices(services);
        Services = services.BuildServiceProvider();
    }

    public IServiceProvider Services { get; }

    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<MarkdownPipelineFactory>();
        services.AddSingleton<BlockImageCache>();
        services.AddSingleton<MathBitmapRenderer>();
        services.AddSingleton<MermaidBitmapRenderer>();
        services.AddSingleton<FlowDocumentRenderer>();
        services.AddSingleton<QuestPdfRenderer>();
        services.AddSingleton<DocumentService>();
        services.AddSingleton<PreferencesService>();
        services.AddSingleton<SnippetsService>();
        services.AddSingleton<DocumentStyleService>();
        services.AddSingleton<RecoveryService>();
        services.AddSingleton<LicenseService>();
        // These two are built through factories, so each is constructed with the shared
        // BlockImageCache singleton.
        services.AddSingleton(sp => new DocxRenderer(sp.GetRequiredService<BlockImageCache>()));
        services.AddSingleton(sp => new HtmlRenderer(sp.GetRequiredService<BlockImageCache>()));
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The export flag is checked before anything else, so a headless run never loads the
        // theme, shows a window or starts an update check.
        if (ExportPdfCommandLine.HasExportPdfFlag(e.Args))
        {
            // Headless CLI export mode shows no window. Skip the global
            // exception handlers (they would try to show error dialogs) and exit
            // explicitly once the export finishes.
            _ = RunExportPdfModeAsync(e.Args);
            return;
        }

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

        // Resolve the startup theme first so the initial resources are set correctly,
        // then apply it again once the window exists so the window picks it up too.
        var preferences = Services.GetRequiredService<PreferencesService>().Load();
        // An unknown or missing saved theme name falls back to BlueprintLight instead of failing startup.
        var startupTheme = AppThemeManager.TryParse(preferences.Theme, out var parsedTheme)
            ? parsedTheme
            : AppThemeKind.BlueprintLight;
        AppThemeManager.Apply(startupTheme);

        // The file is opened before the window is shown, so the first render already shows the
        // document.
        if (TryGetFileArgument(e.Args, out var filePath))
        {
            Services.GetRequiredService<MainViewModel>().OpenFileFromCommandLine(filePath);
        }

        var mainWindow = Services.GetRequiredService<MainWindow>();
        mainWindow.Show();

        AppThemeManager.Apply(startupTheme, mainWindow);
        // Recovery is offered only once the window is visible, so the prompt has an owner on
        // screen.
        Services.GetRequiredService<MainViewModel>().PromptForRecoveryIfNeeded();

        // Spin up WebView2 for Mermaid rendering now, so the first diagram render
        // doesn't pay the startup cost.
        Services.GetRequiredService<MermaidBitmapRenderer>().Prewarm();

        // Fire-and-forget: startup does not wait for the network, and a missing result leaves the
        // status bar unchanged.
        _ = CheckForUpdatesAsync(Services.GetRequiredService<MainViewModel>());
    }

    /// <summary>
    /// Returns the first argument that points to an existing file - used to open a
    /// document passed on the command line (e.g. double-clicking a .md file, or
    /// "Open with FenbeTra").
    /// </summary>
    private static bool TryGetFileArgument(string[] args, out string filePath)
    {
        // The first existing path wins, and any later file arguments are ignored.
        foreach (var arg in args)
        {
            if (File.Exists(arg))
            {
                filePath = arg;
                return true;
            }
        }

        filePath = string.Empty;
        return false;
    }

    private async Task RunExportPdfModeAsync(string[] args)
    {
        // The attach result is ignored; without a parent console the writes below simply go
        // nowhere.
        AttachConsole(AttachParentProcess);

        int exitCode;
        try
        {
            if (!ExportPdfCommandLine.TryParseExportPdfArgs(args, out var inputPath, out var outputPath))
            {
                Console.Error.WriteLine("Usage: mdv.exe --export-pdf <input.md> <output.pdf>");
                exitCode = 1;
            }
            else
            {
                exitCode = await ExportPdfAsync(inputPath, outputPath) ? 0 : 1;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"FenbeTra: unexpected error - {ex.Message}");
            exitCode = 1;
        }

        // Shutdown is needed because no window was opened whose closing would end the process; the
        // exit code is 0 only on a successful export.
        Shutdown(exitCode);
    }

    /// <summary>
    /// Renders <paramref name="inputPath"/> to a PDF at <paramref name="outputPath"/> using
    /// the same page-setup and style-profile preferences as the in-app Export PDF command.
    /// </summary>
    private async Task<bool> ExportPdfAsync(string inputPath, string outputPath)
    {
        if (!File.Exists(inputPath))
        {
            Console.Error.WriteLine($"FenbeTra: input file not found - {inputPath}");
            return false;
        }

        string markdown;
        try
        {
            markdown = File.ReadAllText(inputPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"FenbeTra: could not read {inputPath} - {ex.Message}");
            return false;
        }

        var preferences = Services.GetRequiredService<PreferencesService>().Load();
        var pageSetup = preferences.PageSetup ?? new PageSetupSettings();
        var styleProfile = Services.GetRequiredService<DocumentStyleService>().Load(preferences.StyleProfilePath);
        var pipeline = Services.GetRequiredService<MarkdownPipelineFactory>().Pipeline;
        // The full path is resolved first so a bare file name like "a.md" still yields its
        // directory, which the renderer uses for relative links such as images.
        var documentDirectory = Path.GetDirectoryName(Path.GetFullPath(inputPath));

        byte[] pdf;
        try
        {
            // Any render failure is reported as a Markdown syntax issue with the exception
            // message, and no output file is written. QuestPDF lays the pages out only while
            // generating, so the PDF is generated here, before the output file is opened.
            var document = await Services.GetRequiredService<QuestPdfRenderer>()
                .BuildAsync(markdown, pipeline, pageSetup, documentDirectory, styleProfile, File.GetLastWriteTime(inputPath), CsvDelimiter.Comma.ToChar());
            pdf = document.GeneratePdf();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"FenbeTra: could not render {inputPath} - this document has a Markdown syntax issue. ({ex.Message})");
            return false;
        }

        try
        {
            // Only IO and access errors are caught here; any other exception reaches the catch in
            // RunExportPdfModeAsync.
            File.WriteAllBytes(outputPath, pdf);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"FenbeTra: could not save {outputPath} - {ex.Message}");
            return false;
        }

        Console.WriteLine($"FenbeTra: exported {outputPath}");
        return true;
    }

    /// <summary>
    /// Silently checks for a newer release a few seconds after startup and surfaces it
    /// through the in-app status bar indicator.
    /// </summary>
    private static async Task CheckForUpdatesAsync(MainViewModel viewModel)
    {
        // The delay keeps the check off the startup path.
        await Task.Delay(TimeSpan.FromSeconds(3));

        var result = await new UpdateCheckService().CheckAsync(
            viewModel.AppVersion,
            viewModel.LicensedToName,
            viewModel.LicenseExpiresAtUtc);

        // A null result means no answer from the check and is ignored like "not newer".
        if (result is not null && result.IsNewer)
        {
            viewModel.AvailableUpdateVersion = result.LatestVersion;
        }
    }

    /// <summary>
    /// Catches exceptions thrown on the UI thread that nothing else handled, so a
    /// single rendering problem can't take down the whole app.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // GetService is used so a missing window gives an unowned dialog instead of a second
        // exception inside the handler.
        MessageBox.Show(
            Services.GetService<MainWindow>(),
            $"An unexpected error occurred. FenbeTra will try to keep running, but please save your work.\n\n({e.Exception.Message})",
            "FenbeTra",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking the exception handled keeps the app running instead of terminating.
        e.Handled = true;
    }

    /// <summary>
    /// Last-chance safety net for crashes on background threads: write a recovery
    /// file for any unsaved document before the process dies.
    /// </summary>
    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            // This runs while the process is dying, so every failure is swallowed and only unsaved
            // (dirty) text is written.
            var viewModel = Services.GetService<MainViewModel>();
            if (viewModel is { IsDirty: true })
            {
                Services.GetRequiredService<RecoveryService>().Save(viewModel.CurrentFilePath, viewModel.MarkdownText);
            }
        }
        catch
        {
            // Nothing more we can do if even recovery fails.
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The Mermaid renderer holds a WebView2 that is released on exit; GetService with ?.
        // avoids throwing if it cannot be resolved.
        Services.GetService<MermaidBitmapRenderer>()?.Dispose();
        base.OnExit(e);
    }
}
