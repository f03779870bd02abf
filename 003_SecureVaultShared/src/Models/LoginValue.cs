using System.Text.Json;

namespace SecureVault.Shared.Models;

/// <summary>
/// The stored form of a Login field: user name and password in one value, as a small JSON object
/// (which survives the trimming that editors apply to values). Any other text, typed or imported as
/// plain text, is a user name with no password.
/// </summary>
public static class LoginValue
{
    private sealed record Packed(string U, string P);

    /// <summary>An empty login packs to empty text, so a required Login field left blank stays blank.</summary>
    public static string Pack(string user, string password) =>
        user.Length == 0 && password.Length == 0 ? "" : JsonSerializer.Serialize(new Packed(user, password));

    public static (string Username, string Password) Parse(string value)
    {
        value ??= "";
        if (value.StartsWith('{'))
        {
            try
            {
                if (JsonSerializer.Deserialize<Packed>(value) is { U: not null, P: not null } p) return (p.U, p.P);
            }
            catch (JsonException) { }
        }
        return (value, "");
    }
}
