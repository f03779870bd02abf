using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace SecureVault.MAUI.Services;

/// <summary>
/// Stores the vault password behind biometric unlock; a Preferences flag records
/// that a credential has been saved.
/// </summary>
internal static class BiometricVault
{
    /// <summary>
    /// The flag alone is not trusted; a credential counts only when the keystore blob also exists.
    /// </summary>
    private const string HasCredentialPrefKey = "svp_pwd_bio_present";

    public static bool HasStoredCredential()
    {
        if (!Preferences.Default.Get(HasCredentialPrefKey, false)) return false;
        return BiometricKeystoreStore.HasBlob();
    }

    /// <summary>The Preferences flag is still set but the stored credential is gone.</summary>
    public static bool CredentialNeedsResetup()
        => Preferences.Default.Get(HasCredentialPrefKey, false) && !HasStoredCredential();

    public static bool IsAvailable() => BiometricKeystoreStore.IsAvailable();

    public static async Task SetAsync(string password)
    {
        // The blob is written before the flag, so a failed write never leaves the flag claiming a
        // credential.
        await BiometricKeystoreStore.SetAsync(password);
        Preferences.Default.Set(HasCredentialPrefKey, true);
    }

    public static Task<string?> TryGetAsync(string reason) => BiometricKeystoreStore.TryGetAsync(reason);

    public static void Remove()
    {
        // The flag is cleared first, so a failure removing the blob still leaves
        // HasStoredCredential false.
        Preferences.Default.Remove(HasCredentialPrefKey);
        BiometricKeystoreStore.Remove();
    }
}
