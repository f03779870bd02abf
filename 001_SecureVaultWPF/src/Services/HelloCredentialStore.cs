using System.IO;
using System.Security.Cryptography;
using System.Text;
using SecureVault.Shared.Services;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;

namespace SecureVault.WPF.Services;

/// <summary>
/// A copy of a vault's master password in that vault's folder, released only after Windows Hello.
/// The Hello key signs a random challenge kept in the file (the signature is deterministic); the
/// SHA-256 of the signature is the AES-GCM key of the password, and the whole file is also
/// protected for the current Windows user.
/// </summary>
public static class HelloCredentialStore
{
    private const string FileName = "hello.bin";
    private const int ChallengeLen = 32, NonceLen = 12, TagLen = 16;

    private static string PathIn(string vaultDir) => Path.Combine(vaultDir, FileName);

    public static bool Exists(string vaultDir) => File.Exists(PathIn(vaultDir));

    /// <summary>Shows the Windows Hello prompt; false when no key can be had or the prompt fails or is cancelled.</summary>
    public static async Task<bool> SaveAsync(string vaultDir, string masterPassword)
    {
        var created = await KeyCredentialManager.RequestCreateAsync(HelloKeyGuard.KeyName, KeyCredentialCreationOption.FailIfExists);
        var key = created.Status == KeyCredentialStatus.CredentialAlreadyExists
            ? (await KeyCredentialManager.OpenAsync(HelloKeyGuard.KeyName)).Credential
            : created.Credential;
        if (key is null) return false;

        var challenge = RandomNumberGenerator.GetBytes(ChallengeLen);
        if (await DeriveKeyAsync(key, challenge) is not { } aesKey) return false;
        var nonce = RandomNumberGenerator.GetBytes(NonceLen);
        var plain = Encoding.UTF8.GetBytes(masterPassword);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagLen];
        try
        {
            using (var gcm = new AesGcm(aesKey, TagLen)) gcm.Encrypt(nonce, plain, cipher, tag);
            var blob = challenge.Concat(nonce).Concat(tag).Concat(cipher).ToArray();
            AtomicFile.WriteAllBytes(PathIn(vaultDir), ProtectedData.Protect(blob, null, DataProtectionScope.CurrentUser));
        }
        finally { CryptographicOperations.ZeroMemory(plain); CryptographicOperations.ZeroMemory(aesKey); }
        return true;
    }

    /// <summary>Shows the Windows Hello prompt; null when it fails, is cancelled or the file is unreadable.</summary>
    public static async Task<string?> LoadAsync(string vaultDir)
    {
        try
        {
            var blob = ProtectedData.Unprotect(File.ReadAllBytes(PathIn(vaultDir)), null, DataProtectionScope.CurrentUser);
            var opened = await KeyCredentialManager.OpenAsync(HelloKeyGuard.KeyName);
            if (opened.Status != KeyCredentialStatus.Success) return null;
            var aesKey = await DeriveKeyAsync(opened.Credential, blob[..ChallengeLen]);
            if (aesKey is null) return null;
            var nonce = blob[ChallengeLen..(ChallengeLen + NonceLen)];
            var tag = blob[(ChallengeLen + NonceLen)..(ChallengeLen + NonceLen + TagLen)];
            var cipher = blob[(ChallengeLen + NonceLen + TagLen)..];
            var plain = new byte[cipher.Length];
            try
            {
                using (var gcm = new AesGcm(aesKey, TagLen)) gcm.Decrypt(nonce, cipher, tag, plain);
                return Encoding.UTF8.GetString(plain);
            }
            finally { CryptographicOperations.ZeroMemory(plain); CryptographicOperations.ZeroMemory(aesKey); }
        }
        catch { return null; }
    }

    public static Task RemoveAsync(string vaultDir)
    {
        SecureDelete.Wipe(PathIn(vaultDir));
        return Task.CompletedTask;
    }

    private static async Task<byte[]?> DeriveKeyAsync(KeyCredential key, byte[] challenge)
    {
        var signed = await key.RequestSignAsync(CryptographicBuffer.CreateFromByteArray(challenge));
        if (signed.Status != KeyCredentialStatus.Success) return null;
        CryptographicBuffer.CopyToByteArray(signed.Result, out var signature);
        return SHA256.HashData(signature);
    }
}
