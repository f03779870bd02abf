/*
 * Three one-way binding converters: a boolean to Visible or Collapsed, a password strength level
 * to a coloured brush, and a byte count to a readable size string. None of them supports
 * converting back.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using SecureVault.Shared.Models;
namespace SecureVault.WPF.Converters;
public class BoolToVisibility : IValueConverter {
    /// <summary>
    /// Only a boxed true shows the element; false, null or a value of any other type collapses it.
    /// </summary>
    public object Convert(object v,Type t,object p,CultureInfo c) => v is true ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v,Type t,object p,CultureInfo c) => throw new NotImplementedException();
}
public class StrengthToColor : IValueConverter {
    public object Convert(object v,Type t,object p,CultureInfo c) {
        // Unknown levels and values that are not a strength level share the same neutral colour.
        var col = v is PasswordStrength s ? s switch {
            PasswordStrength.VeryWeak  => Color.FromRgb(0xF8,0x71,0x71),
            PasswordStrength.Weak      => Color.FromRgb(0xFB,0x92,0x3C),
            PasswordStrength.Fair      => Color.FromRgb(0xFB,0xBF,0x24),
            PasswordStrength.Strong    => Color.FromRgb(0x34,0xD3,0x99),
            PasswordStrength.VeryStrong=> Color.FromRgb(0x10,0xB9,0x81),
            _ => Color.FromRgb(0x3D,0x48,0x60)
        } : Color.FromRgb(0x3D,0x48,0x60);
        return new SolidColorBrush(col);
    }
    public object ConvertBack(object v,Type t,object p,CultureInfo c) => throw new NotImplementedException();
}
public class FileSizeConverter : IValueConverter {
    /// <summary>
    /// The thresholds are powers of 1024, so 1536 gives "1.5 KB"; values that are not a long pass
    /// through unchanged.
    /// </summary>
    public object Convert(object v,Type t,object p,CultureInfo c) => v is long b ? (b switch {
        < 1024       => $"{b} B",
        < 1048576    => $"{b/1024.0:F1} KB",
        < 1073741824 => $"{b/1048576.0:F1} MB",
        _            => $"{b/1073741824.0:F2} GB"
    }) : v;
    public object ConvertBack(object v,Type t,object p,CultureInfo c) => throw new NotImplementedException();
}
