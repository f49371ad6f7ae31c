/*
 * Manages a folder of Markdown snippet files. List returns them sorted by name, ReadContent
 * returns one file's text, and Import copies an outside file in under a name that does not
 * overwrite an existing snippet.
 */
using System.IO;

namespace FenbeTra.App.Services;

public sealed record SnippetInfo(string Name, string FilePath);

public sealed class SnippetsService
{
    public string SnippetsDirectory { get; }

    public SnippetsService() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenbeTra", "snippets"))
    {
    }

    public SnippetsService(string directory)
    {
        Directory.CreateDirectory(directory);
        SnippetsDirectory = directory;
    }

    public IReadOnlyList<SnippetInfo> List()
    {
        if (!Directory.Exists(SnippetsDirectory))
        {
            return Array.Empty<SnippetInfo>();
        }

        // Only top-level files matching *.md are listed. They are sorted case-insensitively by
        // name without extension, and that same name becomes the snippet's Name.
        return Directory.EnumerateFiles(SnippetsDirectory, "*.md")
            .OrderBy(Path.GetFileNameWithoutExtension, StringComparer.OrdinalIgnoreCase)
            .Select(path => new SnippetInfo(Path.GetFileNameWithoutExtension(path), path))
            .ToList();
    }

    public string ReadContent(string filePath) => File.ReadAllText(filePath);

    public string Import(string sourceFilePath)
    {
        var desiredFileName = Path.GetFileName(sourceFilePath);
        var destinationFileName = NextAvailableFileName(desiredFileName);
        var destinationPath = Path.Combine(SnippetsDirectory, destinationFileName);
        File.Copy(sourceFilePath, destinationPath);
        return destinationPath;
    }

    /// <summary>
    /// Returns the desired name if it is free, otherwise inserts " (2)", " (3)" and so on before
    /// the extension. For example notes.md becomes notes (2).md when notes.md exists, or notes
    /// (3).md if that is taken too.
    /// </summary>
    internal string NextAvailableFileName(string desiredFileName)
    {
        if (!File.Exists(Path.Combine(SnippetsDirectory, desiredFileName)))
        {
            return desiredFileName;
        }

        var nameWithoutExtension = Path.GetFileNameWithoutExtension(desiredFileName);
        var extension = Path.GetExtension(desiredFileName);
        var counter = 2;
        while (true)
        {
            var candidate = $"{nameWithoutExtension} ({counter}){extension}";
            if (!File.Exists(Path.Combine(SnippetsDirectory, candidate)))
            {
                return candidate;
            }

            counter++;
        }
    }
}
