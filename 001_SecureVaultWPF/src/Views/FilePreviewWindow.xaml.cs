/*
 * Shows decrypted file content that is held only in memory. If the name has an image extension,
 * the bytes are decoded into a frozen bitmap; anything else is decoded as text. The plaintext
 * array is kept until the window closes, then zeroed and the preview controls cleared.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SecureVault.WPF.Services;

namespace SecureVault.WPF.Views;

public partial class FilePreviewWindow : Window
{
    /// <summary>
    /// Holds the caller's array itself, not a copy, so zeroing it in OnClosed also wipes the bytes
    /// for anyone else holding that array.
    /// </summary>
    private byte[] _plaintext;

    public static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
    public static readonly string[] TextExtensions = { ".txt", ".md", ".json", ".csv", ".log", ".xml", ".ini", ".yaml", ".yml" };

    public FilePreviewWindow(string originalName, byte[] plaintext)
    {
        InitializeComponent();
        WindowCorners.DisableSystemRounding(this);
        TitleText.Text = originalName;
        _plaintext = plaintext;

        // Lower-cased so ".PNG" matches ".png"; a name with no extension gives an empty string and
        // falls to the text path.
        string ext = Path.GetExtension(originalName).ToLowerInvariant();
        if (Array.Exists(ImageExtensions, e => e == ext))
        {
            var image = new BitmapImage();
            using (var ms = new MemoryStream(plaintext))
            {
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, which allows the MemoryStream to
                // be disposed right after.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
            }
            // Freezing makes the bitmap immutable and usable across threads.
            image.Freeze();
            PreviewImage.Source = image;
            PreviewImage.Visibility = Visibility.Visible;
        }
        else
        {
            // Any name not matched as an image, including unknown binary types, is shown as text.
            PreviewText.Text = DecodeText(plaintext);
            TextScroll.Visibility = Visibility.Visible;
        }
    }

    /// <summary>UTF-8 (without BOM) first; fall back to Latin-1 for binary-ish content.</summary>
    private static string DecodeText(byte[] bytes)
    {
        try
        {
            // With throwOnInvalidBytes set, an invalid sequence throws instead of becoming U+FFFD.
            // Latin-1 then maps each byte to one char and cannot fail, so a lone 0xFF byte shows
            // as 'ÿ'.
            var utf8 = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            return utf8.GetString(bytes);
        }
        catch (System.Text.DecoderFallbackException)
        {
            return System.Text.Encoding.Latin1.GetString(bytes);
        }
    }

    private void OnDrag(object s, MouseButtonEventArgs e) => DragMove();
    private void OnClose(object s, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        if (_plaintext != null)
        {
            // Overwrites the buffer with zeros before the reference is dropped, then the image and
            // text are cleared so the controls stop holding the content.
            CryptographicOperations.ZeroMemory(_plaintext);
            _plaintext = null!;
        }
        PreviewImage.Source = null;
        PreviewText.Text = string.Empty;
        base.OnClosed(e);
    }
}
