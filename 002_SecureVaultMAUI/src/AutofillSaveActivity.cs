/*
 * Lets the user save a login captured by Android autofill into the vault, or update one already
 * stored, from a small overlay. OnCreate reads the username, password, web domain and package name
 * from the intent and fills the views. RefreshTitleAndUnlockRow shows the unlock row while the
 * vault is locked, and once it is unlocked looks up an entry to update. OnSave unlocks the vault
 * first if needed, by fingerprint or by master password, then runs SaveIntoVault on a worker
 * thread and closes the activity. The vault state in App.Vault is shared with AutofillBiometrics.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using View = Android.Views.View;
using Button = Android.Widget.Button;

namespace SecureVault.MAUI;

[System.Runtime.Versioning.SupportedOSPlatform("android26.0")]
[Activity(Exported = false, Theme = "@style/Autofill.Theme")]
public class AutofillSaveActivity : AppCompatActivity
{
    /// <summary>
    /// Id of the entry the save will overwrite, set by RefreshTitleAndUnlockRow only while the
    /// vault is unlocked; null means SaveIntoVault adds a new entry.
    /// </summary>
    private Guid? _updateId;
    private EditText _master = null!;
    private TextView _err = null!, _title = null!, _bio = null!;
    /// <summary>
    /// Stops a second biometric prompt from starting while one is still open.
    /// </summary>
    private bool _bioRunning;

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        // FLAG_SECURE keeps the shown password out of screenshots and the recent-apps preview.
        Window?.AddFlags(Android.Views.WindowManagerFlags.Secure);
        _username = Intent?.GetStringExtra("username") ?? "";
        _password = Intent?.GetStringExtra("password") ?? "";
        _webDomain = Intent?.GetStringExtra("webDomain") ?? "";
        _packageName = Intent?.GetStringExtra("packageName") ?? "";
        // With no password there is nothing to save, so the activity closes without setting a
        // result, which Android reports as canceled.
        if (string.IsNullOrEmpty(_password)) { Finish(); return; }

        SetContentView(Resource.Layout.activity_autofill_save);
        _title    = FindViewById<TextView>(Resource.Id.title)!;
        _err      = FindViewById<TextView>(Resource.Id.error)!;
        _master   = FindViewById<EditText>(Resource.Id.master)!;
        _master.Hint = Loc.T("Hlavné heslo");
        _bio      = FindViewById<TextView>(Resource.Id.bio)!;
        _bio.Text = Loc.T("Odomknúť odtlačkom");
        // The username, password, domain and package fields must be read before this point,
        // because the site label and the masked text below use them.
        _bio.Click += async (_, _) => await TryBiometric();
        FindViewById<TextView>(Resource.Id.site)!.Text = TargetLabel();
        FindViewById<TextView>(Resource.Id.user)!.Text = string.IsNullOrWhiteSpace(_username) ? Loc.T("(bez používateľského mena)") : _username;

        var pwView = FindViewById<TextView>(Resource.Id.password)!;
        var reveal = FindViewById<TextView>(Resource.Id.reveal)!;
        pwView.Text = Mask(_password);
        reveal.Text = Loc.T("Zobraziť");
        // The reveal state is captured by the click lambda, so each new activity instance starts
        // masked.
        bool shown = false;
        reveal.Click += (_, _) =>
        {
            shown = !shown;
            pwView.Text = shown ? _password : Mask(_password);
            reveal.Text = shown ? Loc.T("Skryť") : Loc.T("Zobraziť");
        };

        // Must run after _title and _bio are bound, because it writes to both.
        RefreshTitleAndUnlockRow();

        var save = FindViewById<Button>(Resource.Id.save)!;
        save.Text = Loc.T("Uložiť");
        save.Click += async (_, _) => await OnSave(save);
        var dismiss = FindViewById<Button>(Resource.Id.dismiss)!;
        dismiss.Text = Loc.T("Zrušiť");
        dismiss.Click += (_, _) => { SetResult(Result.Canceled); Finish(); };
    }

    /// <summary>Shows either the "save this login" prompt (vault already unlocked) or the
    /// master-password prompt (vault still locked, for a first-time unlock).</summary>
    private void RefreshTitleAndUnlockRow()
    {
        var unlockRow = FindViewById<View>(Resource.Id.unlock_row)!;
        if (App.Vault.IsUnlocked)
        {
            // The lookup reads vault contents, so it runs only in the unlocked branch; a later
            // unlock calls this method again to fill it in.
            _updateId = ResolveExistingId();
            _title.Text = _updateId is null
                ? Loc.T("Uložiť prihlásenie do EvneviaVault?")
                : Loc.T("Aktualizovať uložené heslo?");
            unlockRow.Visibility = ViewStates.Gone;
        }
        else
        {
            _title.Text = Loc.T("Uložiť prihlásenie do EvneviaVault?");
            unlockRow.Visibility = ViewStates.Visible;
            // The fingerprint link is shown only when the device supports biometrics and a
            // credential is stored.
            _bio.Visibility = AutofillBiometrics.Available ? ViewStates.Visible : ViewStates.Gone;
        }
    }

    private async Task TryBiometric()
    {
        // An already unlocked vault needs no prompt, and _bioRunning stops a double tap from
        // starting two prompts.
        if (_bioRunning || App.Vault.IsUnlocked) return;
        _bioRunning = true;
        _bio.Enabled = false;
        try
        {
            // On success, AutofillBiometrics.TryUnlockAsync leaves the vault unlocked with
            // the recovered master password.
            if (await AutofillBiometrics.TryUnlockAsync())
                RefreshTitleAndUnlockRow();
        }
        finally
        {
            // The finally block re-enables the link even when the unlock throws.
            _bioRunning = false;
            _bio.Enabled = true;
        }
    }

    private async Task OnSave(Button btn)
    {
        _err.Visibility = ViewStates.Gone;
        btn.Enabled = false;
        try
        {
            // A locked vault must be unlocked here first, because SaveIntoVault loads and saves
            // through App.Vault.
            if (!App.Vault.IsUnlocked)
            {
                // An empty Master Password field means "rely on biometrics"; a typed
                // password is verified before the save is allowed to proceed.
                if (string.IsNullOrEmpty(_master.Text))
                {
                    // On success, the refresh also sets _updateId, so a matching entry is updated
                    // rather than duplicated.
                    if (await AutofillBiometrics.TryUnlockAsync())
                        RefreshTitleAndUnlockRow();
                    // This checks the vault state itself, so a canceled or unavailable fingerprint
                    // leaves the dialog open with focus on the password field.
                    if (!App.Vault.IsUnlocked)
                    {
                        _master.RequestFocus();
                        btn.Enabled = true;
                        return;
                    }
                }
                else
                {
                    // A wrong master password surfaces as CryptographicException; the field is
                    // cleared so the user can retype.
                    try { App.Vault.Unlock(_master.Text!); }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        _err.Text = Loc.T("Nesprávne heslo."); _err.Visibility = ViewStates.Visible;
                        _master.Text = "";
                        btn.Enabled = true;
                        return;
                    }
                    // The refresh has to come before SaveIntoVault, which reads the _updateId it
                    // sets.
                    RefreshTitleAndUnlockRow();
                }
            }

            // The load, edit and save run off the UI thread; the await resumes here before the
            // toast and Finish.
            var outcome = await Task.Run(SaveIntoVault);
            Toast.MakeText(this, outcome switch
            {
                SaveOutcome.Added    => Loc.T("Prihlásenie uložené do EvneviaVault"),
                SaveOutcome.Updated  => Loc.T("Heslo aktualizované"),
                _                    => Loc.T("Toto prihlásenie je už uložené."),
            }, ToastLength.Short)?.Show();
            // RESULT_OK for every outcome, including "already saved".
            SetResult(Result.Ok);
            Finish();
        }
        catch (Exception ex)
        {
            // Any other failure keeps the dialog open with the exception text, or a generic
            // message when that text is blank.
            _err.Text = string.IsNullOrWhiteSpace(ex.Message) ? Loc.T("Uložiť sa nepodarilo") : ex.Message;
            _err.Visibility = ViewStates.Visible;
            btn.Enabled = true;
        }
    }

    /// <summary>Finds something already saved that this submission could plausibly be an
    /// update of — matched by username plus the submitted page still belonging to the same
    /// site. Deliberately not "any entry with that username anywhere": a login must not
    /// silently overwrite an unrelated site entry just because both happened to share a
    /// common username (admin@..., demo@...).</summary>
    private Guid? ResolveExistingId()
    {
        // When the domain yields nothing, matching falls back to comparing the Android package
        // name with each entry's URL.
        var webDomain = CredentialMatcher.RegistrableDomain(_webDomain);
        var user = (_username ?? "").Trim();
        foreach (var p in App.Vault.Load().Passwords)
        {
            // Usernames are compared trimmed and case-insensitively, so " Bob " matches "bob"; an
            // empty username matches entries with no username.
            if (!string.Equals((p.Username ?? "").Trim(), user, StringComparison.OrdinalIgnoreCase)) continue;
            bool sitesAlign = webDomain is not null
                ? CredentialMatcher.HostMatchesDomain(p.Url, webDomain)
                : CredentialMatcher.AndroidPackageMatchesDomain(_packageName, p.Url);
            // The first matching entry in vault order wins.
            if (sitesAlign) return p.Id;
        }
        return null;
    }

    private SaveOutcome SaveIntoVault()
    {
        var data = App.Vault.Load();
        var webDomain = CredentialMatcher.RegistrableDomain(_webDomain);
        // The entry is looked up again by id in freshly loaded data, so the edit goes to the
        // instance that gets saved.
        var existing = _updateId is { } id ? data.Passwords.FirstOrDefault(p => p.Id == id) : null;
        if (existing is not null)
        {
            // The same password means no write and no history entry.
            if (existing.Password == _password) return SaveOutcome.Unchanged;
            existing.History.Insert(0, new PasswordHistoryEntry { Password = existing.Password });
            // History keeps the newest first and at most 20; a 21st old password drops the oldest.
            if (existing.History.Count > 20) existing.History.RemoveRange(20, existing.History.Count - 20);
            existing.Password = _password;
            existing.Strength = CryptoService.AnalyzePassword(_password).Strength;
            existing.UpdatedAt = DateTime.UtcNow;
            App.Vault.Log(data, "PasswordUpdatedViaAutofill", existing.Title);
            App.Vault.Save(data);
            return SaveOutcome.Updated;
        }
        // A new entry is titled by its registrable domain, or by the app label when there is no
        // web domain.
        var title = webDomain ?? PackageLabel();
        data.Passwords.Add(new PasswordEntry
        {
            Title = title,
            Username = _username ?? "",
            Password = _password,
            Url = webDomain is not null ? "https://" + webDomain : "",
            Strength = CryptoService.AnalyzePassword(_password).Strength,
        });
        App.Vault.Log(data, "PasswordSavedViaAutofill", title);
        App.Vault.Save(data);
        return SaveOutcome.Added;
    }

    private string TargetLabel() => CredentialMatcher.RegistrableDomain(_webDomain) ?? PackageLabel();
    private string PackageLabel()
    {
        // The first package segment that is not a common prefix becomes the label:
        // "com.example.app" gives "example", which is then capitalised to "Example".
        var core = _packageName.Split('.', StringSplitOptions.RemoveEmptyEntries)
                              .FirstOrDefault(p => p is not ("com" or "org" or "net" or "app" or "www" or "io" or "co" or "android")) ?? "";
        if (!string.IsNullOrEmpty(core)) return char.ToUpperInvariant(core[0]) + core[1..];
        // If every segment is filtered out, as in "com.android", the raw package name is shown; an
        // empty one shows "?".
        return _packageName.Length == 0 ? "?" : _packageName;
    }
    /// <summary>
    /// The dot count is clamped to 6–14, so a 3-character password shows 6 dots and a 20-character
    /// one shows 14.
    /// </summary>
    private static string Mask(string s) => new('•', Math.Clamp(s.Length, 6, 14));

    private string _username = "";
    private string _password = "";
    private string _webDomain = "";
    private string _packageName = "";

    /// <summary>
    /// Unchanged is returned when the stored password already equals the submitted one.
    /// </summary>
    private enum SaveOutcome { Added, Updated, Unchanged }
}
