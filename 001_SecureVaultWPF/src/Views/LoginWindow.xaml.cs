/*
 * Runs the login window, which either unlocks an existing vault or creates a new one from a master
 * password. The constructor picks create or unlock mode once, and on load it decides whether to
 * show the Windows Hello button. Both the password field and the Hello button lead into
 * TryUnlockWith, which validates the input, unlocks the vault, may store the password for Hello
 * and then opens the main window. A lockout exception starts a one-second timer that polls the
 * vault until the lockout ends, and the _lockedOut flag keeps the buttons disabled until then.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SecureVault.Shared.Services;
using SecureVault.WPF;
using SecureVault.WPF.Controls;
using SecureVault.WPF.Services;

namespace SecureVault.WPF.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Set only in the constructor and true when no vault exists yet; it turns on the confirmation
    /// field, the 8-character minimum and the Hello offer.
    /// </summary>
    private readonly bool _isNew;
    private DispatcherTimer? _lockoutTimer;
    /// <summary>
    /// While true, the finally blocks in OnBio and TryUnlockWith leave the buttons disabled; only
    /// the timer tick clears it.
    /// </summary>
    private bool _lockedOut;

    public LoginWindow()
    {
        InitializeComponent();
        WindowCorners.DisableSystemRounding(this);

        // Dynamic texts via Loc.T
        SubLabel.Text            = Loc.T("Zadaj hlavné heslo");
        UnlockBtn.Content        = Loc.T("Odomknúť");
        FieldLabel.Text          = Loc.T("HLAVNÉ HESLO");
        ConfLabel.Text           = Loc.T("POTVRDIŤ HESLO");
        HintText.Text            = Loc.T("Minimálne 8 znakov. Heslo neobnovíme.");
        BioBtn.Content           = Loc.T("🔐  Odomknúť pomocou Windows Hello");

        // The mode is read once here and is not re-read while the window is open.
        _isNew = !App.Vault.VaultExists;
        if (_isNew)
        {
            SubLabel.Text     = Loc.T("Vytvor hlavné heslo");
            UnlockBtn.Content = Loc.T("Vytvoriť vault");
            ConfLabel.Visibility = ConfBox.Visibility = HintText.Visibility = Visibility.Visible;
        }

        // Windows Hello button only when a stored Hello credential exists
        // and Windows Hello is available.
        Loaded += async (_, _) => await CheckHelloAsync();
    }

    private async Task CheckHelloAsync()
    {
        // No Hello button in create mode, or when the vault directory has no stored Hello
        // credential.
        if (_isNew || !HelloCredentialStore.Exists(App.Vault.VaultDirectory)) return;
        if (!await HelloKeyGuard.IsAvailableAsync()) return;

        if (await HelloKeyGuard.IsKeyPresentAsync())
        {
            BioBtn.Visibility = Visibility.Visible;
            return;
        }

        // Hello is available but its key is gone, so the stored credential is removed and the user
        // is asked to switch Hello on again from settings.
        await HelloCredentialStore.RemoveAsync(App.Vault.VaultDirectory);
        ShowErr(Loc.T("Windows Hello sa po aktualizácii musí zapnúť nanovo — odomkni hlavným heslom a zapni ho v Nastaveniach."));
    }

    // ── Okno ──────────────────────────────────────────────────────────────
    private void OnDrag(object s, MouseButtonEventArgs e) => DragMove();
    /// <summary>
    /// Closing the login window shuts down the whole application, not just this window.
    /// </summary>
    private void OnClose(object s, RoutedEventArgs e) => Application.Current.Shutdown();
    private void OnEnterPressed(object s, RoutedEventArgs e) => TryUnlock();
    private void OnUnlock(object s, RoutedEventArgs e) => TryUnlock();
    private async void OnBio(object s, RoutedEventArgs e)
    {
        // Disabled during the async load so a second click can't start another prompt.
        BioBtn.IsEnabled = false;
        try
        {
            var masterPassword = await HelloCredentialStore.LoadAsync(App.Vault.VaultDirectory);
            // A null result covers both a failed load and a cancelled prompt.
            if (masterPassword == null)
            {
                ShowErr(Loc.T("Odomknutie cez Windows Hello zlyhalo alebo bolo zrušené."));
                return;
            }
            TryUnlockWith(masterPassword);
        }
        finally
        {
            if (!_lockedOut) BioBtn.IsEnabled = true;
        }
    }

    // ── Unlocking ─────────────────────────────────────────────────────────
    private void TryUnlock() => TryUnlockWith(PwdBox.Password);

    /// <summary>
    /// Empty or whitespace input is rejected in both modes, while the length and match checks apply
    /// only when creating. For example, "abc" fails the 8-character check in create mode but goes
    /// on to Unlock in unlock mode.
    /// </summary>
    private async void TryUnlockWith(string pwd)
    {
        ErrBox.Visibility = Visibility.Collapsed;

        // Validácia vstupu
        if (string.IsNullOrWhiteSpace(pwd)) { ShowErr(Loc.T("Heslo nesmie byť prázdne.")); return; }
        if (_isNew && pwd.Length < 8)       { ShowErr(Loc.T("Minimálne 8 znakov.")); return; }
        if (_isNew && ConfBox.Password != pwd) { ShowErr(Loc.T("Heslá sa nezhodujú.")); return; }

        UnlockBtn.IsEnabled = false;
        UnlockBtn.Content   = Loc.T("Otváram…");

        try
        {
            // Failures come back as exceptions: VaultLockedOutException starts the countdown, and
            // CryptographicException is treated as a wrong password.
            App.Vault.Unlock(pwd, 5);
            TrayIconService.ArmBackgroundHint();

            // Windows Hello is opt-in: offer it only when Windows Hello is
            // available, and only on vault creation.
            if (_isNew && await HelloKeyGuard.IsAvailableAsync()
                && ThemedDialog.Confirm(this,
                    Loc.T("Odomykať BraroNor cez Windows Hello (odtlačok/tvár/PIN)?"),
                    Loc.T("Zapnúť"), Loc.T("Windows Hello"), false))
            {
                // Saved only after Unlock has succeeded, so a password that failed to unlock is
                // never stored for Hello.
                await HelloCredentialStore.SaveAsync(App.Vault.VaultDirectory, pwd);
            }

            // The main window is shown before this one closes.
            new MainWindow().Show();
            Close();

            // Orphan sweep in the background — the main window is already open.
            _ = Task.Run(() =>
            {
                // Load and sweep run on the thread pool, and any exception is swallowed so the
                // already open main window is unaffected.
                try { App.Vault.SweepOrphanedFiles(App.Vault.Load()); } catch { }
            });
        }
        catch (VaultLockedOutException lockEx)
        {
            StartLockoutCountdown(lockEx.RemainingTime);
        }
        catch (CryptographicException)
        {
            ShowErr(Loc.T("Nesprávne heslo."));
            PwdBox.Clear();
            PwdBox.Focus();
        }
        catch (Exception ex)
        {
            ShowErr(ErrorMessages.Friendly(ex, "VaultUnlock"));
        }
        finally
        {
            // Skipped after a lockout starts, or it would undo the disabling done by
            // StartLockoutCountdown.
            if (!_lockedOut)
            {
                UnlockBtn.IsEnabled = true;
                UnlockBtn.Content   = _isNew ? Loc.T("Vytvoriť vault") : Loc.T("Odomknúť");
            }
        }
    }

    private void StartLockoutCountdown(TimeSpan remaining)
    {
        // Stops any earlier timer so two countdowns never tick at once.
        _lockoutTimer?.Stop();
        _lockedOut = true;
        UnlockBtn.IsEnabled = false;
        PwdBox.IsEnabled    = false;
        BioBtn.IsEnabled    = false;
        ShowErr(VaultLockedOutException.FormatMessage(remaining));

        _lockoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _lockoutTimer.Tick += (_, _) =>
        {
            // The remaining time is asked from the vault on each tick rather than counted down
            // here; null means the lockout is over.
            var left = App.Vault.GetLockoutRemaining();
            if (left is null)
            {
                _lockoutTimer.Stop();
                _lockedOut = false;
                ErrBox.Visibility   = Visibility.Collapsed;
                UnlockBtn.IsEnabled = true;
                UnlockBtn.Content   = _isNew ? Loc.T("Vytvoriť vault") : Loc.T("Odomknúť");
                PwdBox.IsEnabled    = true;
                BioBtn.IsEnabled    = true;
                PwdBox.Focus();
            }
            else
            {
                ShowErr(VaultLockedOutException.FormatMessage(left.Value));
            }
        };
        _lockoutTimer.Start();
    }

    /// <summary>
    /// Replaces any earlier message, so only the latest error is shown.
    /// </summary>
    private void ShowErr(string m) { ErrText.Text = m; ErrBox.Visibility = Visibility.Visible; }
}
