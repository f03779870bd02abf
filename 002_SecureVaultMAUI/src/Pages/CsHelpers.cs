using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Dispatching;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI.Pages;

/// <summary>Small presentation helpers shared by the custom-sections pages.</summary>
internal static class CsUx
{
    /// <summary>Seconds to keep a copied secret on the clipboard, from settings.</summary>
    public static int ClipSec()
    {
        // Any failure loading the vault falls back to 30 seconds.
        try { return App.Vault.Load().Settings.ClipboardClearSec; } catch { return 30; }
    }

    public static Microsoft.Maui.Graphics.Color ParseColor(string? hex)
    {
        // An empty or unparsable colour string falls back to the same default blue.
        try { return string.IsNullOrWhiteSpace(hex) ? Microsoft.Maui.Graphics.Color.FromArgb("#4F8EF7") : Microsoft.Maui.Graphics.Color.FromArgb(hex); }
        catch { return Microsoft.Maui.Graphics.Color.FromArgb("#4F8EF7"); }
    }

    // Shared control style (rounded, theme-coloured fields) across the app.
    public static Label Lbl(string t) => Services.Ui.FieldLabel(t);
    /// <summary>
    /// A 6-unit bottom gap keeps fields tighter than the default 12.
    /// </summary>
    public static Border Wrap(View v) => Services.Ui.Field(v, 6);
    public static Border Card(View v) => Services.Ui.Card(v, new Microsoft.Maui.Thickness(12));

    /// <summary>A themed, style-free entry (transparent bg + readable colours).</summary>
    public static Entry MkE(string ph) => new()
    {
        Placeholder      = ph,
        Keyboard         = Keyboard.Plain,
        BackgroundColor  = Colors.Transparent,
        TextColor        = Services.Theme.TextPri,
        PlaceholderColor = Services.Theme.TextMuted,
        HeightRequest    = 48
    };

    /// <summary>A compact transparent icon button. <paramref name="semantic"/>
    /// becomes the accessible name screen readers announce instead of the raw
    /// emoji (use e.g. "drag to reorder").</summary>
    public static Button IcoBtn(string ic, string? semantic = null)
    {
        var b = new Button { Text = ic, BackgroundColor = Colors.Transparent, TextColor = Services.Theme.TextSec, FontSize = 18, WidthRequest = 44, HeightRequest = 44, Padding = new Microsoft.Maui.Thickness(0) };
        if (semantic != null) SemanticProperties.SetDescription(b, semantic);
        return b;
    }

    /// <summary>
    /// Binary units, e.g. 1536 gives "1.5 KB" and 5242880 gives "5.0 MB"; under 1024 bytes no
    /// decimals are shown.
    /// </summary>
    public static string FmtSize(long b)
        => b < 1024 * 1024 ? (b < 1024 ? $"{b} B" : $"{b / 1024.0:F1} KB") : (b < 1024L * 1024 * 1024 ? $"{b / 1048576.0:F1} MB" : $"{b / 1073741824.0:F2} GB");

    public static async void OpenUrl(string? raw)
    {
        // Only absolute http or https addresses are opened; anything else is ignored silently, and
        // launch errors are swallowed.
        if (Uri.TryCreate(raw?.Trim(), UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
        {
            try { await Launcher.Default.OpenAsync(u); } catch { }
        }
    }
}

/// <summary>Model/DB mutation helpers for the custom-sections pages.</summary>
internal static class CsOps
{
    /// <summary>Mutate-only variant of Custom Sections' PurgeItem - for when the caller
    /// owns the VaultData load/save and does its own refresh (login-bundle file attachments).</summary>
    public static void PurgeItem(VaultData data, Guid itemId) => App.Vault.PurgeCustomItem(data, itemId);

    public static Task DeleteSectionAsync(Guid sectionId) => App.Vault.DeleteCustomSectionAsync(sectionId);
}

/// <summary>One-line subtitle preview for a custom item row (first non-empty value).</summary>
internal sealed class CsSubtitleConverter : Microsoft.Maui.Controls.IValueConverter
{
    readonly Guid _sectionId;
    public CsSubtitleConverter(Guid sectionId) => _sectionId = sectionId;

    public object Convert(object? v, Type t, object? p, System.Globalization.CultureInfo c)
    {
        if (v is not CustomItem item) return "";
        // The vault is loaded on every conversion, once per row bound.
        var sec = App.Vault.Load().CustomSections.FirstOrDefault(s => s.Id == _sectionId);
        if (sec == null) return "";
        foreach (var f in sec.Fields)
        {
            // Password, PIN and file fields are never shown in a row preview.
            if (f.Type is not (CustomFieldType.Password or CustomFieldType.Pin or CustomFieldType.File))
            {
                if (item.Values.TryGetValue(f.Id.ToString("N"), out var val) && !string.IsNullOrWhiteSpace(val))
                {
                    if (f.Type == CustomFieldType.Login)
                    {
                        // Show the login's username, never the password, on a plain row.
                        var (lu, _) = LoginValue.Parse(val);
                        // A login with a blank username is skipped, and the search moves on to the
                        // next field.
                        if (string.IsNullOrWhiteSpace(lu)) continue;
                        return $"{f.Label}: {lu}";
                    }
                    return $"{f.Label}: {val}";
                }
            }
        }
        // With no shown field value, tags are used, each prefixed with '#' and joined by two
        // spaces; otherwise notes, or "".
        if (item.Tags.Count > 0) return string.Join("  ", item.Tags.Select(x => $"#{x}"));
        return item.Notes ?? "";
    }

    public object ConvertBack(object? v, Type t, object? p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}
