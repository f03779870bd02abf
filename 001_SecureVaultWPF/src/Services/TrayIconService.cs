/*
 * Keeps the application reachable from the notification area after its windows close. Init creates
 * a single NotifyIcon whose left click and context menu open the main or login window, lock the
 * vault and close every window, or shut the application down. ShowBackgroundHint shows a balloon
 * at most once until ArmBackgroundHint clears the flag; it first sends a Shell_NotifyIcon modify
 * for the NotifyIcon's own window with a large custom icon, and falls back to ShowBalloonTip. The
 * static icons and flag persist until Dispose hides and releases them.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using SecureVault.Shared.Services;
using DrawingIcon = System.Drawing.Icon;
using DrawingSize = System.Drawing.Size;
using DrawingSystemIcons = System.Drawing.SystemIcons;
using FormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using ToolStripSeparator = System.Windows.Forms.ToolStripSeparator;

namespace SecureVault.WPF.Services;

using System.Windows;
using SecureVault.WPF.Views;

/// <summary>Tray ikona — appka beží na pozadí po zatvorení.</summary>
public static class TrayIconService
{
    /// <summary>
    /// Null before Init and after Dispose; Init and ShowBackgroundHint test it before acting.
    /// </summary>
    private static FormsNotifyIcon? _icon;
    /// <summary>
    /// One-shot flag for the background balloon, cleared only by ArmBackgroundHint.
    /// </summary>
    private static bool _balloonShown;

    #region rich balloon (Shell_NotifyIcon s vlastnou ikonou)

    /// <summary>
    /// Win32 message and flag values for the single Shell_NotifyIcon modify call in
    /// TryShowRichBalloon.
    /// </summary>
    private const int NIM_MODIFY = 1;
    private const uint NIF_INFO = 0x10;
    private const uint NIIF_USER = 0x4;
    private const uint NIIF_LARGE_ICON = 0x20;
    private const uint NIIF_RESPECT_QUIET_TIME = 0x80;
    /// <summary>
    /// Created lazily on the first rich balloon and reused afterwards; released in Dispose.
    /// </summary>
    private static DrawingIcon? _balloonIcon;

    /// <summary>
    /// Sequential Unicode layout with inline fixed-length strings so the marshalled struct matches
    /// the native one; the shell reads cbSize to know which fields are present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);
    #endregion

    public static void Init()
    {
        // Repeated calls keep the existing icon instead of adding a second one.
        if (_icon != null) return;
        // 32px ikona do system tray (rovnaká ako aplikačná)
        DrawingIcon trayIcon = LoadAppIcon(32) ?? TryExtractExeIcon() ?? DrawingSystemIcons.Application;
        // The icon falls back from the embedded 32px resource to the executable's associated icon,
        // then to the generic system icon.
        _icon = new FormsNotifyIcon
        {
            Icon = trayIcon,
            Text = "BraroNor",
            Visible = true
        };
        // Only the left button opens a window; the right button shows the ContextMenuStrip.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
                ShowMainWindow();
        };
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(Loc.T("Otvoriť BraroNor"), null, (_, _) => ShowMainWindow());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Loc.T("🔒 Zamknúť trezor"), null, (_, _) => LockNow());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Loc.T("Ukončiť"), null, (_, _) => ExitApp());
        _icon.ContextMenuStrip = menu;
    }

    /// <summary>
    /// The main window is chosen only while the vault is unlocked; otherwise an open login window
    /// is used.
    /// </summary>
    public static void ShowMainWindow()
    {
        // Ak je trezor odomknutý, zobraz hlavné okno (ak existuje); inak aspoň login okno
        var main = App.Vault.IsUnlocked ? System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w is SecureVault.WPF.Views.MainWindow) : null;
        var win = main ?? System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w is LoginWindow);

        // No suitable window open, so a new login window is created.
        if (win == null)
            win = new LoginWindow();

        // Zobrazi okno, ak je skryte/spusteny minimalizovany, a prinesie navrch
        win.Show();
        // Show alone does not restore a minimized window, so it is set back to Normal before
        // activation.
        if (win.WindowState == WindowState.Minimized)
            win.WindowState = WindowState.Normal;
        win.Activate();
    }

    private static void LockNow()
    {
        App.Vault.Lock();
        // ToList takes a snapshot, since closing windows changes the Windows collection during the
        // loop.
        foreach (var w in System.Windows.Application.Current.Windows.OfType<Window>().ToList()) w.Close();
        // After every window is closed, a fresh login window is shown.
        new LoginWindow().Show();
    }

    private static void ExitApp()
    {
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>Povolí opätovné zobrazenie balónika pri ďalšom ShowBackgroundHint.</summary>
    public static void ArmBackgroundHint() => _balloonShown = false;

    public static void ShowBackgroundHint()
    {
        // Jednorazový informačný balloon — appka beží na pozadí.
        if (_balloonShown || _icon == null) return;
        // Set before either display attempt, so a failed balloon still counts as shown.
        _balloonShown = true;
        var msg = Loc.T("Appka beží na pozadí a zostáva odomknutá (podľa nastavenia auto-locku). Otvoríš ju kliknutím na ikonu tu v lište.");

        // Skús rich balloon s app-ikonou;
        // fallback na klasický NotifyIcon.ShowBalloonTip ak Shell_NotifyIcon zlyhá.
        if (TryShowRichBalloon("BraroNor", msg)) return;
        // Fallback balloon with a 5000 ms timeout and no icon.
        _icon.ShowBalloonTip(5000, "BraroNor", msg, System.Windows.Forms.ToolTipIcon.None);
    }

    public static void Dispose()
    {
        // Once _icon is null, further calls return early.
        if (_icon == null) return;
        // Hidden before disposing so the icon leaves the notification area.
        _icon.Visible = false;
        _icon.Dispose();
        _icon = null;
        _balloonIcon?.Dispose();
        _balloonIcon = null;
    }

    /// <summary>
    /// size is used for both width and height; returns null if the resource is missing or loading
    /// throws.
    /// </summary>
    private static DrawingIcon? LoadAppIcon(int size)
    {
        try
        {
            // embedded resource icon.ico
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BraroNor.icon.ico");
            if (stream != null) return new DrawingIcon(stream, new DrawingSize(size, size));
        }
        catch { }
        return null;
    }

    private static DrawingIcon? TryExtractExeIcon()
    {
        // Any exception, including from a missing process path, yields null so the caller moves to
        // the next fallback.
        try { return DrawingIcon.ExtractAssociatedIcon(Environment.ProcessPath!); }
        catch { return null; }
    }

    /// <summary>Zobrazí balónik cez shell32 Shell_NotifyIcon s vlastnou veľkou app ikonou
    /// a s rešpektovaním tichého času.</summary>
    private static bool TryShowRichBalloon(string title, string text)
    {
        // Every failure path returns false, which makes ShowBackgroundHint fall back to
        // ShowBalloonTip.
        try
        {
            if (_icon == null) return false;
            // Naše NotifyIcon.NativeWindow hWnd: NotifyIcon má privátne pole `_window` (NativeWindow)
            var notifyType = typeof(FormsNotifyIcon);
            // The NotifyIcon's window and id are read through private fields; if either field is
            // absent or null, the method gives up.
            var windowField = notifyType.GetField("_window", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var nativeWindow = windowField?.GetValue(_icon) as System.Windows.Forms.NativeWindow;
            if (nativeWindow == null) return false;
            var idField = notifyType.GetField("_id", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var id = idField?.GetValue(_icon);
            if (id == null) return false;
            var hWnd = nativeWindow.Handle;
            // Without a window handle the shell cannot match the existing icon.
            if (hWnd == 0) return false;
            // hWnd and uID together identify which existing icon the modify call changes.
            var uID = Convert.ToUInt32(id);
            // Ikona pre balloon (48 px)
            if (_balloonIcon == null) _balloonIcon = LoadAppIcon(48) ?? TryExtractExeIcon();
            if (_balloonIcon == null) return false;

            // Only NIF_INFO is set, so only the balloon fields change and the tray icon and tip
            // stay as they are. Text is cut to 255 and the title to 63 characters to leave room
            // for the terminator in the 256 and 64 buffers; a 300-character message keeps its
            // first 255.
            var data = new NOTIFYICONDATA
            {
                cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = hWnd,
                uID = uID,
                uFlags = NIF_INFO,
                szInfo = text.Length > 255 ? text.Substring(0, 255) : text,
                szInfoTitle = title.Length > 63 ? title.Substring(0, 63) : title,
                // USER (vlastná ikona) | LARGE_ICON | RESPECT_QUIET_TIME
                dwInfoFlags = NIIF_USER | NIIF_LARGE_ICON | NIIF_RESPECT_QUIET_TIME,
                hBalloonIcon = _balloonIcon.Handle,
                uTimeoutOrVersion = 5000 // 5s čítania
            };
            // Modifies the already-added icon; a false return makes the caller use the fallback
            // balloon.
            return Shell_NotifyIcon(NIM_MODIFY, ref data);
        }
        catch
        {
            return false;
        }
    }
}
