using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FenbeTra.App.Services;

/// <summary>
/// Watches directories, non-recursively, for files being changed, created or renamed on disk.
/// </summary>
public sealed class AssetChangeWatcher : IDisposable
{
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raised on the watcher's thread; the argument is the changed file's full path.</summary>
    public event EventHandler<string>? Changed;

    /// <summary>
    /// Replaces the watched set. Existing watchers for paths no longer present are disposed;
    /// new watchers are created for paths that don't already have one.
    /// </summary>
    public void SetWatchedDirectories(IReadOnlyCollection<string> directories)
    {
        // Unresolvable paths and directories that don't exist are dropped, so they also tear down
        // any watcher they had. Case-insensitive to match the dictionary's comparer, so "C:\A" and
        // "c:\a" share one watcher.
        var desired = new HashSet<string>(
            directories
                .Select(TryGetFullPath)
                .OfType<string>()
                .Where(Directory.Exists),
            StringComparer.OrdinalIgnoreCase);

        // Materialised with ToList because the loop removes from the dictionary being enumerated.
        foreach (var stale in _watchers.Keys.Where(d => !desired.Contains(d)).ToList())
        {
            _watchers[stale].Dispose();
            _watchers.Remove(stale);
        }

        foreach (var directory in desired)
        {
            // Keeping an existing watcher avoids a gap where events would be missed during a
            // reset.
            if (_watchers.ContainsKey(directory))
                continue;

            // Without IncludeSubdirectories this only sees files directly in the directory.
            var watcher = new FileSystemWatcher(directory)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            };
            watcher.Changed += OnRawEvent;
            watcher.Created += OnRawEvent;
            watcher.Renamed += OnRawEvent;
            watcher.EnableRaisingEvents = true;
            _watchers[directory] = watcher;
        }
    }

    private void OnRawEvent(object sender, FileSystemEventArgs e)
    {
        Changed?.Invoke(this, e.FullPath);
    }

    /// <summary>
    /// Returns null instead of throwing, so one bad entry doesn't stop the rest being watched.
    /// </summary>
    private static string? TryGetFullPath(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers.Values)
        {
            watcher.Dispose();
        }

        _watchers.Clear();
    }
}
