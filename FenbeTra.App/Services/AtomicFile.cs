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

    /// <summary>
    /// Moves the temp file over the target, retrying a few times while another process (a virus
    /// scanner, a preview) holds the target; when the last try fails the temp file is deleted and
    /// the error rethrown.
    /// </summary>
    private static void MoveWithRetry(string tempPath, string path)
    {
        const int attempts = 5;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(tempPath, path, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < attempts)
            {
                Thread.Sleep(50 * attempt);
            }
            catch
            {
                File.Delete(tempPath);
                throw;
            }
        }
    }
}
