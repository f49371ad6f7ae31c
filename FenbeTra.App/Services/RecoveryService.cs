using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FenbeTra.App.Services;

public sealed class RecoveryService
{
    private const string UntitledSlotName = "untitled";

    private readonly string _recoveryDirectory;

    public RecoveryService() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenbeTra", "recovery"))
    {
    }

    public RecoveryService(string directory)
    {
        Directory.CreateDirectory(directory);
        _recoveryDirectory = directory;
    }

    private static string SlotName(string? currentFilePath)
    {
        // All unsaved documents share one "untitled" slot, so a second untitled document
        // overwrites the first one's recovery copy.
        if (currentFilePath is null)
        {
            return UntitledSlotName;
        }

        // Lower-cased before hashing so paths differing only in letter case share one slot,
        // matching case-insensitive Windows paths. The hex hash also keeps slot names free of path
        // separators and invalid characters.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(currentFilePath.ToLowerInvariant()));
        return Convert.ToHexString(hash);
    }

    private string PathFor(string? currentFilePath) =>
        Path.Combine(_recoveryDirectory, SlotName(currentFilePath) + ".md");

    public void Save(string? currentFilePath, string content) =>
        // UTF-8 without a byte-order mark, so a recovered document never gains a U+FEFF it did
        // not have.
        AtomicFile.WriteAllText(PathFor(currentFilePath), content, new UTF8Encoding(false));

    public void Clear(string? currentFilePath)
    {
        // A delete that fails with an IO error is ignored; deleting a file that does not exist
        // does not throw.
        try { File.Delete(PathFor(currentFilePath)); }
        catch (IOException) { }
    }

    /// <summary>
    /// Returns the recovered text if a recovery slot exists for the given document and its content
    /// differs from <paramref name="currentText"/>; otherwise <c>null</c>.
    /// </summary>
    public string? TryLoad(string? currentFilePath, string currentText)
    {
        var path = PathFor(currentFilePath);
        if (!File.Exists(path))
        {
            return null;
        }

        string recovered;
        try { recovered = File.ReadAllText(path, Encoding.UTF8); }
        catch (IOException) { return null; }

        // Text identical to what is already open is not worth offering, so it counts as no
        // recovery.
        return recovered != currentText ? recovered : null;
    }
}
