/*
 * Starts the app and holds its shared state: the per-user profile folder, the current vault
 * storage and the license service. On a plain launch with no vault file argument it allows only
 * one instance. It does this with a session-wide named mutex and a named auto-reset event: a
 * second launch sets the event and exits, and the first instance reacts by showing its main
 * window. Startup order matters: the profile folder is migrated before anything reads it, and the
 * vault exists before auto-lock is hooked to it. SwitchVault replaces the vault at runtime, and
 * OnExit locks the vault and releases the single-instance objects.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using SecureVault.Shared.Services;
using VaultStorage = SecureVault.Shared.Services.VaultStorageService;

namespace SecureVault.WPF
{
    public partial class App : Application
    {
        /// <summary>
        /// Assigned in OnStartup and replaced by SwitchVault, so code should read it each time
        /// rather than cache the instance.
        /// </summary>
        public static SecureVault.Shared.Services.VaultStorageService Vault { get; private set; } = null!;
        public static LicenseService License { get; } = new LicenseService();

        /// <summary>
        /// Set once in OnStartup; Loc, Theme, License and the default vault all read from this
        /// folder.
        /// </summary>
        public static string ProfileDirectory { get; private set; } = null!;

        /// <summary>
        /// The "Local\" prefix puts these named kernel objects in the current session's namespace,
        /// so instances in other logon sessions do not see each other.
        /// </summary>
        private const string SingleInstanceMutexName = "Local\\BraroNor.SingleInstance";
        private const string ShowExistingSignalName = "Local\\BraroNor.ShowExisting";
        /// <summary>
        /// Kept in static fields so the mutex ownership and the signal registration last for the
        /// whole process, until OnExit releases them.
        /// </summary>
        private static System.Threading.Mutex? _singleInstanceMutex;
        private static System.Threading.EventWaitHandle? _showExistingSignal;
        private static System.Threading.RegisteredWaitHandle? _showExistingRegistration;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ProfileDirectory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BraroNor");
            // Runs before ProfileDirectory is used so a moved legacy folder is picked up as the
            // profile.
            MigrateLegacyProfileFolder(ProfileDirectory);
            // First .svp argument opens that vault file; otherwise the per-user profile vault.
            string? vaultFile = e.Args.FirstOrDefault(a => a.EndsWith(".svp", StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(a));
            // Only a plain launch of the app itself is single-instance: a second one
            // brings the running window forward and exits.
            if (vaultFile == null && System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name == "BraroNor")
            {
                // initiallyOwned is true, so the first process takes ownership; createdNew is
                // false when another process already created the mutex.
                _singleInstanceMutex = new System.Threading.Mutex(true, SingleInstanceMutexName, out bool createdNew);

                if (!createdNew)
                {
                    try
                    {
                        // Setting the auto-reset event wakes the running instance's registered
                        // wait; if that instance has not created the event yet, TryOpenExisting
                        // fails and nothing is signalled.
                        if (System.Threading.EventWaitHandle.TryOpenExisting(ShowExistingSignalName, out var existing))
                            using (existing) existing.Set();
                    }
                    catch
                    {
                        // Best-effort: if the existing instance can't be reached, just exit so a
                        // second copy doesn't run the tray notification area in duplicate.
                    }
                    // Ends the process at once, without running the rest of startup.
                    Environment.Exit(0);
                    return;
                }

                // AutoReset means each Set releases one wait and then resets, so every repeated
                // launch triggers exactly one show.
                _showExistingSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowExistingSignalName);
                // The callback runs on a thread-pool thread, so it hands the window work to the UI
                // dispatcher; executeOnlyOnce false keeps it listening for every later signal, and
                // Infinite means it never fires on a timeout.
                _showExistingRegistration = System.Threading.ThreadPool.RegisterWaitForSingleObject(
                    _showExistingSignal,
                    (_, _) => Current?.Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            SecureVault.WPF.Services.TrayIconService.ShowMainWindow();
                        }
                        catch
                        {
                            // best-effort surfacing signal
                        }
                    }),
                    null,
                    System.Threading.Timeout.Infinite,
                    executeOnlyOnce: false);
            }

            // An explicit .svp file takes priority; otherwise the storage is given the profile
            // directory.
            Vault = new VaultStorage(vaultFile ?? ProfileDirectory);
            Loc.Init(ProfileDirectory);

            SecureVault.WPF.Services.Theme.Init(ProfileDirectory);
            // Encrypts the token's UTF-8 bytes with DPAPI for the current Windows user, with no
            // extra entropy, and Base64-encodes the result for storage; these delegates are
            // assigned before License.Init runs.
            LicenseService.ProtectToken = plain => Convert.ToBase64String(
                System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(plain), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
            // Any failure, such as bad Base64 or data protected by another user, yields null
            // instead of an exception.
            LicenseService.UnprotectToken = stored =>
            {
                try
                {
                    return System.Text.Encoding.UTF8.GetString(
                        System.Security.Cryptography.ProtectedData.Unprotect(
                            Convert.FromBase64String(stored), null,
                            System.Security.Cryptography.DataProtectionScope.CurrentUser));
                }
                catch { return null; }
            };
            License.Init(ProfileDirectory);

            // Must follow the Vault assignment, because it subscribes to that specific instance.
            HookAutoLock();
            SecureVault.WPF.Services.TrayIconService.Init();
            // Catch unhandled UI exceptions so a bad state (e.g. no internet) reports a
            // friendly message instead of crashing the app.
            DispatcherUnhandledException += (_, ex) =>
            {
                MessageBox.Show(
                    SecureVault.WPF.Services.ErrorMessages.Friendly(ex.Exception, "UnhandledDispatcherException"),
                    "BraroNor — chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marks the exception handled so the app keeps running after the message box.
                ex.Handled = true;
            };
        }

        /// <summary>Lock the metadata vault and point at a different .svp file.</summary>
        public static void SwitchVault(string path)
        {
            // Locks the outgoing vault before it is replaced; a null path falls back to the
            // profile directory.
            Vault.Lock();
            Vault = new VaultStorage(path ?? ProfileDirectory);
            // The new instance has no AutoLocked subscriber yet, so the handler is attached again.
            HookAutoLock();
        }

        private static void HookAutoLock()
        {
            // Invoke marshals synchronously to the UI thread, because window operations are only
            // allowed there.
            Vault.AutoLocked += (_, _) => Current.Dispatcher.Invoke(() =>
            {
                // Login is reopened only if some window was visible at lock time; if the app sat
                // hidden, all windows close and nothing is shown.
                bool wasAuthed = Current.Windows.OfType<Window>().Any(w => w.IsVisible);
                // ToList snapshots the collection because closing windows changes
                // Application.Windows while it is being iterated.
                foreach (var w in Current.Windows.OfType<Window>().ToList()) w.Close();
                if (wasAuthed) new Views.LoginWindow().Show();
            });
        }

        /// <summary>
        /// Does nothing if the new folder exists. Otherwise it moves the first existing legacy
        /// folder in list order; a failed move is ignored and no later name is tried because of the
        /// break.
        /// </summary>
        private static void MigrateLegacyProfileFolder(string newDir)
        {
            if (System.IO.Directory.Exists(newDir)) return;
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (var legacy in new[] { @"SecureVaultPro", "EvneviaSecureVault" })
            {
                string oldDir = System.IO.Path.Combine(local, legacy);
                if (!System.IO.Directory.Exists(oldDir)) continue;
                try { System.IO.Directory.Move(oldDir, newDir); } catch { }
                break;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Locks the vault before the tray and signal objects are torn down.
            Vault?.Lock();
            SecureVault.WPF.Services.TrayIconService.Dispose();
            // Unregister the cross-process "show existing window" signal.
            _showExistingRegistration?.Unregister(null);
            _showExistingSignal?.Dispose();
            // ReleaseMutex throws when the calling thread does not own the mutex; that error is
            // swallowed so Dispose still runs.
            try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
            _singleInstanceMutex?.Dispose();
            base.OnExit(e);
        }
    }
}
