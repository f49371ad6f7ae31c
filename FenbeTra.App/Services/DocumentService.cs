/*
 * Reads and writes documents as UTF-8 and keeps a most-recent-first list of opened paths in
 * recent.json under a data folder that the constructor creates. AddRecentFile builds on
 * LoadRecentFiles, so paths that no longer exist are dropped whenever the list is rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace FenbeTra.App.Services;

public sealed class DocumentService
{
    private const int MaxRecentFiles = 8;
    private readonly string _recentFilesPath;

    public DocumentService()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenbeTra"))
    {
    }

    public DocumentService(string directory)
    {
        Directory.CreateDirectory(directory);
        _recentFilesPath = Path.Combine(directory, "recent.json");
    }

    public string ReadFile(string path)
    {
        return File.ReadAllText(path, Encoding.UTF8);
    }

    public void WriteFile(string path, string content)
    {
        // No byte-order mark is written, and going through a temp file leaves the old file intact
        // if the save fails.
        AtomicFile.WriteAllText(path, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    public IReadOnlyList<string> LoadRecentFiles()
    {
        // A list, not an empty array, so the menu's binding reads its Count.
        if (!File.Exists(_recentFilesPath))
        {
            return new List<string>();
        }

        try
        {
            var json = File.ReadAllText(_recentFilesPath);
            var entries = JsonSerializer.Deserialize<List<string>>(json) ?? [];
            return entries.Where(File.Exists).ToList();
        }
        catch (JsonException)
        {
            return new List<string>();
        }
    }

    public void AddRecentFile(string path)
    {
        var recent = LoadRecentFiles().ToList();
        // Case-insensitive, so reopening C:\a.md as c:\A.md moves it to the front instead of
        // listing it twice.
        recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        recent.Insert(0, path);
        // At most 8 entries: a ninth path at the front pushes out the oldest.
        var trimmed = recent.Take(MaxRecentFiles).ToList();

        var json = JsonSerializer.Serialize(trimmed);
        AtomicFile.WriteAllText(_recentFilesPath, json);
    }
}
