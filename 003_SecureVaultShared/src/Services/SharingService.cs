/*
 * Encrypts one JSON item for many users so that each recipient can decrypt it with their own RSA
 * private key. Share draws a fresh 64-byte key bundle, encrypts the payload with its AES half,
 * tags it with its HMAC half, and wraps the whole bundle for each recipient public key. Decrypt
 * unwraps one user's copy, checks the tag and then decrypts. GrantAccess unwraps with an existing
 * member's key and adds a wrap for a new member without touching the ciphertext.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SecureVault.Shared.Models;

namespace SecureVault.Shared.Services;

public static class SharingService
{
    /// <summary>
    /// Only GenerateKeyPair uses this size, and wrapping uses whatever size the imported key has;
    /// at 3072 bits an OAEP-SHA256 block holds up to 384 - 2*32 - 2 = 318 bytes, so the 64-byte
    /// bundle fits.
    /// </summary>
    private const int RsaBits = 3072;
    private const int AesKeySize = 32;
    private const int HmacKeySize = 32;
    private const int IvSize = 16;
    private const int TagSize = 32;
    // AES-256-CBC for the payload with an HMAC-SHA256 tag over iv, ciphertext and metadata;
    // the item key bundle is wrapped per recipient with RSA-OAEP-SHA256.

    /// <summary>Generates a recipient keypair. Public part is shared with the org; private part is kept locally.</summary>
    public static (string publicKeyBase64, string privateKeyBase64) GenerateKeyPair()
    {
        using var rsa = RSA.Create(RsaBits);
        return (
            Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()),
            Convert.ToBase64String(rsa.ExportPkcs8PrivateKey()));
    }

    public static SharedVaultItem Share(
        string organizationId,
        string createdByUserId,
        string itemType,
        string itemJson,
        IReadOnlyDictionary<string, string> recipientPublicKeysBase64)
    {
        // The id is created before encryption because ComputeTag folds it into the tag; the "N"
        // format gives 32 hex digits with no hyphens.
        string itemId = Guid.NewGuid().ToString("N");
        // Bytes 0–31 of this random bundle become the AES-256 key and bytes 32–63 the HMAC key,
        // and the whole bundle, not the two halves, is what gets wrapped for each recipient.
        byte[] itemKeyBundle = RandomNumberGenerator.GetBytes(AesKeySize + HmacKeySize);
        byte[] iv = RandomNumberGenerator.GetBytes(IvSize);
        try
        {
            byte[] aesKey = itemKeyBundle[..AesKeySize];
            byte[] hmacKey = itemKeyBundle[AesKeySize..];

            using var aes = Aes.Create();
            aes.Key = aesKey;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var enc = aes.CreateEncryptor();
            byte[] plain = Encoding.UTF8.GetBytes(itemJson);
            byte[] cipher = enc.TransformFinalBlock(plain, 0, plain.Length);

            // Tag binds the ciphertext to its organization and item id.
            byte[] tag = ComputeTag(hmacKey, iv, cipher, organizationId, itemId);

            // Combine iv || ciphertext || tag for simple transport.
            byte[] combined = new byte[iv.Length + cipher.Length + tag.Length];
            // Worked example: a 20-byte UTF-8 payload pads to 32 bytes of CBC ciphertext, so the
            // combined blob is 16 + 32 + 32 = 80 bytes.
            int p = 0;
            iv.CopyTo(combined, p); p += iv.Length;
            cipher.CopyTo(combined, p); p += cipher.Length;
            tag.CopyTo(combined, p);

            // Wrap the itemKey with each recipient's RSA public key.
            var wrapped = new Dictionary<string, string>(StringComparer.Ordinal);
            // An empty recipient map yields an item with no wraps, and Decrypt then throws for
            // every user; a malformed public key throws here, and no item is returned.
            foreach (var (userId, pubBase64) in recipientPublicKeysBase64)
            {
                using var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pubBase64), out _);
                byte[] w = rsa.Encrypt(itemKeyBundle, RSAEncryptionPadding.OaepSHA256);
                wrapped[userId] = Convert.ToBase64String(w);
            }

            return new SharedVaultItem
            {
                Id = itemId,
                OrganizationId = organizationId,
                CreatedByUserId = createdByUserId,
                ItemType = itemType,
                CipherTextBase64 = Convert.ToBase64String(combined),
                WrappedKeysByUserId = wrapped
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(itemKeyBundle);
        }
    }

    public static string Decrypt(
        SharedVaultItem item,
        string userId,
        string privateKeyBase64)
    {
        // A user without a wrap under this id gets InvalidOperationException before any RSA work
        // is done.
        if (!item.WrappedKeysByUserId.TryGetValue(userId, out string? wrappedB64))
            throw new InvalidOperationException("No access wrap for this user on the item.");

        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
        // A private key that does not match the wrap makes OAEP decryption throw here, before the
        // try block, so there is no bundle to clear yet.
        byte[] itemKeyBundle = rsa.Decrypt(Convert.FromBase64String(wrappedB64), RSAEncryptionPadding.OaepSHA256);

        try
        {
            byte[] aesKey = itemKeyBundle[..AesKeySize];
            byte[] hmacKey = itemKeyBundle[AesKeySize..];

            byte[] combined = Convert.FromBase64String(item.CipherTextBase64);
            // 48 bytes is the minimum for the iv plus the tag, and shorter blobs would make the
            // range slices below throw.
            if (combined.Length < IvSize + TagSize)
                throw new CryptographicException("Ciphertext too short.");

            byte[] iv = combined[..IvSize];
            // The slices mirror the layout Share builds: the first 16 bytes are the iv, the last
            // 32 bytes are the tag, and everything between is ciphertext, so the 80-byte example
            // splits as 16 / 32 / 32.
            byte[] cipher = combined[IvSize..^TagSize];
            byte[] tag = combined[^TagSize..];

            byte[] expectedTag = ComputeTag(hmacKey, iv, cipher, item.OrganizationId, item.Id);
            // The tag is checked before any decryption, so an altered iv, ciphertext, organization
            // id or item id is rejected before the AES decryptor runs, and the fixed-time compare
            // takes the same time wherever the bytes differ.
            if (!CryptographicOperations.FixedTimeEquals(expectedTag, tag))
                throw new CryptographicException("Tag mismatch.");

            using var aes = Aes.Create();
            aes.Key = aesKey;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var dec = aes.CreateDecryptor();
            byte[] plain = dec.TransformFinalBlock(cipher, 0, cipher.Length);
            return Encoding.UTF8.GetString(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(itemKeyBundle);
        }
    }

    /// <summary>Re-wraps an existing item's key bundle for a new member.</summary>
    public static void GrantAccess(
        SharedVaultItem item,
        string granterUserId,
        string granterPrivateKeyBase64,
        string newUserId,
        string newUserPublicKeyBase64)
    {
        // Because the granter's bundle is rewrapped unchanged, the existing ciphertext and tag
        // stay valid for the new member.
        if (!item.WrappedKeysByUserId.TryGetValue(granterUserId, out string? wrappedB64))
            throw new InvalidOperationException("Granter has no access to this item.");

        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(granterPrivateKeyBase64), out _);
        byte[] itemKeyBundle = rsa.Decrypt(Convert.FromBase64String(wrappedB64), RSAEncryptionPadding.OaepSHA256);
        try
        {
            using var newRsa = RSA.Create();
            newRsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(newUserPublicKeyBase64), out _);
            byte[] rewrapped = newRsa.Encrypt(itemKeyBundle, RSAEncryptionPadding.OaepSHA256);
            // Changes the passed item in place and replaces any existing wrap for newUserId.
            item.WrappedKeysByUserId[newUserId] = Convert.ToBase64String(rewrapped);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(itemKeyBundle);
        }
    }

    /// <summary>
    /// Computes HMAC-SHA256 over iv || ciphertext || UTF-8(organizationId + U+001F + itemId), with
    /// the control character separating the two ids; Share and Decrypt must pass identical inputs
    /// for the tags to match.
    /// </summary>
    private static byte[] ComputeTag(byte[] hmacKey, byte[] iv, byte[] cipher, string organizationId, string itemId)
    {
        using var hmac = new HMACSHA256(hmacKey);
        byte[] meta = Encoding.UTF8.GetBytes(organizationId + "\x1f" + itemId);
        byte[] combined = new byte[iv.Length + cipher.Length + meta.Length];
        int p = 0;
        iv.CopyTo(combined, p); p += iv.Length;
        cipher.CopyTo(combined, p); p += cipher.Length;
        meta.CopyTo(combined, p);
        return hmac.ComputeHash(combined);
    }

    /// <summary>Shares a structured <see cref="PasswordEntry"/> by JSON-serializing it first.</summary>
    public static SharedVaultItem ShareEntry(
        string organizationId,
        string createdByUserId,
        PasswordEntry entry,
        IReadOnlyDictionary<string, string> recipientPublicKeysBase64)
    {
        // Serializes with the default JsonSerializer options and marks the item as
        // SharedVaultItemTypes.Password, and DecryptEntry reads it back with the same defaults.
        return Share(
            organizationId,
            createdByUserId,
            SharedVaultItemTypes.Password,
            JsonSerializer.Serialize(entry),
            recipientPublicKeysBase64);
    }

    public static PasswordEntry DecryptEntry(
        SharedVaultItem item,
        string userId,
        string privateKeyBase64)
    {
        string json = Decrypt(item, userId, privateKeyBase64);
        // A JSON literal null deserializes to null and is turned into this exception, while
        // malformed JSON throws from the deserializer itself.
        return JsonSerializer.Deserialize<PasswordEntry>(json)
            ?? throw new InvalidOperationException("Decrypted payload did not contain a password entry.");
    }
}
