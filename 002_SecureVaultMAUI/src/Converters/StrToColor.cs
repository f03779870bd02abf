/*
 * Two one-way XAML value converters that turn bound values into colors. One parses a color string;
 * the other maps a password strength level to a theme color. Both throw NotSupportedException when
 * asked to convert back.
 */
using System.Globalization;
using Microsoft.Maui.Controls;
using SecureVault.MAUI.Services;
using Color = Microsoft.Maui.Graphics.Color;

namespace SecureVault.MAUI.Converters;

public class StrToColor : IValueConverter
{
    public object Convert(object? v, Type t, object? p, CultureInfo c)
    {
        // A null value is parsed as a fixed default hex string; if parsing throws, the catch
        // returns Theme.Blue instead.
        try { return Color.FromArgb(v?.ToString() ?? "#4F8EF7"); }
        catch { return Theme.Blue; }
    }
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}
public class StrengthToColor : IValueConverter
{
    /// <summary>
    /// Any value that is not a PasswordStrength, or an enum value not listed here, gets
    /// Theme.TextMuted.
    /// </summary>
    public object Convert(object? v, Type t, object? p, CultureInfo c)
        => v is SecureVault.Shared.Models.PasswordStrength s
            ? s switch {
                SecureVault.Shared.Models.PasswordStrength.VeryWeak   => Theme.Red,
                SecureVault.Shared.Models.PasswordStrength.Weak       => Theme.Orange,
                SecureVault.Shared.Models.PasswordStrength.Fair       => Theme.Yellow,
                SecureVault.Shared.Models.PasswordStrength.Strong     => Theme.Green,
                SecureVault.Shared.Models.PasswordStrength.VeryStrong => Theme.GreenStrong,
                _ => Theme.TextMuted }
            : Theme.TextMuted;
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}
