using System.IO;
using System.Text.Json;
using System.Windows;

namespace SecureVault.WPF.Services;

/// <summary>
/// Merges the styles and the light or dark palette into the application's resources; brushes are
/// read by key, so a swap at runtime reaches every DynamicResource and resource reference.
/// </summary>
public static class Theme
{
    static string? _prefsPath;
    static ResourceDictionary? _palette;

    public static readonly string[] Available = { "system", "dark", "light" };

    public static string Mode { get; private set; } = "system";

    /// <summary>Call once, before the first window is created; reads the saved mode off disk.</summary>
    public static void Init(string profileDir)
    {
        // The mode is kept in its own file under the profile directory, apart from the vault.
        _prefsPath = Path.Combine(profileDir, "theme.json");
        try
        {
            if (File.Exists(_prefsPath))
            {
                var saved = JsonSerializer.Deserialize<PrefsFile>(File.ReadAllText(_prefsPath));
                if (saved?.Mode != null && Available.Contains(saved.Mode)) Mode = saved.Mode;
            }
        }
        catch { }

        var styles = new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/Styles.xaml") };
        Application.Current.Resources.MergedDictionaries.Add(styles);
        Apply();
        // Windows and pages are all subclasses, which implicit styles do not reach, so the base
        // styles become their default.
        FrameworkElement.StyleProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(styles["WindowBase"]));
        FrameworkElement.StyleProperty.OverrideMetadata(typeof(System.Windows.Controls.Page), new FrameworkPropertyMetadata(styles["PageBase"]));
    }

    /// <summary>An unknown mode keeps the current one; the palette is swapped at once.</summary>
    public static void SetMode(string mode)
    {
        Mode = Available.Contains(mode) ? mode : Mode;
        Save();
        Apply();
    }

    static void Apply()
    {
        var resolved = Mode == "system" ? DetectSystemTheme() : Mode;
        var next = new ResourceDictionary { Source = new Uri($"pack://application:,,,/Themes/{(resolved == "light" ? "Light" : "Dark")}.xaml") };
        var merged = Application.Current.Resources.MergedDictionaries;
        if (_palette != null) merged.Remove(_palette);
        merged.Add(next);
        _palette = next;
    }

    /// <summary>Light only when Windows says apps use the light theme; otherwise dark.</summary>
    static string DetectSystemTheme()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int v && v == 1 ? "light" : "dark";
        }
        catch { return "dark"; }
    }

    static void Save()
    {
        if (_prefsPath == null) return;
        try { File.WriteAllText(_prefsPath, JsonSerializer.Serialize(new PrefsFile { Mode = Mode })); }
        catch { }
    }

    sealed class PrefsFile
    {
        public string? Mode { get; set; }
    }
}
