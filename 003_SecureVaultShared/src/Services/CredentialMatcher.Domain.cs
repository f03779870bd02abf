namespace SecureVault.Shared.Services;

public static partial class CredentialMatcher
{
    /// <summary>The registrable domain (eTLD+1, or one label more under a multi-part suffix) of a
    /// bare host or a URL, lower-cased. Null for an empty value, a single label or an IP address.
    /// Idempotent: a result maps to itself.</summary>
    public static string? RegistrableDomain(string? hostOrUrl)
    {
        if (string.IsNullOrWhiteSpace(hostOrUrl)) return null;
        var host = hostOrUrl.Trim().ToLowerInvariant();
        var scheme = host.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) host = host[(scheme + 3)..];
        var end = host.IndexOfAny(new[] { '/', '?', '#' });
        if (end >= 0) host = host[..end];
        var at = host.LastIndexOf('@');
        if (at >= 0) host = host[(at + 1)..];
        if (host.StartsWith('[')) return null;   // IPv6 literal
        var colon = host.IndexOf(':');
        if (colon >= 0) host = host[..colon];
        host = host.TrimEnd('.');
        if (System.Net.IPAddress.TryParse(host, out _)) return null;

        var labels = host.Split('.');
        if (labels.Length < 2 || labels.Any(string.IsNullOrEmpty)) return null;
        var take = labels.Length >= 3 && MultiPartSuffixes.Contains(labels[^2] + "." + labels[^1]) ? 3 : 2;
        return string.Join('.', labels[^take..]);
    }
}
