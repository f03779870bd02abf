using System.Security.Cryptography;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.Tests;

public class CryptoAndFormatsTests
{
    [Fact]
    public void AnalyzeAndGenerate()
    {
        Assert.Equal(PasswordStrength.Unknown, CryptoService.AnalyzePassword("").Strength);
        Assert.Equal(PasswordStrength.VeryWeak, CryptoService.AnalyzePassword("aaaa").Strength);
        var strong = CryptoService.AnalyzePassword("Tr0ub4dor&3-Horse!Battery");
        Assert.Equal((PasswordStrength.VeryStrong, 100), (strong.Strength, strong.Points));

        var generated = CryptoService.GeneratePassword(24, upper: false, digits: true, symbols: false);
        Assert.Equal(24, generated.Length);
        Assert.All(generated, c => Assert.True(char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c)));
        Assert.NotEqual(generated, CryptoService.GeneratePassword(24, false, true, false));
    }

    [Fact]
    public void EncryptedText_RejectsWrongPasswordTamperingAndForeignData()
    {
        var cipher = Convert.FromBase64String(CryptoService.EncryptText("hello", "pw-one"));
        Assert.Equal("hello", CryptoService.DecryptText(Convert.ToBase64String(cipher), "pw-one"));
        Assert.Throws<CryptographicException>(() => CryptoService.DecryptText(Convert.ToBase64String(cipher), "pw-two"));
        cipher[^40] ^= 1;
        Assert.Throws<CryptographicException>(() => CryptoService.DecryptText(Convert.ToBase64String(cipher), "pw-one"));
        Assert.Throws<CryptographicException>(() => CryptoService.DecryptText(Convert.ToBase64String(new byte[100]), "pw-one"));
    }

    [Fact]
    public void Csv_WritesAndParses()
    {
        var text = CsvService.WriteRow("Title", "Password", "Notes") + "\n"
                 + CsvService.WriteRow("Bank, main", "a\"b", "line1\nline2") + "\n\n"
                 + CsvService.WriteRow("Shop", "=SUM(A1)", "");
        var rows = CsvService.Parse(text);
        Assert.Equal(2, rows.Count);
        Assert.Equal(("Bank, main", "a\"b", "line1\nline2"), (rows[0]["title"], rows[0]["Password"], rows[0]["Notes"]));
        // A formula trigger is neutralised with a leading tab, which the import takes off again.
        Assert.Contains(",\t=SUM(A1),", text);
        Assert.Equal("=SUM(A1)", rows[1]["Password"]);
        Assert.Equal("Shop", CsvService.Field(rows[1], "Name", "Title"));
        Assert.Equal("", CsvService.Field(rows[1], "Notes", "Missing"));
        Assert.Empty(CsvService.Parse("\n  \n"));
    }

    [Fact]
    public void Totp_GivesTheRfc6238CodeForNow()
    {
        var key = "12345678901234567890"u8.ToArray();   // Base32 "GEZDGNBVGY3TQOJQ" twice
        var before = Hotp(key);
        var (code, remaining) = TotpService.GetCode("gezd gnbv gy3t qojq gezd gnbv gy3t qojq");
        // Either side of a 30-second step boundary that passed meanwhile.
        Assert.Contains(code, new[] { before, Hotp(key) });
        Assert.InRange(remaining, 1, 30);
        Assert.Equal(("------", 0), TotpService.GetCode("!!!"));
    }

    private static string Hotp(byte[] key)
    {
        var counter = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        var msg = BitConverter.GetBytes(counter);
        Array.Reverse(msg);
        var h = HMACSHA1.HashData(key, msg);
        var o = h[^1] & 0xf;
        var v = ((h[o] & 0x7f) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3]) % 1_000_000;
        return v.ToString("D6");
    }

    [Fact]
    public void SecureDelete_WipesFilesAndFolders()
    {
        using var dir = new TempDir();
        var file = dir.File("secret.txt");
        File.WriteAllText(file, "secret");
        Assert.True(SecureDelete.Wipe(file));
        Assert.False(File.Exists(file));
        Assert.True(SecureDelete.Wipe(file));

        var sub = Path.Combine(dir.Path, "exports", "deep");
        Directory.CreateDirectory(sub);
        File.WriteAllText(Path.Combine(sub, "a.csv"), "x");
        Assert.True(SecureDelete.WipeDirectory(Path.Combine(dir.Path, "exports")));
        Assert.False(Directory.Exists(Path.Combine(dir.Path, "exports")));
    }

    [Fact]
    public void LoginValue_RoundTripsAndReadsPlainText()
    {
        Assert.Equal(("alice", "p / w\n"), LoginValue.Parse(LoginValue.Pack("alice", "p / w\n")));
        // Editors trim what they store; a login with no user name must survive that.
        Assert.Equal(("", "pw"), LoginValue.Parse(LoginValue.Pack("", "pw").Trim()));
        Assert.Equal("", LoginValue.Pack("", ""));
        Assert.Equal(("just a name", ""), LoginValue.Parse("just a name"));
        Assert.Equal(("{not json", ""), LoginValue.Parse("{not json"));
    }
}
