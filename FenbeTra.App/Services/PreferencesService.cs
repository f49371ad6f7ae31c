/*
 * Loads and saves one AppPreferences record as preferences.json in a per-user folder, which is
 * created when the service is constructed. A missing or unparsable file gives default settings.
 */
using System.IO;
using System.Text.Json;

namespace FenbeTra.App.Services;

public sealed class PreferencesService
{
    private readonly string _preferencesPath;

    public PreferencesService() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenbeTra"))
    {
    }

    public PreferencesService(string directory)
    {
        Directory.CreateDirectory(directory);
        _preferencesPath = Path.Combine(directory, "preferences.json");
    }

    public AppPreferences Load()
    {
        if (!File.Exists(_preferencesPath))
        {
            return new AppPreferences();
        }

        try
        {
            // A file holding the JSON literal null deserializes to null, so it also falls back to
            // defaults. Read errors other than JsonException still propagate.
            return JsonSerializer.Deserialize<AppPreferences>(File.ReadAllText(_preferencesPath)) ?? new AppPreferences();
        }
        catch (JsonException)
        {
            // Corrupted file: start from defaults so the app can still launch and
            // the next Save writes a clean file.
            return new AppPreferences();
        }
    }

    public void Save(AppPreferences preferences)
    {
        AtomicFile.WriteAllText(_preferencesPath, JsonSerializer.Serialize(preferences));
    }
}
