namespace App.Localization;

/// <summary>
/// Fixed strings of the shared library: the Guid format, the cloud API routes, the vault's file
/// names and the lockout message parts.
/// </summary>
internal static class StringTable
{
    /// <summary>Environment variable that points the breach check at another range API (a local stand-in).</summary>
    internal const string BreachApiVariable = "SECUREVAULT_BREACH_API";

    public static string GuidFormat() => "N";

    /// <summary>Base of the k-anonymity range API; the 5-hex prefix is appended to it.</summary>
    public static string aTS() => Environment.GetEnvironmentVariable(BreachApiVariable) is { Length: > 0 } b ? b : "https://api.pwnedpasswords.com/range/";

    // ── cloud API routes, relative to LicenseService.ServerBaseUrl ──
    public static string GetCachedText4734() => "/api/files/";
    public static string GetCachedText4736() => "/api/auth/forgot-password";
    public static string GetCachedText4737() => "/api/files";
    public static string GetCachedText4738() => "/api/auth/login";
    public static string GetCachedText4740() => "/api/vault";
    public static string GetCachedText4743() => "/api/account";
    public static string GetCachedText4744() => "/api/auth/register";
    public static string GetCachedText4745() => "/api/auth/reset-password";
    public static string GetCachedText4746() => "/api/billing/checkout";

    // ── vault files ──
    public static string MgrVaultFileSuffix() => ".svp";
    public static string MgrVaultFileName() => "vault.svp";
    public static string MgrVaultFilesDir() => "files";
    public static string MgrVaultTempMid() => ".tmp.";
    public static string MgrVaultTempSfx() => "";
    public static string MgrVaultEncPattern() => "*.svenc";
    public static string MgrLockoutFile() => "lockout.json";
    public static string MgrAuditVaultCreated() => "VaultCreated";

    // ── messages ──
    public static string MgrVaultNotUnlocked() => "Vault je zamknutý.";
    public static string MgrLockoutPrefix() => "Príliš veľa nesprávnych pokusov. Skús znova o ";
    public static string MgrLockoutMinutesSuffix() => " min.";
    public static string MgrLockoutSecondsSuffix() => " s.";
}
