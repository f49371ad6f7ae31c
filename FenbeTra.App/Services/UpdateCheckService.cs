/*
 * Asks an update server whether a newer version exists. CheckAsync posts a form with the machine
 * identifier, installed version and optional license name and expiry, parses the JSON reply and
 * compares versions with IsNewerVersion. Any failure, including a non-success status, a bad reply
 * or the five-second timeout, yields null instead of an exception.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace FenbeTra.App.Services;

public sealed record UpdateCheckResult(bool IsNewer, string? LatestVersion, string? DownloadUrl);

public sealed class UpdateCheckService
{
    private const string CheckUrl = "https://vendor.example/mdvizor/version-check.php";
    /// <summary>Points the check at another server (a local one for tests); the vendor address otherwise.</summary>
    public const string CheckUrlVariable = "FENBETRA_UPDATE_CHECK_URL";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public async Task<UpdateCheckResult?> CheckAsync(string installedVersion, string? licensedToName = null, DateTime? licenseExpiresAtUtc = default)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var form = new Dictionary<string, string>
            {
                ["pocitac"] = MachineIdentifier.Get(),
                ["verze"] = installedVersion,
            };
            // The license name is sent as Base64 of its UTF-8 bytes and the expiry as yyyy-MM-dd.
            // Either field is an empty string when it is not supplied.
            form["jmeno"] = licensedToName is null ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(licensedToName));
            form["platnost"] = licenseExpiresAtUtc?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
            using var content = new FormUrlEncodedContent(form);
            // A non-empty value in the environment variable replaces the built-in address; an
            // empty or unset variable keeps it.
            using var response = await client.PostAsync(Environment.GetEnvironmentVariable(CheckUrlVariable) is { Length: > 0 } url ? url : CheckUrl, content);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            var parsed = JsonSerializer.Deserialize<VersionCheckResponse>(json, JsonOptions);
            var isNewer = IsNewerVersion(parsed?.LatestVersion, installedVersion);
            return new UpdateCheckResult(isNewer, parsed?.LatestVersion, parsed?.DownloadUrl);
        }
        catch (Exception)
        {
            // fail silent
            return null;
        }
    }

    /// <summary>
    /// Returns true only when both strings parse as System.Version and the latest is greater. For
    /// example 1.10.0 against 1.9.2 is newer because parts compare as numbers, while "v2.0" fails
    /// to parse and gives false.
    /// </summary>
    public static bool IsNewerVersion(string? latestVersion, string installedVersion)
    {
        if (string.IsNullOrWhiteSpace(latestVersion))
        {
            return false;
        }

        if (!Version.TryParse(latestVersion, out var latest) || !Version.TryParse(installedVersion, out var installed))
        {
            return false;
        }

        return latest > installed;
    }

    private sealed class VersionCheckResponse
    {
        public string? LatestVersion { get; set; }
        public string? DownloadUrl { get; set; }
    }
}
