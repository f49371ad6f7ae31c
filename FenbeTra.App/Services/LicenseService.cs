using System.IO;
using FenbeTra.Licensing;

namespace FenbeTra.App.Services;

/// <summary>
/// Reads the licence file from the app's data folder once and checks its signature with
/// <see cref="LicenseVerifier"/>. No file, an unreadable one or a failed check leaves the app
/// unlicensed: <see cref="LicensedToName"/> and <see cref="ExpiresAtUtc"/> stay null.
/// </summary>
public sealed class LicenseService
{
    public const string LicenseFileName = "license.lic";

    public LicenseService() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenbeTra"))
    {
    }

    public LicenseService(string directory)
    {
        var path = Path.Combine(directory, LicenseFileName);
        string text;
        try
        {
            text = File.Exists(path) ? File.ReadAllText(path) : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            text = "";
        }

        if (LicenseVerifier.TryVerify(text, out var payload) && payload is not null)
        {
            LicensedToName = payload.Name;
            ExpiresAtUtc = payload.ExpiresAtUtc;
        }
    }

    public string? LicensedToName { get; }

    public DateTime? ExpiresAtUtc { get; }
}
