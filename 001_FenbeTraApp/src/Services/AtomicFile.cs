using System;
using System.IO;
using System.Text;

namespace FenbeTra.App.Services;

/// <summary>
/// Writes a file by writing to a temp path and then moving it over the target, so the target
/// isn't left half-written when a write fails mid-way.
/// </summary>
internal static partial class AtomicFile
{
    public static void WriteAllText(string path, string content)
    {
        WriteAllText(path, content, encoding: null);
    }

    public static void WriteAllText(string path, string content, Encoding? encoding)
    {
        // The random suffix keeps concurrent writes to one target from sharing a temp file, and
        // keeping it next to the target keeps the move on the same volume.
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        if (encoding is null)
        {
            // With no encoding, File.WriteAllText writes UTF-8 without a byte-order mark.
            File.WriteAllText(tempPath, content);
        }
        else
        {
            File.WriteAllText(tempPath, content, encoding);
        }

        MoveWithRetry(tempPath, path);
    }
}
