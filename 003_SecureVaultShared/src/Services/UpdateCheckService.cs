using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SecureVault.Shared.Services;

/// <summary>
/// Best-effort check against a small JSON manifest hosted alongside the releases.
/// Every failure path (offline, timeout, malformed response, missing fields) returns
/// null so the caller never has to handle an exception — the absence of an update is
/// the default, not an error condition.
/// </summary>
public static class UpdateCheckService
{
    /// <summary>
    /// Also used as the download link when the manifest gives none. SECUREVAULT_UPDATE_MANIFEST,
    /// when set, points it elsewhere.
    /// </summary>
    private static readonly string ManifestUrl = Environment.GetEnvironmentVariable("SECUREVAULT_UPDATE_MANIFEST") is { Length: > 0 } u ? u : "https://vermelsvault.example/version.json";

    /// <summary>
    /// One shared client for all checks; the 6-second timeout ends in the catch below and yields
    /// null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    public sealed class UpdateInfo
    {
        public required string Version { get; init; }
        public required string DownloadUrl { get; init; }
    }

    private sealed class UpdateManifest
    {
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; set; }
    }

    /// <summary>The program asking; the manifest is asked for that platform's release.</summary>
    public enum Platform { Windows, Android }

    public static async Task<UpdateInfo?> CheckAsync(Version currentVersion, Platform platform = Platform.Windows, CancellationToken ct = default)
    {
        try
        {
            string json = await Http.GetStringAsync($"{ManifestUrl}?platform={platform.ToString().ToLowerInvariant()}", ct);
            return Evaluate(json, currentVersion);
        }
        catch
        {
            return null;
        }
    }

    // Pure parsing split out so the version-comparison / null-handling paths need no
    // network I/O.
    public static UpdateInfo? Evaluate(string manifestJson, Version currentVersion)
    {
        try
        {
            // Web defaults make property matching case-insensitive.
            var m = JsonSerializer.Deserialize<UpdateManifest>(manifestJson, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (m is null || string.IsNullOrWhiteSpace(m.Version)) return null;
            if (!Version.TryParse(m.Version, out var latest)) return null;

            // Compare Major.Minor.Build only.
            var latest3 = new Version(latest.Major, latest.Minor, Math.Max(latest.Build, 0));
            var current3 = new Version(currentVersion.Major, currentVersion.Minor, Math.Max(currentVersion.Build, 0));
            if (latest3 <= current3) return null;

            return new UpdateInfo
            {
                Version = m.Version,
                DownloadUrl = string.IsNullOrWhiteSpace(m.DownloadUrl) ? ManifestUrl : m.DownloadUrl,
            };
        }
        catch
        {
            return null;
        }
    }
}
