/*
 * Turns a Base32 secret into the current six-digit time-based code. GetCode normalizes and decodes
 * the secret and derives a 30-second counter from the clock. GenerateHotp then hashes that counter
 * with HMAC-SHA1 and truncates the hash to six digits.
 */
using System.Security.Cryptography;

namespace SecureVault.Shared.Services;

public static class TotpService
{
    public static (string Code, int SecondsRemaining) GetCode(string base32Secret)
    {
        try
        {
            byte[] key = Base32Decode(base32Secret.ToUpperInvariant().Replace(" ", ""));
            // HMACSHA1 accepts an empty key, so a secret with no Base32 characters is refused here.
            if (key.Length == 0) throw new FormatException();
            // Example: at Unix time 1,000,000,005 the counter is 33,333,333 and 25 seconds remain.
            long counter = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            int code = GenerateHotp(key, counter);
            int remaining = 30 - (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 30);
            // D6 left-pads the number with zeros, so 4321 becomes "004321".
            return (code.ToString("D6"), remaining);
        }
        catch
        {
            // Any failure, such as an empty key, yields a placeholder code instead of throwing.
            return ("------", 0);
        }
    }

    private static int GenerateHotp(byte[] key, long counter)
    {
        byte[] counterBytes = BitConverter.GetBytes(counter);
        if (BitConverter.IsLittleEndian) Array.Reverse(counterBytes);

        using var hmac = new HMACSHA1(key);
        byte[] hash = hmac.ComputeHash(counterBytes);

        // The low nibble of the last of the 20 hash bytes picks an offset from 0 to 15, so the
        // four bytes read end at index 18 at most, and masking with 0x7f keeps the 31-bit value
        // positive.
        int offset = hash[^1] & 0x0f;
        int codeValue =
            ((hash[offset] & 0x7f) << 24) |
            (hash[offset + 1] << 16) |
            (hash[offset + 2] << 8) |
            hash[offset + 3];

        return codeValue % 1000000;
    }

    private static byte[] Base32Decode(string input)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = new List<byte>();
        int buffer = 0;
        int bitsLeft = 0;

        // Each recognised character adds 5 bits, and a byte is emitted once 8 bits are waiting;
        // other characters, such as '=', are skipped, and fewer than 8 trailing bits are dropped,
        // so 8 characters give 5 bytes.
        foreach (char ch in input)
        {
            int index = alphabet.IndexOf(ch);
            if (index < 0) continue;

            buffer = (buffer << 5) | index;
            bitsLeft += 5;

            if (bitsLeft >= 8)
            {
                bytes.Add((byte)(buffer >> (bitsLeft - 8)));
                bitsLeft -= 8;
            }
        }

        return bytes.ToArray();
    }
}
