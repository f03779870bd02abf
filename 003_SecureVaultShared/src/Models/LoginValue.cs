namespace SecureVault.Shared.Models;

/// <summary>
/// The stored form of a Login field: user name and password in one value, split at the first line
/// break. A value without one (typed or imported as plain text) is a user name with no password.
/// </summary>
public static class LoginValue
{
    private const char Separator = '\n';

    public static string Pack(string user, string password) => $"{user}{Separator}{password}";

    public static (string Username, string Password) Parse(string value)
    {
        var i = (value ?? "").IndexOf(Separator);
        return i < 0 ? (value ?? "", "") : (value![..i], value[(i + 1)..]);
    }
}
