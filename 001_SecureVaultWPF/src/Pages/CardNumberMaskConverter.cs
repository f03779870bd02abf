/*
 * Masks a card number down to its last four digits, ignoring spaces: "1234 5678 9012 3456" becomes
 * "**** **** **** 3456". Shorter strings and values that are not strings pass through unchanged.
 */
using System.Globalization;
using System.Windows.Data;

namespace SecureVault.WPF.Pages;

internal class CardNumberMaskConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        if (v is string number && number.Replace(" ", "").Length >= 4)
        {
            var digits = number.Replace(" ", "");
            return "**** **** **** " + digits[^4..];
        }
        return v;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}
