/*
 * Creates a new vault when none exists, or opens an existing one with a typed master password or a
 * password returned by BiometricVault. The constructor fixes the mode from VaultExists and drops a
 * biometric credential that needs re-setup. OnAppearing shows a root warning at most once per
 * process, then tries biometrics for an existing vault. Both unlock paths call
 * VaultStorageService.Unlock and on success replace MainPage with MainShell. Whenever the stored
 * credential is removed, _offerBioResave is set so the next successful manual unlock can offer to
 * save it again.
 */
using System;
using SecureVault.MAUI.Services;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI.Pages;

public partial class LoginPage : ContentPage
{
    private readonly VaultStorageService _vault;
    /// <summary>
    /// Fixed at construction; it picks the labels, whether the confirm field shows, and whether the
    /// length and match checks run.
    /// </summary>
    private readonly bool _isNew;
    /// <summary>
    /// Set by the constructor or by the biometric failure paths right after Remove, and read only
    /// in OnUnlock's existing-vault branch.
    /// </summary>
    private bool _offerBioResave;
    /// <summary>
    /// Static, so the flag is shared by every LoginPage instance and survives the page being
    /// recreated.
    /// </summary>
    private static bool _rootWarningShown;

    public LoginPage(VaultStorageService vault)
    {
        InitializeComponent();

        // Input focus highlight — see Ui.TrackFocus.
        Ui.TrackFocus(PwdBorder, PwdEntry);
        Ui.TrackFocus(ConfBorder, ConfEntry);

        SubLabel.Text  = Loc.T("Zadaj hlavné heslo");
        FieldLabel.Text = Loc.T("HLAVNÉ HESLO");
        ConfLabel.Text  = Loc.T("POTVRDIŤ HESLO");
        HintLabel.Text  = Loc.T("Minimálne 8 znakov. Heslo neobnovíme.");
        UnlockBtn.Text  = Loc.T("Odomknúť");
        BioBtn.Text     = Loc.T("🪪  Odomknúť biometriou");

        _vault   = vault;
        _isNew   = !vault.VaultExists;

        if (_isNew)
        {
            SubLabel.Text  = Loc.T("Vytvor hlavné heslo");
            UnlockBtn.Text = Loc.T("Vytvoriť vault");
            ConfLabel.IsVisible = ConfBorder.IsVisible = HintLabel.IsVisible = true;
        }

        // Removing the entry before any prompt means the biometric path won't offer it, and the
        // flag lets the next manual unlock ask to store the password again.
        if (BiometricVault.CredentialNeedsResetup())
        {
            BiometricVault.Remove();
            _offerBioResave = true;
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Native security warning, shown once per app session, informational
        // only — never blocks unlock.
        if (!_rootWarningShown && RootDetection.IsLikelyRooted())
        {
            // The flag is set before awaiting the alert, so a second OnAppearing during the alert
            // won't show it twice.
            _rootWarningShown = true;
            await DisplayAlert(
                Loc.T("Upozornenie"),
                Loc.T("Toto zariadenie vyzerá byť rootnuté. Root môže obísť ochrany, na ktoré appka spolieha (napr. bezpečné uloženie biometrického prihlásenia). Odporúčame trezor používať len na nerootnutom zariadení."),
                "OK");
        }

        // Auto-trigger biometrics on open (existing vault only)
        if (!_isNew)
        {
            try
            {
                // Exceptions that TryBioAsync doesn't handle land in the empty catch below, so
                // nothing escapes this async void override.
                if (BiometricVault.IsAvailable() && BiometricVault.HasStoredCredential())
                {
                    BioBtn.IsVisible = true;
                    await TryBioAsync();
                }
            }
            catch { /* biometric not available */ }
        }
    }

    private async void OnBio(object s, EventArgs e) => await TryBioAsync();

    /// <summary>
    /// Failures split three ways: an invalidated credential is removed and re-save is offered, a
    /// diagnostic failure shows its detail, and any other error falls silently back to manual
    /// entry.
    /// </summary>
    private async System.Threading.Tasks.Task TryBioAsync()
    {
        string? pwd;
        try
        {
            pwd = await BiometricVault.TryGetAsync(Loc.T("Odomknúť VermelsVault"));
        }
        catch (BiometricInvalidatedException)
        {
            BiometricVault.Remove();   // drop the dead entry
            BioBtn.IsVisible = false;
            _offerBioResave = true;
            ShowErr(Loc.T("Uložené heslo už nie je platné. Zadaj hlavné heslo ručne."));
            return;
        }
        catch (BiometricDiagnosticException dx)
        {
            // Show the real cause, e.g. Android rate-limiting biometric prompts
            // ("Too many operations.") — not a stale credential.
            ShowErr(dx.Detail.Contains("Too many operations")
                ? Loc.T("Systém Android dočasne odmieta biometrické operácie pre túto appku. Reštartuj telefón a skús to znova. Zadaj zatiaľ hlavné heslo ručne.")
                : Loc.T("Biometrické odomknutie zlyhalo") + " (" + dx.Detail + "). " + Loc.T("Zadaj hlavné heslo ručne."));
            return;
        }
        catch
        {
            return; // unexpected failure
        }

        // A null result leaves the page on manual entry with no message.
        if (pwd is null) return; // no password returned — nothing to do

        try
        {
            // A CryptographicException here means the stored password no longer opens the vault,
            // so it is treated like an invalidated credential.
            DoUnlock(pwd);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            BiometricVault.Remove();
            BioBtn.IsVisible = false;
            _offerBioResave = true;
            ShowErr(Loc.T("Uložené heslo už nie je platné. Zadaj hlavné heslo ručne."));
        }
        catch (Exception ex)
        {
            ShowErr(ex.Message);
        }
    }

    private async void OnUnlock(object s, EventArgs e)
    {
        ErrBorder.IsVisible = false;
        string pwd = PwdEntry.Text ?? "";

        if (string.IsNullOrWhiteSpace(pwd)) { ShowErr(Loc.T("Heslo nesmie byť prázdne.")); return; }
        // Length and confirmation are enforced only when creating; an existing vault accepts any
        // non-blank password and lets Unlock decide.
        if (_isNew && pwd.Length < 8)        { ShowErr(Loc.T("Minimálne 8 znakov."));        return; }
        // A null ConfEntry.Text never equals pwd, because pwd has already passed the blank check.
        if (_isNew && ConfEntry.Text != pwd) { ShowErr(Loc.T("Heslá sa nezhodujú."));         return; }

        // The button stays disabled while the dialogs below are awaited, so a second tap can't
        // start another unlock.
        UnlockBtn.IsEnabled = false;
        UnlockBtn.Text      = Loc.T("Otváram…");

        try
        {
            _vault.Unlock(pwd);

            if (_isNew)
            {
                try
                {
                    // The password is offered for biometric storage only after Unlock succeeded,
                    // so a stored value has opened the vault once.
                    if (BiometricVault.IsAvailable() &&
                        await DisplayAlert(Loc.T("Biometria"), Loc.T("Odomykať cez FaceID/odtlačok?"),
                                           Loc.T("Áno"), Loc.T("Nie")))
                        await BiometricVault.SetAsync(pwd);
                }
                catch { /* biometric not available */ }
            }
            else if (_offerBioResave)
            {
                try
                {
                    if (BiometricVault.IsAvailable() &&
                        await DisplayAlert(Loc.T("Biometria"), Loc.T("Uložené biometrické prihlásenie prestalo platiť. Nastaviť znova?"),
                                           Loc.T("Áno"), Loc.T("Nie")))
                        await BiometricVault.SetAsync(pwd);
                }
                catch { /* biometric not available */ }
            }

            // The finally block still runs after this and resets the button on the page being
            // replaced.
            Application.Current!.MainPage = new MainShell();
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Any CryptographicException from Unlock is reported as a wrong password, and the
            // entry is cleared.
            ShowErr(Loc.T("Nesprávne heslo."));
            PwdEntry.Text = "";
        }
        catch (Exception ex)
        {
            ShowErr(ex.Message);
        }
        finally
        {
            UnlockBtn.IsEnabled = true;
            UnlockBtn.Text      = _isNew ? Loc.T("Vytvoriť vault") : Loc.T("Odomknúť");
        }
    }

    /// <summary>
    /// Used only by the biometric path: no validation runs here, and exceptions go back to
    /// TryBioAsync.
    /// </summary>
    private void DoUnlock(string pwd)
    {
        _vault.Unlock(pwd);
        Application.Current!.MainPage = new MainShell();
    }

    private void ShowErr(string m)
    {
        ErrLabel.Text       = m;
        ErrBorder.IsVisible = true;
    }

    private void OnTogglePwdVisibility(object? s, EventArgs e)
    {
        // The eye icon and its screen-reader description follow the new IsPassword value, so each
        // tap keeps all three in step.
        PwdEntry.IsPassword = !PwdEntry.IsPassword;
        PwdEyeBtn.Text = PwdEntry.IsPassword ? "👁" : "🙈";
        SemanticProperties.SetDescription(PwdEyeBtn, PwdEntry.IsPassword ? "Zobraziť heslo" : "Skryť heslo");
    }

    private void OnToggleConfVisibility(object? s, EventArgs e)
    {
        ConfEntry.IsPassword = !ConfEntry.IsPassword;
        ConfEyeBtn.Text = ConfEntry.IsPassword ? "👁" : "🙈";
        SemanticProperties.SetDescription(ConfEyeBtn, ConfEntry.IsPassword ? "Zobraziť heslo" : "Skryť heslo");
    }
}
