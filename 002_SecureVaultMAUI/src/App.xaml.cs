using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using SecureVault.MAUI.Pages;

namespace SecureVault.MAUI;

public partial class App : Application
{
    public static VaultStorageService? Vault { get; private set; } = null;
    // Single LicenseService for the whole app. Built with no HttpClient -> its own HTTP stack.
    public static LicenseService License { get; } = new LicenseService(null);
    static bool _updateChecked;

    /// <summary>Non-null when a newer version exists.</summary>
    public static UpdateCheckService.UpdateInfo? PendingUpdate { get; private set; }

    public static async Task CheckForUpdateAsync()
    {
        // Set before the await, so only one check runs per process, even if the call fails or
        // another caller arrives during the network request.
        if (_updateChecked) return;
        _updateChecked = true;
        try
        {
            // If the version string cannot be parsed, there is no comparison and PendingUpdate
            // stays null.
            if (!Version.TryParse(AppInfo.Current.VersionString, out var cur)) return;
            PendingUpdate = await UpdateCheckService.CheckAsync(cur, UpdateCheckService.Platform.Android);
        }
        catch { /* silent */ }
    }

    public App(VaultStorageService vault)
    {
        InitializeComponent();
        Vault = vault;
        SecureVault.Shared.Services.Loc.Init(FileSystem.AppDataDirectory);
        SecureVault.MAUI.Services.Theme.Init(FileSystem.AppDataDirectory);
        License.Init(FileSystem.AppDataDirectory);

        // Best-effort mop-up of any cleartext secrets a previous build left behind in the cache dir
        // (the old export path didn't wipe). No-op on a clean install.
        try
        {
            string stale = Path.Combine(FileSystem.CacheDirectory, "VermelsVault-passwords.csv");
            if (File.Exists(stale)) SecureDelete.Wipe(stale);
        }
        catch { }
        // Also clear the export staging dir so no cleartext e2e bundle lingers.
        try
        {
            string eDir = Path.Combine(FileSystem.CacheDirectory, "exports");
            if (Directory.Exists(eDir)) SecureDelete.WipeDirectory(eDir);
        }
        catch { }

        // AutoLocked may be raised off the UI thread, and MainPage must be set on the main thread,
        // so the swap back to LoginPage is marshalled.
        vault.AutoLocked += (_, _) =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
                Application.Current!.MainPage = new LoginPage(vault));
        };

        MainPage = new LoginPage(vault);
    }

    // Lock the vault when the app comes back after more than this long in the background.
    static readonly TimeSpan BackgroundLockGrace = TimeSpan.FromSeconds(20);
    DateTime? _backgroundedAtUtc;

    protected override void OnSleep()
    {
        _backgroundedAtUtc = DateTime.UtcNow;
        base.OnSleep();
    }

    protected override void OnResume()
    {
        if (_backgroundedAtUtc is DateTime backgroundedAt &&
            DateTime.UtcNow - backgroundedAt > BackgroundLockGrace)
        {
            Vault?.LockAndNotify();
        }

        // Cleared on every resume so that a later resume with no OnSleep before it cannot lock
        // against an old timestamp.
        _backgroundedAtUtc = null;
        // Runs after the background check, so an idle timeout still locks the vault when the app
        // was backgrounded for less than the grace period.
        Vault?.CheckIdleAndLockIfNeeded();
        base.OnResume();
    }
}
