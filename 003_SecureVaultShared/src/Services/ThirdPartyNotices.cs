/*
 * Returns the whole text of the first embedded resource whose name ends in .txt, or a fixed
 * pointer to the distributed notices file when there is none.
 */
using System.Reflection;

namespace SecureVault.Shared.Services;

public static class ThirdPartyNotices
{
    public static string GetText()
    {
        var asm = typeof(ThirdPartyNotices).Assembly;
        string? name = Array.Find(asm.GetManifestResourceNames(), n => n.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));
        if (name is null)
            return "Third-party licences are available in the notices file distributed with this application.";

        using var stream = asm.GetManifestResourceStream(name)!;
        using var sr = new StreamReader(stream);
        return sr.ReadToEnd();
    }
}
