namespace FenbeTra.App;

/// <summary>
/// The headless <c>--export-pdf</c> arguments. They live outside <see cref="App"/>, whose WPF base
/// class cannot load where the tests run, so the parsing stays testable.
/// </summary>
internal static class ExportPdfCommandLine
{
    /// <summary>Whether the invocation asked for the headless <c>--export-pdf</c> CLI mode.</summary>
    internal static bool HasExportPdfFlag(string[] args) =>
        args.Any(a => string.Equals(a, "--export-pdf", StringComparison.OrdinalIgnoreCase));

    internal static bool TryParseExportPdfArgs(string[] args, out string inputPath, out string outputPath)
    {
        inputPath = string.Empty;
        outputPath = string.Empty;

        var index = Array.FindIndex(args, a => string.Equals(a, "--export-pdf", StringComparison.OrdinalIgnoreCase));
        // Both paths must follow the flag directly. For args ["--export-pdf", "a.md"], index is 0
        // and 0 + 2 >= 2, so parsing fails.
        if (index < 0 || index + 2 >= args.Length)
        {
            return false;
        }

        inputPath = args[index + 1];
        outputPath = args[index + 2];
        return true;
    }
}
