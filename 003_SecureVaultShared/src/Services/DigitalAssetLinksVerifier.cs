using System.Net.Http.Json;
using System.Text.Json;

namespace SecureVault.Shared.Services;

/// <summary>
/// Asks a site's Digital Asset Links statement list whether an Android app (package and signing
/// certificate) may use the site's saved logins.
/// </summary>
public static class DigitalAssetLinksVerifier
{
    public enum Result { Verified, Rejected, Inconclusive }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };

    /// <summary>
    /// Verified when the site's list grants the package with one of the fingerprints ("AB:CD:…"
    /// SHA-256), Rejected when the site publishes a list that does not, Inconclusive when no list
    /// can be read.
    /// </summary>
    public static async Task<Result> VerifyAsync(string host, string packageName, IReadOnlyCollection<string> fingerprints, CancellationToken ct)
    {
        JsonElement statements;
        try
        {
            using var resp = await Http.GetAsync($"https://{host}/.well-known/assetlinks.json", ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return Result.Inconclusive;
            statements = await resp.Content.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false);
            if (statements.ValueKind != JsonValueKind.Array) return Result.Inconclusive;
        }
        catch { return Result.Inconclusive; }

        foreach (var s in statements.EnumerateArray())
        {
            if (s.ValueKind != JsonValueKind.Object
                || !s.TryGetProperty("relation", out var rel) || rel.ValueKind != JsonValueKind.Array
                || !rel.EnumerateArray().Any(r => r.GetString() is "delegate_permission/common.get_login_creds" or "delegate_permission/common.handle_all_urls")
                || !s.TryGetProperty("target", out var t) || t.ValueKind != JsonValueKind.Object
                || !t.TryGetProperty("package_name", out var pkg) || pkg.GetString() != packageName
                || !t.TryGetProperty("sha256_cert_fingerprints", out var fps) || fps.ValueKind != JsonValueKind.Array)
                continue;
            if (fps.EnumerateArray().Any(f => fingerprints.Contains(f.GetString() ?? "", StringComparer.OrdinalIgnoreCase)))
                return Result.Verified;
        }
        return Result.Rejected;
    }
}
