/*
 * Keeps the app's light/dark palette choice, stores it as a small JSON file in the profile
 * directory and applies it by replacing the application's merged resource dictionaries. Init must
 * run first: it sets the file path, restores a saved mode and applies the palette, while SetMode
 * only updates and saves the mode. The colour properties read the current application resources on
 * each access, so they follow whichever palette dictionary is merged at that moment.
 */
using System.Text.Json;
using SecureVault.MAUI.Themes;

namespace SecureVault.MAUI.Services;

/// <summary>
/// Swaps the merged resource dictionary consumed by XAML at runtime to switch
/// between the light and dark palettes.
/// </summary>
public static class Theme
{
    /// <summary>
    /// Null until Init runs; Save does nothing while it is null.
    /// </summary>
    static string? _prefsPath;

    /// <summary>
    /// Every mode that Init and SetMode accept; anything else is ignored.
    /// </summary>
    public static readonly string[] Available = { "system", "dark", "light" };

    public static string Mode { get; private set; } = "system";

    /// <summary>Call before the first window is created; reads the saved mode off disk synchronously.</summary>
    public static void Init(string profileDir)
    {
        // The file holds one JSON object, for example {"Mode":"dark"}.
        _prefsPath = Path.Combine(profileDir, "theme.json");
        try
        {
            if (File.Exists(_prefsPath))
            {
                var saved = JsonSerializer.Deserialize<PrefsFile>(File.ReadAllText(_prefsPath));
                // A missing file, unreadable JSON or a mode outside Available leaves Mode at
                // "system".
                if (saved?.Mode != null && Available.Contains(saved.Mode)) Mode = saved.Mode;
            }
        }
        catch { }
        // Runs even when reading failed, so a palette dictionary is merged before any colour is
        // read.
        Apply();
    }

    public static void SetMode(string mode)
    {
        // An unknown mode string keeps the current mode, and that current mode is written to disk
        // again.
        Mode = Available.Contains(mode) ? mode : Mode;
        Save();
    }

    static void Apply()
    {
        var resolved = Mode == "system" ? DetectSystemTheme() : Mode;
        // Any resolved value other than "light" gets the dark palette.
        ResourceDictionary dict = resolved == "light" ? new LightDictionary() : new DarkDictionary();
        // Clearing first leaves exactly one palette dictionary merged; it also removes any other
        // merged dictionary.
        Microsoft.Maui.Controls.Application.Current!.Resources.MergedDictionaries.Clear();
        Microsoft.Maui.Controls.Application.Current.Resources.MergedDictionaries.Add(dict);
    }

    /// <summary>
    /// Falls back to "dark" when there is no current application or the platform reports a theme
    /// other than Light.
    /// </summary>
    static string DetectSystemTheme()
        => Microsoft.Maui.Controls.Application.Current?.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Light
            ? "light" : "dark";

    static void Save()
    {
        // Write failures are swallowed, so a failed save only means the mode is not restored on
        // the next Init.
        if (_prefsPath == null) return;
        try { File.WriteAllText(_prefsPath, JsonSerializer.Serialize(new PrefsFile { Mode = Mode })); }
        catch { }
    }

    /// --------------------------------------------------------------
    /// Colour accessors - all resolve through the current Resources dictionary
    /// so code-behind and XAML never disagree about the palette in effect.
    /// --------------------------------------------------------------
    public static Microsoft.Maui.Graphics.Color BgDark         => Get("BgDark");
    public static Microsoft.Maui.Graphics.Color BgPanel        => Get("BgPanel");
    public static Microsoft.Maui.Graphics.Color BgCard         => Get("BgCard");
    public static Microsoft.Maui.Graphics.Color BgElevated     => Get("BgElevated");
    public static Microsoft.Maui.Graphics.Color BorderCol      => Get("BorderCol");
    public static Microsoft.Maui.Graphics.Color InputBg        => Get("InputBg");
    public static Microsoft.Maui.Graphics.Color InputBorder    => Get("InputBorder");
    public static Microsoft.Maui.Graphics.Color InputBorderFocus => Get("InputBorderFocus");
    public static Microsoft.Maui.Graphics.Color Blue           => Get("Blue");
    public static Microsoft.Maui.Graphics.Color Purple         => Get("Purple");
    public static Microsoft.Maui.Graphics.Color Green          => Get("Green");
    public static Microsoft.Maui.Graphics.Color GreenStrong    => Get("GreenStrong");
    public static Microsoft.Maui.Graphics.Color Red            => Get("Red");
    public static Microsoft.Maui.Graphics.Color Orange         => Get("Orange");
    public static Microsoft.Maui.Graphics.Color Yellow         => Get("Yellow");
    public static Microsoft.Maui.Graphics.Color TextPri        => Get("TextPri");
    public static Microsoft.Maui.Graphics.Color TextSec        => Get("TextSec");
    public static Microsoft.Maui.Graphics.Color TextMuted      => Get("TextMuted");
    public static Microsoft.Maui.Graphics.Color DangerBg       => Get("DangerBg");
    public static Microsoft.Maui.Graphics.Color DangerFg       => Get("DangerFg");
    public static Microsoft.Maui.Graphics.Color ErrorBg        => Get("ErrorBg");

    /// <summary>
    /// Casts the resource value to Color, so each key must exist in both palette dictionaries and
    /// hold a Color.
    /// </summary>
    static Microsoft.Maui.Graphics.Color Get(string key)
        => (Microsoft.Maui.Graphics.Color)Microsoft.Maui.Controls.Application.Current!.Resources[key];

    /// <summary>
    /// Builds a new Shadow on every access, so each card gets its own instance.
    /// </summary>
    public static Shadow CardShadow => new()
    {
        Brush   = Colors.Black,
        Opacity = 0.18f,
        Radius  = 12,
        Offset  = new Microsoft.Maui.Graphics.Point(0, 3)
    };

    sealed class PrefsFile
    {
        public string? Mode { get; set; }
    }
}
