using SecureVault.MAUI.Services;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI;

/// <summary>
/// Shared biometric-unlock step for the autofill overlays, so the user can unlock with a
/// fingerprint instead of typing the master password.
///
/// Every exception path degrades silently to "unlock failed, fall back to typing".
/// </summary>
internal static class AutofillBiometrics
{
    /// <summary>True only when BOTH the device supports a biometric AND a credential has
    /// actually been stored for this vault.</summary>
    public static bool Available => BiometricVault.IsAvailable() && BiometricVault.HasStoredCredential();

    /// <summary>
    /// Triggers the platform biometric prompt and, on success, unlocks the vault with the
    /// recovered master password. Returns true only when the vault ends up genuinely unlocked —
    /// false on cancel, mismatch, invalidated credential, or any error.
    /// </summary>
    public static async Task<bool> TryUnlockAsync()
    {
        // An already unlocked vault counts as success without showing any prompt.
        if (App.Vault.IsUnlocked) return true;
        // Without both a biometric and a stored credential there is nothing to recover, so no
        // prompt is shown.
        if (!Available) return false;
        string? pw;
        try
        {
            pw = await BiometricVault.TryGetAsync(Loc.T("Odomknúť EvneviaVault"));
        }
        catch (BiometricInvalidatedException)
        {
            // The stored credential is no longer usable — drop it and let the user type normally.
            BiometricVault.Remove();
            return false;
        }
        catch (BiometricDiagnosticException)
        {
            return false;
        }
        catch
        {
            return false;
        }
        // A null or empty result means cancel or no password recovered, and is never passed to
        // Unlock.
        if (string.IsNullOrEmpty(pw)) return false;
        try
        {
            // IsUnlocked is read again after Unlock, so true is returned only when the vault
            // really opened.
            App.Vault.Unlock(pw);
            return App.Vault.IsUnlocked;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // A CryptographicException here means the recovered password did not open the vault,
            // so the stored credential is removed and later calls report Available as false.
            BiometricVault.Remove();
            return false;
        }
        catch
        {
            return false;
        }
    }
}
