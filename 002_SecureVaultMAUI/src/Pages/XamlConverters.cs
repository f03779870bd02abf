/*
 * Two one-way XAML value converters: one masks a card number down to its last four digits, the
 * other turns a byte count into a B, KB, MB or GB string. Any other input is returned unchanged.
 */
using System.Globalization;
namespace SecureVault.MAUI.Pages;
public class CardMaskConv : IValueConverter {
    public object Convert(object v, Type t, object p, CultureInfo c) {
        // Spaces are ignored, so "1234 5678 9012 3456" becomes "**** **** **** 3456". Strings with
        // fewer than four digits, and non-strings, pass through unchanged.
        if (v is string s && s.Replace(" ","").Length >= 4) {
            var masked = "**** **** **** ";
            var clean = s.Replace(" ", "");
            var last4 = clean[^4..];
            return masked + last4;
        }
        return v;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) =>
        throw new NotSupportedException();
}
public class FileSizeConv : IValueConverter {
    public object Convert(object v, Type t, object p, CultureInfo c) {
        if (v is long bytes) {
            // Units step by 1024, so 1536 gives "1.5 KB". Only a boxed long is formatted.
            if (bytes < 1_024)
                return $"{bytes} B";
            else if (bytes < 1_048_576)
                return $"{bytes/1024d:F1} KB";
            else if (bytes < 1_024L * 1_048_576)
                return $"{bytes/1.048576e6:F1} MB";
            else
                return $"{bytes/1.073741824e9:F2} GB";
        }
        return v;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) =>
        throw new NotSupportedException();
}
