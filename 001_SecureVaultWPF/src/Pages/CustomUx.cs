/*
 * Static helpers that build the WPF pieces the editor pages share: labels, icon buttons, a
 * stretch-then-auto row grid, the editors' closing button row and a multi-line text box, plus
 * colour parsing and URL launching. Each helper builds and returns a new element, takes styles and
 * colours from named resources by reference, and keeps no state of its own.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using SecureVault.Shared.Services;
using SecureVault.WPF.Controls;

namespace SecureVault.WPF.Pages;

internal static class CustomUx
{
    /// <summary>
    /// Reads the settings through App.Vault.Load() on every access rather than caching the value.
    /// </summary>
    public static int ClipboardClearSec => App.Vault.Load().Settings.ClipboardClearSec;

    private static readonly Color Fallback = Color.FromRgb(79, 142, 247);
    public static Color ParseColor(string? hex)
    {
        // Null, blank or unparseable text (ConvertFromString throws) all fall back to the default
        // colour.
        try { return string.IsNullOrWhiteSpace(hex) ? Fallback : (Color)ColorConverter.ConvertFromString(hex)!; }
        catch { return Fallback; }
    }

    public static TextBlock Muted(string t, double top = 4)
    {
        var tb = new TextBlock
        {
            Text = t, FontSize = 10, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new(0, top, 0, 6),
        };
        // A resource reference, not a fixed brush, so a later change to the TextMuted resource
        // recolours the label.
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
        return tb;
    }

    public static Button Ico(string glyph, string tip)
    {
        var b = new Button
        {
            Content = glyph, Width = 40, Height = 40, Padding = new(0), FontSize = 14, Margin = new(4, 0, 0, 0), ToolTip = tip,
        };
        b.SetResourceReference(FrameworkElement.StyleProperty, "BtnIcon");
        return b;
    }

    public static Grid RowOf(params UIElement[] items)
    {
        var g = new Grid();
        // Only the first item stretches; each later item sizes to its content, so three items give
        // star, auto, auto columns.
        g.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        foreach (var _ in items.Skip(1)) g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        for (var i = 0; i < items.Length; i++) { Grid.SetColumn(items[i], i); g.Children.Add(items[i]); }
        return g;
    }

    public static void OpenUrl(string? raw)
    {
        // Only absolute http or https addresses are launched, and a failed launch is silently
        // ignored; UseShellExecute hands the address to the system's default handler.
        if (Uri.TryCreate(raw?.Trim(), UriKind.Absolute, out var u) &&
            (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// The editors' closing row: Delete (only for a saved entry), Cancel or Close, Save.
    /// </summary>
    public static StackPanel EditorButtons(bool isNew, RoutedEventHandler onSave, RoutedEventHandler onDelete, Action onCancel)
    {
        var save = new Button { Content = Loc.T("💾  Uložiť"), Height = 36 };
        save.SetResourceReference(FrameworkElement.StyleProperty, "BtnPrimary");
        save.Click += onSave;
        // Collapsed rather than hidden, so a new entry's row leaves no gap where Delete would be.
        var del = new Button { Content = Loc.T("Zmazať"), Height = 36, Margin = new(0, 0, 8, 0), Visibility = isNew ? Visibility.Collapsed : Visibility.Visible };
        del.SetResourceReference(FrameworkElement.StyleProperty, "BtnDanger");
        del.Click += onDelete;
        var cancel = new Button { Content = isNew ? Loc.T("Zrušiť") : Loc.T("Zavrieť"), Height = 36, Margin = new(0, 0, 8, 0) };
        cancel.SetResourceReference(FrameworkElement.StyleProperty, "BtnGhost");
        // Wraps the plain Action, since Click expects a RoutedEventHandler.
        cancel.Click += (_, _) => onCancel();
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0, 16, 0, 0) };
        // The order of adding sets the left-to-right order, which leaves Save rightmost.
        row.Children.Add(del);
        row.Children.Add(cancel);
        row.Children.Add(save);
        return row;
    }

    public static PlaceholderTextBox AutoGrowBox(string placeholder = "", int minLines = 3, int maxLines = 100)
        => new()
    {
        PlaceholderText = placeholder,
        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        MinLines = minLines, MaxLines = maxLines,
        VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
        VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
        Padding = new System.Windows.Thickness(12, 8, 12, 8),
    };
}
