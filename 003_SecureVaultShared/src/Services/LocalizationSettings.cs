using System.IO;
using System.Linq;
using System.Text.Json;

namespace SecureVault.Shared.Services;

/// <summary>
/// Lightweight runtime localization. UI code calls <see cref="T"/> with a
/// stable translation key.
/// Missing keys, missing files, or an unset language all fall back to the
/// key itself, so partial or absent translation files are harmless.
/// The picked language is remembered in a small settings file in the vault directory.
/// </summary>
public static partial class Loc
{
    private static string? configPath;

    public static string Language
    {
        get => currentLanguage;
        private set => currentLanguage = value;
    }

    public static void Init(string vaultDir)
    {
        configPath = Path.Combine(vaultDir, Paths.LocalizationFile);
        try
        {
            // The saved code is only used if it still appears in Available; an unknown or missing
            // Language falls through to the system-language choice as if no file existed.
            if (File.Exists(configPath)
                && JsonSerializer.Deserialize<LanguageSetting>(File.ReadAllText(configPath)) is { Language: { } l }
                && Available.Any(x => x.Code == l))
            {
                Language = l;
                return;
            }
        }
        catch
        {
            // Corrupt file -> use the default below and rewrite it.
        }

        var os = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        Language = Available.Any(x => x.Code == os) ? os : Paths.DefaultLanguage;
        SaveSettings();
    }

    public static void SetLanguage(string code)
    {
        // An unsupported code keeps the current language, yet the settings file is still
        // rewritten.
        Language = Available.Any(x => x.Code == code) ? code : Language;
        SaveSettings();
    }

    private static void SaveSettings()
    {
        if (configPath is null)
            return;
        // Write failures are swallowed, so the chosen language still applies for this run but is
        // not kept.
        try { AtomicFile.WriteAllText(configPath, JsonSerializer.Serialize(new LanguageSetting { Language = Language })); }
        catch { }
    }

    /// <summary>Translate a stable key; unknown keys fall back to the key itself.</summary>
    public static string T(string key, params object[] args)
    {
        // The default language never uses a translation map, so keys are returned as given.
        if (Language != Paths.DefaultLanguage && translations.TryGetValue(Language, out var map)
            && map.TryGetValue(key, out var s))
        {
            key = s;
        }

        // Without arguments the text is returned unformatted, so literal braces need no escaping.
        return args.Length == 0 ? key : string.Format(key, args);
    }
}
