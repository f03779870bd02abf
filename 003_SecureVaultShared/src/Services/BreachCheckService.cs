using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using App.Localization;

namespace SecureVault.Shared.Services;

// Checks a password against a breached-password corpus using a k-anonymity "range" API:
// only the first 5 hex chars of the SHA-1 hash leave the device. Returns the breach count
// (0 = not found or no password), or -1 when the count can't be read.
public static class BreachCheckService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static async Task<int> CheckAsync(string password, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(password)) return 0;
        // Hex output is uppercase, 40 characters; the first 5 are sent and the remaining 35 are
        // matched locally.
        var sha = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(password)));
        var prefix = sha[..5];
        var suffix = sha[5..];
        var body = await Http.GetStringAsync($"{StringTable.aTS()}{prefix}", ct);
        foreach (var line in body.Split('\n'))
        {
            var trimmed = line.Trim();
            var colon = trimmed.IndexOf(':');
            if (colon < 0) continue;
            // Each response line is "SUFFIX:COUNT", so only the part before the colon is compared,
            // ignoring case.
            if (!string.Equals(trimmed[..colon], suffix, StringComparison.OrdinalIgnoreCase)) continue;
            // A matching line with an unparsable count yields -1 rather than 0, so callers can
            // tell unreadable from not found.
            return int.TryParse(trimmed[(colon + 1)..], out var n) ? n : -1;
        }
        return 0;
    }
}
