using Windows.Security.Credentials;

namespace SecureVault.WPF.Services;

/// <summary>The Windows Hello key that guards the stored master passwords.</summary>
public static class HelloKeyGuard
{
    internal const string KeyName = "BraroNor";

    public static async Task<bool> IsAvailableAsync()
    {
        try { return await KeyCredentialManager.IsSupportedAsync(); }
        catch { return false; }
    }

    /// <summary>False when the key is gone (for example after Windows was reinstalled or updated).</summary>
    public static async Task<bool> IsKeyPresentAsync()
    {
        try { return (await KeyCredentialManager.OpenAsync(KeyName)).Status == KeyCredentialStatus.Success; }
        catch { return false; }
    }
}
