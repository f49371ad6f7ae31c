using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FenbeTra.App.Markdown.Assets;
using FenbeTra.App.Rendering;

namespace FenbeTra.App.Packaging;

/// <summary>
/// Exports a document together with its local assets into a <c>.zip</c> package and lets
/// such a package be opened again. The archive is plain ZIP with the main Markdown file and
/// every asset it references, so the document keeps working after being moved.
/// </summary>
public static class DocumentPackager
{
    /// <param name="outputZipPath">Where the package is written.</param>
    public static void Export(
        string mainFileName,
        string markdownText,
        string? baseDirectory,
        Markdig.MarkdownPipeline pipeline,
        string outputZipPath)
    {
        // Package paths are relative to the Markdown file and the references are rewritten to
        // match, so unpacking recreates the exact same layout anywhere.
        var (rewritten, entries) = BuildManifest(markdownText, baseDirectory, pipeline);

        // FileMode.Create truncates an existing package at this path instead of appending to it.
        using var output = new FileStream(outputZipPath, FileMode.Create);
        using var archive = new ZipArchive(output, ZipArchiveMode.Create);

        // The Markdown goes in first, at the archive root, so Import's top-level *.md search finds
        // it.
        var mainEntry = archive.CreateEntry(mainFileName);
        // UTF-8 without a byte-order mark, so the packaged text starts with the document's first
        // character.
        using (var writer = new StreamWriter(mainEntry.Open(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            writer.Write(rewritten);

        foreach (var (archivePath, sourcePath) in entries)
            archive.CreateEntryFromFile(sourcePath, archivePath);
    }

    /// <summary>
    /// Computes exactly what <see cref="Export"/> packages, without writing anything: the
    /// (possibly rewritten) Markdown and the archive-path → file-path map of its local
    /// assets.
    /// </summary>
    public static (string Markdown, IReadOnlyDictionary<string, string> Assets) BuildManifest(
        string markdownText, string? baseDirectory, Markdig.MarkdownPipeline pipeline)
    {
        // Keys compare case-insensitively: two references differing only in case share one entry.
        var entries = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        var rewritten = markdownText;
        var usedAssetNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        foreach (var asset in DocumentAssetScanner.Scan(markdownText, pipeline))
        {
            // Unresolvable or missing files are skipped; their references stay as written.
            var sourcePath = LocalFileLoader.ResolvePath(asset.Url, baseDirectory);
            if (sourcePath is null || !File.Exists(sourcePath))
                continue;

            string archivePath;
            // The check compares full paths, so "../" references that leave the folder fall to the
            // assets/ branch.
            if (baseDirectory is not null && IsUnderDirectory(sourcePath, baseDirectory))
            {
                // Already under the document: keep its relative path as-is.
                archivePath = Path.GetRelativePath(baseDirectory, sourcePath).Replace('\\', '/');
                // An absolute path or file:// URI to it is rewritten to that relative path, so the
                // package still works after being moved.
                if (Path.IsPathRooted(asset.Url) || Uri.TryCreate(asset.Url, UriKind.Absolute, out _))
                    rewritten = ReplaceReference(rewritten, asset.Url, archivePath.Replace(" ", "%20"));
            }
            else
            {
                // Outside the document's folder (a "../" path, an absolute path or a file:// URI) — tucking it
                // into assets/ is the only place it can live inside the package.
                var uniqueName = MakeUniqueArchiveName(Path.GetFileName(sourcePath), usedAssetNames);
                // Forward slashes keep the entry path portable inside the ZIP.
                archivePath = $"assets/{uniqueName}";
                // A space, as in "a (2).png", would end a link's destination, so it is written as
                // %20, which LocalFileLoader decodes.
                rewritten = ReplaceReference(rewritten, asset.Url, archivePath.Replace(" ", "%20"));
            }

            // A later asset with the same archive path overwrites the earlier mapping.
            entries[archivePath] = sourcePath;
        }

        return (rewritten, entries);
    }

    /// <summary>
    /// Extracts the package into the directory supplied by the caller and returns the path
    /// of the Markdown file to open.
    /// </summary>
    public static string Import(string zipPath, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        // Existing files in the destination are overwritten by same-named entries.
        ZipFile.ExtractToDirectory(zipPath, destinationDirectory, overwriteFiles: true);

        // Only the top directory is searched; with several .md files the first in case-insensitive
        // order wins.
        var markdown = Directory
            .EnumerateFiles(destinationDirectory, "*.md", SearchOption.TopDirectoryOnly)
            .OrderBy(f => f, System.StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        if (markdown is null)
            throw new InvalidDataException("The package doesn't contain a Markdown (.md) file.");

        return markdown;
    }

    /// <summary>
    /// Rewrites each occurrence of the URL that stands on its own, between a line start, space,
    /// '(', '<' or ':' (a chart's "data:") and a line end, space, ')' or '>', so a longer path or
    /// a word holding the same text is left as written.
    /// </summary>
    private static string ReplaceReference(string markdown, string url, string replacement) =>
        Regex.Replace(markdown, @"(?<![^\s(<:])" + Regex.Escape(url) + @"(?![^\s)>])", _ => replacement);

    private static bool IsUnderDirectory(string path, string directory)
    {
        // The trailing separator stops "C:\doc" from matching "C:\docs\x.png".
        var directoryPrefix = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;

        return Path.GetFullPath(path).StartsWith(directoryPrefix, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Name collisions get a counter from 2: "a.png", then "a (2).png", "a (3).png".
    /// </summary>
    private static string MakeUniqueArchiveName(string fileName, HashSet<string> usedNames)
    {
        if (usedNames.Add(fileName))
            return fileName;

        var extension = Path.GetExtension(fileName);
        var nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
        for (int i = 2; ; i++)
        {
            var candidate = $"{nameWithoutExtension} ({i}){extension}";
            if (usedNames.Add(candidate))
                return candidate;
        }
    }
}
