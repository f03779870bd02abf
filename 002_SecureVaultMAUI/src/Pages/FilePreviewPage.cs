using System.Security.Cryptography;
using SecureVault.MAUI.Services;

namespace SecureVault.MAUI.Pages;

/// <summary>
/// Read-only view of a decrypted vault file: an image, or text (UTF-8, else Latin-1). It holds the
/// caller's array itself and zeroes it when the page goes away.
/// </summary>
public class FilePreviewPage : ContentPage
{
    public static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
    public static readonly string[] TextExtensions = { ".txt", ".md", ".json", ".csv", ".log", ".xml", ".ini", ".yaml", ".yml" };

    private byte[]? _plaintext;

    public FilePreviewPage(string originalName, byte[] plaintext)
    {
        Title = originalName;
        BackgroundColor = Theme.BgDark;
        _plaintext = plaintext;
        var ext = Path.GetExtension(originalName).ToLowerInvariant();
        Content = ImageExtensions.Contains(ext)
            ? new Image { Source = ImageSource.FromStream(() => new MemoryStream(plaintext)), Aspect = Aspect.AspectFit, Margin = new Thickness(12) }
            : new ScrollView
            {
                Content = new Label { Text = DecodeText(plaintext), FontFamily = "Monospace", FontSize = 13, TextColor = Theme.TextPri, Padding = new Thickness(16, 12) }
            };
    }

    private static string DecodeText(byte[] bytes)
    {
        try { return new System.Text.UTF8Encoding(false, true).GetString(bytes); }
        catch (System.Text.DecoderFallbackException) { return System.Text.Encoding.Latin1.GetString(bytes); }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (_plaintext != null) { CryptographicOperations.ZeroMemory(_plaintext); _plaintext = null; }
    }
}
