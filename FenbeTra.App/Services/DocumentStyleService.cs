using System.IO;
using System.Text.Json;

namespace FenbeTra.App.Services;

/// <summary>
/// Loads document style profiles (JSON files of <see cref="DocumentStyleProfile"/>) and lists the
/// ones in the "styles" folder beside the preferences.
/// </summary>
public sealed class DocumentStyleService
{
    private readonly string _stylesDirectory;

    public DocumentStyleService() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenbeTra", "styles"))
    {
    }

    public DocumentStyleService(string stylesDirectory)
    {
        Directory.CreateDirectory(stylesDirectory);
        _stylesDirectory = stylesDirectory;
    }

    /// <summary>
    /// The profile saved at <paramref name="path"/>; the built-in default when no path is set, the
    /// file is gone, or it does not hold a valid profile.
    /// </summary>
    public DocumentStyleProfile Load(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return DocumentStyleProfile.BuiltInDefault;
        }

        try
        {
            return JsonSerializer.Deserialize<DocumentStyleProfile>(File.ReadAllText(path)) ?? DocumentStyleProfile.BuiltInDefault;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return DocumentStyleProfile.BuiltInDefault;
        }
    }

    /// <summary>Each profile file of the styles folder, by the name it holds (its file name when unreadable).</summary>
    public IReadOnlyList<DocumentStyleProfileInfo> List() =>
        Directory.EnumerateFiles(_stylesDirectory, "*.json")
            .Select(file => new DocumentStyleProfileInfo(NameOf(file), file))
            .OrderBy(info => info.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    private string NameOf(string file)
    {
        var profile = Load(file);
        return ReferenceEquals(profile, DocumentStyleProfile.BuiltInDefault) ? Path.GetFileNameWithoutExtension(file) : profile.Name;
    }
}
