/*
 * Turns a password into a pair of keys and uses them to seal or open byte buffers in the SVLT
 * layout. The text and file methods are thin wrappers: text goes through UTF-8 and Base64, and
 * files are read and written whole in memory. Each Encrypt or Decrypt call runs Argon2id through
 * DeriveV1, so every call pays the full memory-hard cost. The derived keys belong to the calling
 * method and are wiped in its finally block. AnalyzePassword and GeneratePassword share no state
 * with the cipher code.
 */
using System.Security.Cryptography;
using System.Text;
using SecureVault.Shared.Models;

namespace SecureVault.Shared.Services;

// Encrypts text and files at rest. The key is derived from a master password with Argon2id
// (memory-hard). File format:
//   MAGIC "SVLT" | format ver (5) | salt[16] | IV[16] | CBC ciphertext | HMAC-SHA256[32]
// Both halves of the 64-byte derived block are used — first 32 bytes for AES-256, last 32 for the HMAC key —
// so the file is a proper authenticated container (encrypt-then-MAC): any tampering is detected before we decrypt.
public static class CryptoService
{
    private const int SaltLen = 16;
    private const int IvLen = 16;
    private const int KeyLen = 32;
    private const int TagLen = 32;
    private const byte Magic0 = (byte)'S', Magic1 = (byte)'V', Magic2 = (byte)'L', Magic3 = (byte)'T';
    private const byte FormatVersion = 5;
    /// <summary>
    /// The header is the four magic bytes plus one version byte, so the salt sits at 5..21, the IV
    /// at 21..37, the ciphertext starts at 37 and the tag fills the last 32 bytes.
    /// </summary>
    private const int HeaderLen = 4 + 1;
    private static readonly byte[] Magic = { Magic0, Magic1, Magic2, Magic3 };

    // Argon2id params for the derived key (~64 MB, 3 passes, 4 lanes).
    private const int Argon2MemoryKb = 65536;
    private const int Argon2Iterations = 3;
    private const int Argon2Parallelism = 4;

    public static string EncryptText(string plain, ReadOnlySpan<char> password)
        => Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(plain), password));

    public static string DecryptText(string cipherB64, ReadOnlySpan<char> password)
        => Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(cipherB64), password));

    public static void EncryptFile(string src, string dst, ReadOnlySpan<char> password)
        => File.WriteAllBytes(dst, Encrypt(File.ReadAllBytes(src), password));

    public static void DecryptFile(string src, string dst, ReadOnlySpan<char> password)
        => File.WriteAllBytes(dst, Decrypt(File.ReadAllBytes(src), password));

    public static byte[] DecryptFileToBytes(string src, ReadOnlySpan<char> password)
        => Decrypt(File.ReadAllBytes(src), password);

    /// <summary>
    /// Length can add up to 40 points, the three character classes 30, symbols 15 and uniqueness
    /// 15, so the maximum is 100. For example, "Password1" gets 10 for length 9, plus 30 for lower,
    /// upper and digit, plus 15 because 8 distinct characters is more than 6.3, which gives 55 and
    /// rates as Strong.
    /// </summary>
    public static (PasswordStrength Strength, int Points, string Label) AnalyzePassword(string pwd)
    {
        if (string.IsNullOrEmpty(pwd)) return (PasswordStrength.Unknown, 0, "");
        var points = 0;
        if (pwd.Length >= 8) points += 10;
        if (pwd.Length >= 12) points += 10;
        if (pwd.Length >= 16) points += 10;
        if (pwd.Length >= 20) points += 10;
        if (pwd.Any(char.IsLower)) points += 10;
        if (pwd.Any(char.IsUpper)) points += 10;
        if (pwd.Any(char.IsDigit)) points += 10;
        // Only the symbols listed here count, so characters such as a space or '~' add nothing.
        if (pwd.Any(c => "!@#$%^&*()_-+=[]{}|;:,.?".Contains(c))) points += 15;
        // Distinct characters must exceed 70% of the length, so a 10-character password needs at
        // least 8 different characters.
        if (pwd.Distinct().Count() > pwd.Length * 0.7) points += 15;

        // The arms are checked in order, so each threshold is an exclusive upper bound: 54 is
        // Fair, while 55 falls through to Strong.
        return points switch
        {
            < 20 => (PasswordStrength.VeryWeak, points, "Very Weak - Change Immediately!"),
            < 35 => (PasswordStrength.Weak, points, "Weak - Not Recommended"),
            < 55 => (PasswordStrength.Fair, points, "Fair - Could Be Better"),
            < 75 => (PasswordStrength.Strong, points, "Strong - Good Password"),
            _ => (PasswordStrength.VeryStrong, points, "Very Strong - Excellent!")
        };
    }

    /// <summary>
    /// Lowercase is always in the pool, which grows to at most 70 characters when all options are
    /// on. Each position is drawn on its own, so a chosen class is not guaranteed to appear, and a
    /// length of 0 returns an empty string.
    /// </summary>
    public static string GeneratePassword(int length = 20, bool upper = true, bool digits = true, bool symbols = true)
    {
        var chars = "abcdefghijklmnopqrstuvwxyz";
        if (upper) chars += "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        if (digits) chars += "0123456789";
        if (symbols) chars += "!@#$%^&*";
        var pwd = new char[length];
        for (var i = 0; i < length; i++) pwd[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
        return new string(pwd);
    }

    // ---------- file format (Argon2id) ----------

    internal static byte[] Encrypt(byte[] plain, ReadOnlySpan<char> password)
    {
        // A fresh salt and IV on every call mean the same plaintext and password give different
        // keys and different output each time.
        var salt = RandomNumberGenerator.GetBytes(SaltLen);
        var iv = RandomNumberGenerator.GetBytes(IvLen);
        var (encKey, macKey) = DeriveV1(password, salt);

        try
        {
            using var aes = Aes.Create();
            aes.Key = encKey; aes.IV = iv;
            aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
            using var enc = aes.CreateEncryptor();
            // PKCS7 always adds 1 to 16 padding bytes, so 20 plaintext bytes become 32 ciphertext
            // bytes and the output is 5+16+16+32+32 = 101 bytes.
            var ct = enc.TransformFinalBlock(plain, 0, plain.Length);

            var output = new byte[HeaderLen + SaltLen + IvLen + ct.Length + TagLen];
            var pos = 0;
            Magic.CopyTo(output, pos); pos += Magic.Length;       // "SVLT"
            output[pos++] = FormatVersion;                        // format version
            salt.CopyTo(output, pos); pos += SaltLen;             // salt[16]
            iv.CopyTo(output, pos); pos += IvLen;                 // IV[16]
            ct.CopyTo(output, pos);
            // The tag covers everything before the ciphertext, which is header, salt and IV, plus
            // the ciphertext itself, so changing the version, salt or IV also breaks verification.
            var tag = HmacOver(macKey, output.AsSpan(0, HeaderLen + SaltLen + IvLen), ct);
            tag.CopyTo(output, HeaderLen + SaltLen + IvLen + ct.Length);
            return output;
        }
        finally { CryptographicOperations.ZeroMemory(encKey); CryptographicOperations.ZeroMemory(macKey); }
    }

    private static byte[] Decrypt(byte[] file, ReadOnlySpan<char> password)
    {
        // The smallest accepted size is 5+16+16+32 = 69 bytes, which is a file with no ciphertext
        // at all.
        if (file.Length < HeaderLen + SaltLen + IvLen + TagLen) throw new CryptographicException("File too short.");
        if (!file.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw new CryptographicException("Wrong format — not a SecureVault export.");
        if (file[Magic.Length] != FormatVersion) throw new CryptographicException("Unsupported file version.");
        var salt = file[(Magic.Length + 1)..(HeaderLen + SaltLen)];
        var iv = file[(HeaderLen + SaltLen)..(HeaderLen + SaltLen + IvLen)];
        // Array range slices are copies, so the ciphertext is everything from offset 37 up to the
        // final 32 tag bytes.
        var ct = file[(HeaderLen + SaltLen + IvLen)..^TagLen];
        var tag = file[^TagLen..];
        // Keys must be derived before the tag can be checked. A wrong password therefore still
        // costs a full Argon2id run and then shows up as an HMAC mismatch rather than a padding
        // error.
        var (encKey, macKey) = DeriveV1(password, salt);
        try
        {
            // Encrypt-then-MAC: verify the HMAC over header|salt|IV|ciphertext, in constant time, BEFORE decrypting.
            if (!CryptographicOperations.FixedTimeEquals(HmacOver(macKey, file.AsSpan(0, HeaderLen + SaltLen + IvLen), ct), tag))
                throw new CryptographicException("Wrong password (or file corrupted).");
            using var aes = Aes.Create();
            aes.Key = encKey; aes.IV = iv;
            aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
            using var dec = aes.CreateDecryptor();
            return dec.TransformFinalBlock(ct, 0, ct.Length);
        }
        finally { CryptographicOperations.ZeroMemory(encKey); CryptographicOperations.ZeroMemory(macKey); }
    }

    /// <summary>
    /// Encrypt and Decrypt both call this helper, so the concatenation order header|ciphertext sets
    /// the byte layout the tag depends on.
    /// </summary>
    private static byte[] HmacOver(byte[] key, ReadOnlySpan<byte> header, byte[] ct)
    {
        using var hmac = new HMACSHA256(key);
        var input = new byte[header.Length + ct.Length];
        header.CopyTo(input);
        ct.CopyTo(input.AsSpan(header.Length));
        return hmac.ComputeHash(input);
    }

    // Argon2id password→key (memory-hard, weak-password + GPU resistant). Both halves of the derived block are used:
    // first 32 bytes → AES key, last 32 → HMAC key (encrypt-then-MAC).
    private static (byte[] Enc, byte[] Mac) DeriveV1(ReadOnlySpan<char> password, byte[] salt)
    {
        // The buffer is sized to the exact UTF-8 length and is wiped in the finally block, even if
        // Argon2id throws.
        var pwdBytes = new byte[Encoding.UTF8.GetByteCount(password)];
        Encoding.UTF8.GetBytes(password, pwdBytes);
        try
        {
            using var argon = new Konscious.Security.Cryptography.Argon2id(pwdBytes)
            {
                Salt = salt,
                DegreeOfParallelism = Argon2Parallelism,
                Iterations = Argon2Iterations,
                MemorySize = Argon2MemoryKb
            };
            var derived = argon.GetBytes(KeyLen * 2);
            // Range slicing copies the bytes, so wiping derived does not clear enc or mac. The
            // caller owns both returned arrays and must zero them.
            var enc = derived[..KeyLen];
            var mac = derived[KeyLen..];
            CryptographicOperations.ZeroMemory(derived);
            return (enc, mac);
        }
        finally { CryptographicOperations.ZeroMemory(pwdBytes); }
    }
}
