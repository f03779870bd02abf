using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SecureVault.WPF.Services;

/// <summary>
/// Vypne systémové zaoblenie rohov na Windows 11 (DWMWA_WINDOW_CORNER_PREFERENCE = DONOTROUND)
/// pre okná, ktoré si kreslia vlastné rohy.
/// </summary>
public static class WindowCorners
{
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWCP_DONOTROUND = 1;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    public static void DisableSystemRounding(Window window)
    {
        // Ak je okno už načítané a má HWND, aplikuj hneď; inak až po SourceInitialized, kedy je Handle istý.
        if (window.IsLoaded && PresentationSource.FromVisual(window) != null)
        {
            ApplyNoRoundedCorners(window);
            return;
        }
        // SourceInitialized is the earliest point where the HWND exists and before the window is
        // first shown.
        window.SourceInitialized += (_, _) => ApplyNoRoundedCorners(window);
    }

    private static void ApplyNoRoundedCorners(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // No handle yet means nothing to apply to; the call is silently skipped.
        if (hwnd == IntPtr.Zero) return;
        var pref = DWMWCP_DONOTROUND;
        // The returned HRESULT is ignored, so systems without this attribute keep their default
        // corners.
        try { DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int)); }
        catch { /* older Windows 10 ignores / errors */ }
    }
}
