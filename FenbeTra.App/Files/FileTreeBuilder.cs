/*
 * Builds a read-only tree of a directory's contents, recursing into subdirectories down to a fixed
 * depth and leaving out a fixed set of directory names. Build checks that the root exists and
 * passes it to BuildLevel, which calls itself for each kept subdirectory and lists directories
 * before files at every level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenbeTra.App.ViewModels;

namespace FenbeTra.App.Files;

public static class FileTreeBuilder
{
    /// <summary>
    /// The root's direct entries are built at depth 0, so directories at depth 5 are still listed
    /// but get empty Children, because the call for depth 6 returns at once.
    /// </summary>
    private const int MaxDepth = 6;

    /// <summary>
    /// A directory is matched by its own name at any depth, ignoring case; files with these names
    /// are still listed.
    /// </summary>
    private static readonly HashSet<string> SkippedDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git",
        ".vs",
        "node_modules",
        "bin",
        "obj"
    };

    public static IReadOnlyList<FileTreeItem> Build(string rootDirectory)
    {
        if (!Directory.Exists(rootDirectory))
        {
            return Array.Empty<FileTreeItem>();
        }

        return BuildLevel(rootDirectory, depth: 0);
    }

    private static IReadOnlyList<FileTreeItem> BuildLevel(string directory, int depth)
    {
        if (depth >= MaxDepth)
        {
            return Array.Empty<FileTreeItem>();
        }

        var items = new List<FileTreeItem>();

        try
        {
            foreach (var subDirectory in Directory.EnumerateDirectories(directory).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(subDirectory);
                if (SkippedDirectoryNames.Contains(name))
                {
                    continue;
                }

                items.Add(new FileTreeItem(
                    Name: name,
                    FullPath: subDirectory,
                    IsDirectory: true,
                    Children: BuildLevel(subDirectory, depth + 1)));
            }

            foreach (var file in Directory.EnumerateFiles(directory).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                items.Add(new FileTreeItem(
                    Name: Path.GetFileName(file),
                    FullPath: file,
                    IsDirectory: false,
                    Children: Array.Empty<FileTreeItem>()));
            }
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (IOException)
        {
        }

        return items;
    }
}
