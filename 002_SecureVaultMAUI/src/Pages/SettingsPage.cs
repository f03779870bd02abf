/*
 * Builds the settings screen entirely in code. It covers theme and language selectors, auto-lock
 * and clipboard timers, master-password change, biometric enrolment, Android autofill status, CSV
 * import and export, backup and restore, and vault lock and wipe. Build runs once from the
 * constructor and keeps the views that change in fields, and OnAppearing refreshes them later.
 * Most actions follow one of two patterns on App.Vault: Load the data, change it and SaveAsync it,
 * or Lock the vault and replace MainPage with a fresh LoginPage. The sync handlers pull remote
 * ciphertext, merge it through TryMergeRemote, push with an expected version, retry once on
 * conflict, and then reconcile file attachments.
 */
using SecureVault.MAUI.Services;
using SecureVault.Shared.Services;
using IOPath = System.IO.Path;

namespace SecureVault.MAUI.Pages;

public class SettingsPage : ContentPage
{
    private const bool BusinessComingSoon = true;

    /// <summary>
    /// Getters returned by SelectRow for the auto-lock and clipboard rows. They are assigned in
    /// Build and read by OnSaveSettings, which therefore sees whatever the user last picked rather
    /// than the stored value.
    /// </summary>
    private Func<string> _getLockTag = null!;
    private Func<string> _getClipTag = null!;

    /// <summary>
    /// Master-password change inputs, read by OnChangePassword and cleared together after a
    /// successful change.
    /// </summary>
    private Entry _curPwd = null!;
    private Entry _newPwd = null!;
    private Entry _confPwd = null!;

    /// <summary>
    /// The Borders stay in the layout for the page's lifetime. OnAppearing swaps only their Content
    /// with that of freshly built cards, so the stack's children never need replacing.
    /// </summary>
    private Border _businessCard = null!;
    private Border _syncCard = null!;
    /// <summary>
    /// Created by BuildUpdateRow during Build. RefreshUpdateRow dereferences both without a null
    /// check, so it must only run after Build.
    /// </summary>
    private Border _updateRow = null!;
    private Label _updateRowLabel = null!;

    /// <summary>
    /// Assigned during Build. RefreshAutofillState returns early while the button is still null,
    /// which makes it harmless to call before the views exist.
    /// </summary>
    private Button _autofillBtn = null!;
    private Label _autofillNote = null!;

    /// <summary>
    /// Title and background are set before Build, which creates every view and event hookup in one
    /// pass.
    /// </summary>
    public SettingsPage()
    {
        Title = Loc.T("Nastavenia");
        BackgroundColor = Theme.BgDark;
        Build();
    }

    /// <summary>
    /// Reads Android's AutofillManager and puts the button and note into one of three states:
    /// unsupported (disabled), enabled for this app (shows a checkmark), or not enabled (offers to
    /// turn it on).
    /// </summary>
    private void RefreshAutofillState()
    {
        if (_autofillBtn == null)
        {
            return;
        }

        global::Android.Views.Autofill.AutofillManager? mgr = null;
        // Any failure while fetching the system service leaves mgr null, which is then handled
        // like an unsupported device.
        try
        {
            mgr = (global::Android.Views.Autofill.AutofillManager?)global::Android.App.Application.Context
                .GetSystemService(Java.Lang.Class.FromType(typeof(global::Android.Views.Autofill.AutofillManager)));
        }
        catch
        {
        }

        if (mgr == null || !mgr.IsAutofillSupported)
        {
            _autofillBtn.Text = Loc.T("Autofill nie je na tomto zariadení podporovaný");
            _autofillBtn.IsEnabled = false;
            if (_autofillNote != null)
            {
                _autofillNote.Text = Loc.T("Vyplňuj uložené heslá priamo v iných appkách a v prehliadači.");
            }
            return;
        }

        // Re-enabled explicitly because an earlier call on this page may have disabled the button.
        _autofillBtn.IsEnabled = true;
        // HasEnabledAutofillServices reports whether the currently enabled autofill service
        // belongs to the calling app, so the else branch covers both another service and no
        // service at all.
        if (mgr.HasEnabledAutofillServices)
        {
            _autofillBtn.Text = Loc.T("✓  Autofill je zapnutý (EvneviaVault)");
            if (_autofillNote != null)
            {
                _autofillNote.Text = Loc.T(
                    "EvneviaVault je nastavený ako služba automatického vypĺňania. Ťuknutím sem to zmeníš v nastaveniach systému.");
            }
        }
        else
        {
            _autofillBtn.Text = Loc.T("🔑  Zapnúť Autofill");
            if (_autofillNote != null)
            {
                _autofillNote.Text = Loc.T(
                    "Vyplňuj uložené heslá priamo v iných appkách a v prehliadači. Teraz je aktívna iná služba (alebo žiadna).");
            }
        }
    }

    /// <summary>
    /// Creates every control and wires its handler, then assembles them in the ScrollView at the
    /// end. The order of Children there, not the order of creation, decides what appears on screen.
    /// </summary>
    private void Build()
    {
        // The getter is discarded because the theme is applied at once by Theme.SetMode in the
        // callback. The alert tells the user that a restart is needed.
        var (themeRow, _) = SelectRow(
            Loc.T("Motív"),
            new[] { ("system", Loc.T("Systém")), ("dark", Loc.T("Tmavý")), ("light", Loc.T("Svetlý")) },
            Theme.Mode,
            async tag => { Theme.SetMode(tag); await DisplayAlert("", Loc.T("Zmena motívu sa prejaví po reštarte appky."), "OK"); });

        // Only the row is kept: the language is applied immediately in the callback and never read
        // back on save.
        var langRow = SelectRow(
            Loc.T("Jazyk"),
            Loc.Available.Select(a => (a.Code, a.Native)).ToArray(),
            Loc.Language,
            async tag => { Loc.SetLanguage(tag); await DisplayAlert("", Loc.T("Zmena jazyka sa prejaví po reštarte appky."), "OK"); }).row;

        // Fallback tags used when Load throws. Both are tags in the lists below, so SelectRow
        // finds a matching item for them.
        string lockInit = "5", clipInit = "15";
        try
        {
            var s = App.Vault.Load().Settings;
            lockInit = s.AutoLockMinutes.ToString();
            clipInit = s.ClipboardClearSec.ToString();
        }
        catch
        {
        }

        // If the stored value is not one of the tags, SelectRow falls back to the first item. For
        // example, a stored 7 minutes would display "1" and be written back as 1 on the next save.
        var (lockRow, lockGetter) = SelectRow(
            Loc.T("Auto-lock"),
            new[] { ("1", Loc.T("Po 1 minúte")), ("5", Loc.T("Po 5 min")), ("10", Loc.T("Po 10 min")), ("30", Loc.T("Po 30 min")), ("0", Loc.T("Nikdy")) },
            lockInit);
        var (clipRow, clipGetter) = SelectRow(
            Loc.T("Vymazanie schránky"),
            new[] { ("15", Loc.T("Za 15 sekúnd")), ("30", Loc.T("Za 30 sek")), ("60", Loc.T("Za 60 sek")), ("0", Loc.T("Nevymazávať")) },
            clipInit);
        // These rows have no onChanged callback, so a new choice is only persisted when the save
        // button runs OnSaveSettings with these getters.
        _getLockTag = lockGetter;
        _getClipTag = clipGetter;

        var saveBtn = Btn(Loc.T("💾  Uložiť nastavenia"), Theme.Blue, Colors.White);
        saveBtn.Clicked += OnSaveSettings;

        var cpLbl = Lbl(Loc.T("Súčasné heslo"));
        _curPwd = PwdE();
        var npLbl = Lbl(Loc.T("Nové heslo"));
        _newPwd = PwdE();
        var cfLbl = Lbl(Loc.T("Potvrdiť nové heslo"));
        _confPwd = PwdE();

        var changePassBtn = Btn(Loc.T("Zmeniť heslo"), Theme.BgElevated, Theme.TextSec);
        changePassBtn.Clicked += OnChangePassword;

        var pwdCard = Card(new VerticalStackLayout
        {
            Spacing = 0,
            Children =
            {
                new Label { Text = Loc.T("Zmena hlavného hesla"), FontFamily = "InterSemiBold", Margin = new Thickness(0, 0, 0, 10) },
                cpLbl,
                Ui.Field(_curPwd, 6),
                npLbl,
                Ui.Field(_newPwd, 6),
                cfLbl,
                Ui.Field(_confPwd, 6),
                new BoxView { HeightRequest = 10, Color = Colors.Transparent },
                changePassBtn
            }
        });

        var importBtn = Btn(Loc.T("📥  Importovať CSV"), Theme.BgElevated, Theme.Blue);
        importBtn.Clicked += OnImportCsv;
        var exportBtn = Btn(Loc.T("📤  Exportovať heslá do CSV"), Theme.BgElevated, Theme.Blue);
        exportBtn.Clicked += OnExportCsv;
        var healthBtn = Btn(Loc.T("🛡  Bezpečnosť hesiel"), Theme.BgElevated, Theme.TextSec);
        healthBtn.Clicked += async (_, _) => await Navigation.PushAsync(new PasswordHealthPage());
        var auditBtn = Btn(Loc.T("📜  Audit log"), Theme.BgElevated, Theme.TextSec);
        auditBtn.Clicked += async (_, _) => await Navigation.PushAsync(new AuditPage());
        var backupBtn = Btn(Loc.T("💾  Zálohovať vault"), Theme.BgElevated, Theme.TextSec);
        backupBtn.Clicked += OnBackup;
        var restoreBtn = Btn(Loc.T("♻️  Obnoviť zo zálohy"), Theme.BgElevated, Theme.TextSec);
        restoreBtn.Clicked += OnRestoreBackup;

        var bioSetBtn = Btn(Loc.T("🪪  Nastaviť biometriu"), Theme.BgElevated, Theme.Blue);
        // The snapshot is the current master password held by the unlocked vault. When it is null
        // the tap does nothing, with no alert.
        bioSetBtn.Clicked += async (_, _) =>
        {
            var snap = App.Vault.SnapshotPasswordForBiometric();
            if (snap == null)
            {
                return;
            }
            // Every failure path calls BiometricVault.Remove so that no partial biometric record
            // remains. Cancellation is the only failure that removes silently, without an alert.
            try
            {
                await BiometricVault.SetAsync(snap);
            }
            catch (BiometricStrongUnavailableException)
            {
                BiometricVault.Remove();
                await DisplayAlert(Loc.T("Chyba"), Loc.T("Tento telefón nemá zaregistrovaný dostatočne silný biometrický senzor (napr. Face unlock nestačí, treba odtlačok prsta). Zaregistruj si odtlačok prsta v Nastaveniach telefónu a skús to znova."), "OK");
                return;
            }
            catch (BiometricSetupCancelledException)
            {
                BiometricVault.Remove();
                return;
            }
            catch (BiometricDiagnosticException ex)
            {
                BiometricVault.Remove();
                await DisplayAlert(Loc.T("Chyba"), Loc.T("Biometriu sa nepodarilo nastaviť") + $" ({ex.Detail}).", "OK");
                return;
            }
            catch (Exception ex)
            {
                // Unexpected errors are written to the Android log with the full exception text
                // before the generic alert is shown.
                global::Android.Util.Log.Warn("EvneviaBio", $"SetAsync failed: {ex}");
                BiometricVault.Remove();
                await DisplayAlert(Loc.T("Chyba"), Loc.T("Biometriu sa nepodarilo nastaviť. Skús to znova."), "OK");
                return;
            }
            await DisplayAlert("", Loc.T("Biometria je zapnutá. Nabudúce odomkni odtlačkom prsta."), "OK");
        };

        var bioRmBtn = Btn(Loc.T("Odstrániť biometriu"), Theme.BgElevated, Theme.Red);
        bioRmBtn.Clicked += async (_, _) =>
        {
            BiometricVault.Remove();
            await DisplayAlert("", Loc.T("Biometria odstránená."), "OK");
        };

        var lockBtn = Btn(Loc.T("🔒  Zamknúť"), Theme.DangerBg, Theme.Red);
        // Locking and then replacing MainPage discards this page and its navigation stack, so the
        // user returns to the login screen.
        lockBtn.Clicked += (_, _) =>
        {
            App.Vault.Lock();
            Application.Current!.MainPage = new LoginPage(App.Vault);
        };

        var deleteBtn = Btn(Loc.T("🗑  Vymazať trezor"), Theme.DangerBg, Theme.Red);
        // Asks for confirmation first and returns on cancel. Nothing is touched unless the user
        // confirms.
        deleteBtn.Clicked += async (_, _) =>
        {
            if (!await DisplayAlert(Loc.T("Upozornenie"), Loc.T("Naozaj? NENÁVRATNÉ."), Loc.T("Vymazať"), Loc.T("Zrušiť")))
            {
                return;
            }
            // The folder path is read before Lock, and the vault is locked before its directory is
            // wiped.
            var folder = App.Vault.VaultDirectory;
            App.Vault.Lock();
            // WipeDirectory returns false when some files could not be securely overwritten. The
            // stored biometric data is removed regardless of that result.
            var secure = SecureDelete.WipeDirectory(folder);
            BiometricVault.Remove();
            if (!secure)
            {
                await DisplayAlert("", Loc.T("Niektoré súbory sa nepodarilo bezpečne prepísať, len zmazať bežným spôsobom."), "OK");
            }
            Application.Current!.MainPage = new LoginPage(App.Vault);
        };

        _autofillNote = new Label
        {
            Text = Loc.T("Vyplňuj uložené heslá priamo v iných appkách a v prehliadači."),
            FontSize = 11,
            TextColor = Theme.TextSec,
            Margin = new Thickness(0, 0, 0, 6)
        };
        _autofillBtn = Btn(Loc.T("🔑  Zapnúť Autofill"), Theme.BgElevated, Theme.Blue);
        // Opens the system screen for choosing an autofill service, passing a package: URI for
        // this app. NewTask is required because the activity is started from the application
        // context rather than from an Activity.
        _autofillBtn.Clicked += (_, _) =>
        {
            try
            {
                var intent = new global::Android.Content.Intent("android.settings.REQUEST_SET_AUTOFILL_SERVICE");
                intent.SetData(global::Android.Net.Uri.Parse("package:" + global::Android.App.Application.Context.PackageName));
                intent.AddFlags(global::Android.Content.ActivityFlags.NewTask);
                global::Android.App.Application.Context.StartActivity(intent);
            }
            catch
            {
                // If the dedicated autofill screen cannot be opened, the general system settings
                // open instead. If that also fails, the error is swallowed and nothing happens.
                try
                {
                    var fallback = new global::Android.Content.Intent("android.settings.SETTINGS");
                    fallback.AddFlags(global::Android.Content.ActivityFlags.NewTask);
                    global::Android.App.Application.Context.StartActivity(fallback);
                }
                catch
                {
                }
            }
        };
        // Called only after both autofill fields are assigned, so the null guard in
        // RefreshAutofillState passes and the initial state is correct.
        RefreshAutofillState();

        // Built once here and kept in fields; OnAppearing later rebuilds their Content.
        _businessCard = BuildBusinessCard();
        _syncCard = BuildSyncCard();

        var scroll = new ScrollView();
        scroll.Content = new VerticalStackLayout
        {
            Padding = new Thickness(16, 20),
            Spacing = 10,
            Children =
            {
                Sec(Loc.T("VZHĽAD")), themeRow, langRow,
                Sec(Loc.T("BEZPEČNOSŤ")),
                lockRow, clipRow,
                saveBtn,
                pwdCard,
                bioSetBtn, bioRmBtn,
                Sec(Loc.T("AUTOFILL")), _autofillNote, _autofillBtn,
                Sec(Loc.T("DÁTA")),
                importBtn, exportBtn, healthBtn, auditBtn, backupBtn, restoreBtn,
                Sec(Loc.T("BUSINESS")),
                _businessCard,
                Sec(Loc.T("SYNCHRONIZÁCIA")),
                _syncCard,
                Sec(Loc.T("TREZOR")),
                lockBtn, deleteBtn,
                Sec(Loc.T("INFO")),
                BuildUpdateRow(),
                InfoC(Loc.T("Šifrovanie"), "AES-256 + HMAC-SHA256"),
                InfoC(Loc.T("Kľúč"), Loc.T("Argon2id · 64 MB / 3 iter.")),
                InfoC(Loc.T("Verzia"), "EvneviaVault " + Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString),
                FooterLink()
            }
        };
        Content = scroll;
    }

    /// <summary>
    /// async void override. The autofill state refreshes at once, while the update row and both
    /// cards refresh only after CheckForUpdateAsync completes, so they may briefly show stale
    /// content.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        RefreshAutofillState();
        await App.CheckForUpdateAsync();
        RefreshUpdateRow();
        // Only Content is taken from the new Border, so the original Border instance stays in the
        // layout.
        _businessCard.Content = BuildBusinessCard().Content;
        _syncCard.Content = BuildSyncCard().Content;
    }

    /// <summary>
    /// A very large CornerRadius turns the small padded Border into a pill shape regardless of its
    /// text width.
    /// </summary>
    private static Border ComingSoonBadge() => new Border
    {
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 999 },
        StrokeThickness = 0,
        BackgroundColor = Theme.BgElevated,
        Padding = new Thickness(7, 2),
        Content = new Label { Text = Loc.T("ČOSKORO"), FontSize = 9, FontAttributes = FontAttributes.Bold, TextColor = Theme.Blue }
    };

    /// <summary>
    /// Returns a static card with a badge, a description and a disabled button that has no click
    /// handler attached.
    /// </summary>
    private Border BuildSyncCard()
    {
        var body = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                new HorizontalStackLayout { Children = { ComingSoonBadge() }, Margin = new Thickness(0, 0, 0, 2) },
                new Label
                {
                    Text = Loc.T("Synchronizuj trezor pre prehliadačové rozšírenie a ostatné zariadenia."),
                    FontSize = 11,
                    TextColor = Theme.TextSec,
                    Margin = new Thickness(0, 0, 0, 6)
                },
                new Button
                {
                    Text = Loc.T("🔄  Čoskoro dostupné"),
                    BackgroundColor = Theme.BgElevated,
                    TextColor = Theme.TextSec,
                    CornerRadius = 10,
                    HeightRequest = 44,
                    IsEnabled = false,
                }
            }
        };
        return Card(body);
    }

    /// <summary>
    /// Returns at once if an access token already exists. Otherwise it shows the sign-in page
    /// modally and waits on the TaskCompletionSource, which completes only when that page sets a
    /// result. The sync card is rebuilt only when the result is true.
    /// </summary>
    private async void OnSignInForSync(object s, EventArgs e)
    {
        if (App.License.AccessToken != null)
        {
            return;
        }
        var tcs = new TaskCompletionSource<bool>();
        await Navigation.PushModalAsync(new NavigationPage(new BusinessAuthPage(tcs)));
        var ok = await tcs.Task;
        if (ok)
        {
            _syncCard.Content = BuildSyncCard().Content;
        }
    }

    /// <summary>
    /// Requires both an access token and an unlocked vault, and returns silently without either.
    /// Every step after that sits in one try, so any exception ends the sync with an error alert
    /// showing its message.
    /// </summary>
    private async void OnSyncVault(object s, EventArgs e)
    {
        if (App.License.AccessToken == null)
        {
            return;
        }
        var password = App.Vault.SnapshotPasswordForBiometric();
        if (password == null)
        {
            return;
        }

        try
        {
            // A null result is treated as a connection failure and reported without touching local
            // data.
            var pulled = await App.License.PullVaultAsync();
            if (pulled == null)
            {
                await DisplayAlert("", Loc.T("Synchronizácia zlyhala (skontroluj pripojenie)."), "OK");
                return;
            }

            var merged = App.Vault.Load();
            // When no remote copy exists yet, the expected version is null, so the first push
            // carries no version.
            long? expectedVersion = pulled.ExistsRemotely ? pulled.Version : null;

            // The remote copy is merged and saved locally before pushing. The push loop reads the
            // vault file from disk, so it uploads the merged, encrypted result.
            if (pulled.ExistsRemotely && pulled.CipherTextBase64 != null)
            {
                if (!TryMergeRemote(pulled.CipherTextBase64, password, ref merged))
                {
                    await DisplayAlert("", Loc.T("Vzdialený trezor sa nepodarilo dešifrovať týmto heslom."), "OK");
                    return;
                }
                await App.Vault.SaveAsync(merged);
            }

            bool success = false;
            bool conflict = false;
            // At most two push attempts. For example, if attempt 0 conflicts and returns remote
            // ciphertext, that copy is merged and saved, and expectedVersion becomes the server's
            // version. If attempt 1 conflicts again, the loop stops with conflict = true.
            for (var attempt = 0; attempt < 2 && !success; attempt++)
            {
                // The file on disk is the encrypted vault, so the push sends ciphertext and never
                // the decrypted data.
                var cipherText = await File.ReadAllTextAsync(App.Vault.VaultFilePath);
                var push = await App.License.PushVaultAsync(cipherText, expectedVersion);
                if (push.Success)
                {
                    success = true;
                    break;
                }
                // Stops without retrying on a non-conflict failure (conflict = false, generic
                // message), on the second attempt, or when the conflict response carries no remote
                // copy to merge.
                if (!push.Conflict || attempt == 1 || push.RemoteCipherTextBase64 == null)
                {
                    conflict = push.Conflict;
                    break;
                }
                if (!TryMergeRemote(push.RemoteCipherTextBase64, password, ref merged))
                {
                    conflict = true;
                    break;
                }
                await App.Vault.SaveAsync(merged);
                expectedVersion = push.Version;
            }

            if (!success)
            {
                await DisplayAlert("", conflict
                    ? Loc.T("Synchronizácia má trvalý konflikt - skús to prosím znova o chvíľu.")
                    : Loc.T("Synchronizácia zlyhala."), "OK");
                return;
            }

            // Attachments are reconciled only after the vault push succeeded. The alert shows a
            // count only when at least one file entry was processed.
            var (okFiles, totalFiles) = await SyncFileAttachmentsAsync(merged);
            await DisplayAlert("", totalFiles == 0
                ? Loc.T("Trezor synchronizovaný.")
                : Loc.T("Trezor synchronizovaný ({0}/{1} súborov).", okFiles, totalFiles), "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK");
        }
    }

    /// <summary>
    /// Decrypts the remote ciphertext with the master password, deserializes it (JSON null becomes
    /// an empty VaultData) and merges it into local. Local is assigned only on success, so any
    /// failure returns false and leaves the caller's data unchanged.
    /// </summary>
    private static bool TryMergeRemote(string remoteCipherTextBase64, string password, ref Shared.Models.VaultData local)
    {
        try
        {
            var plain = CryptoService.DecryptText(remoteCipherTextBase64, password.AsSpan());
            var remote = System.Text.Json.JsonSerializer.Deserialize<Shared.Models.VaultData>(plain) ?? new Shared.Models.VaultData();
            local = VaultMergeService.Merge(local, remote);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns (succeeded, total) over the local file entries. If the remote list cannot be
    /// fetched, it returns (0, 0) and the caller shows the plain success message.
    /// </summary>
    private async Task<(int ok, int total)> SyncFileAttachmentsAsync(Shared.Models.VaultData data)
    {
        var remote = await App.License.ListRemoteFilesAsync();
        if (remote == null)
        {
            return (0, 0);
        }

        // Ids are compared in "N" format (32 hex digits, no hyphens) on both sides, so local Guids
        // match the remote FileId strings.
        var remoteIds = remote.Select(f => f.FileId).ToHashSet();
        var deletedIds = data.Deletions.Select(d => d.EntryId.ToString("N")).ToHashSet();

        int ok = 0, total = 0;
        // Each local entry is counted in total. It is uploaded if the server lacks it, downloaded
        // if only the server has the bytes, and counted as ok if both have it. For example, 3
        // entries with one failed upload give (2, 3).
        foreach (var entry in data.Files)
        {
            var fileId = entry.Id.ToString("N");
            total++;
            try
            {
                if (!remoteIds.Contains(fileId))
                {
                    var bytes = await File.ReadAllBytesAsync(IOPath.Combine(App.Vault.FilesDirectory, entry.StoredName));
                    if (await App.License.PushFileAsync(fileId, bytes))
                    {
                        ok++;
                    }
                    continue;
                }

                var localPath = IOPath.Combine(App.Vault.FilesDirectory, entry.StoredName);
                if (!File.Exists(localPath))
                {
                    var bytes = await App.License.PullFileAsync(fileId);
                    if (bytes != null)
                    {
                        await File.WriteAllBytesAsync(localPath, bytes);
                        ok++;
                    }
                    continue;
                }

                // The catch swallows per-file errors, so one bad file does not stop the rest; it
                // counts toward total but not ok.
                ok++;
            }
            catch
            {
            }
        }

        // Remote files whose id matches a deletion record are removed. This uses the remote list
        // fetched before any uploads in this run.
        foreach (var fileId in remoteIds.Where(deletedIds.Contains))
        {
            await App.License.DeleteRemoteFileAsync(fileId);
        }

        return (ok, total);
    }

    /// <summary>
    /// isBiz is a local false, so this builder always produces the Free plan label, the matching
    /// description and a disabled button with no handler.
    /// </summary>
    private Border BuildBusinessCard()
    {
        var isBiz = false;

        var planLbl = new Label
        {
            Text = isBiz ? Loc.T("Plán: Business") : Loc.T("Plán: Free"),
            FontFamily = "InterSemiBold",
            VerticalOptions = LayoutOptions.Center
        };

        var header = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center };
        header.Children.Add(planLbl);
        header.Children.Add(ComingSoonBadge());

        var body = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                header,
                new Label
                {
                    Text = isBiz
                        ? Loc.T("Máte prístup k zdieľaným tímovým trezorom.")
                        : Loc.T("Zdieľané tímové trezory, správa členov a prioritná podpora."),
                    FontSize = 11,
                    TextColor = Theme.TextSec,
                    Margin = new Thickness(0, 0, 0, 6)
                },
                new Button
                {
                    Text = Loc.T("⭐  Čoskoro dostupné"),
                    BackgroundColor = Theme.BgElevated,
                    TextColor = Theme.TextSec,
                    CornerRadius = 10,
                    HeightRequest = 44,
                    IsEnabled = false,
                }
            }
        };
        return Card(body);
    }

    /// <summary>
    /// Signs in first when there is no access token and stops if sign-in is not confirmed. A null
    /// checkout URL produces an alert; otherwise the URL opens through the platform launcher.
    /// </summary>
    private async void OnUpgradeBusiness(object s, EventArgs e)
    {
        if (App.License.AccessToken == null)
        {
            var tcs = new TaskCompletionSource<bool>();
            await Navigation.PushModalAsync(new NavigationPage(new BusinessAuthPage(tcs)));
            var signedIn = await tcs.Task;
            if (!signedIn)
            {
                return;
            }
        }

        var url = await App.License.StartBusinessCheckoutAsync();
        if (url == null)
        {
            await DisplayAlert("", Loc.T("Platbu sa nepodarilo spustiť. Skúste to prosím znova."), "OK");
            return;
        }
        try
        {
            await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(url);
        }
        catch (Exception ex)
        {
            await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK");
        }
    }

    /// <summary>
    /// Reloads the full vault data, overwrites only the two settings and saves. Every tag in both
    /// lists is a numeric string, so int.Parse succeeds, and "0" is the choice labelled as never
    /// locking or never clearing.
    /// </summary>
    private async void OnSaveSettings(object s, EventArgs e)
    {
        try
        {
            var data = App.Vault.Load();
            data.Settings.AutoLockMinutes = int.Parse(_getLockTag());
            data.Settings.ClipboardClearSec = int.Parse(_getClipTag());
            await App.Vault.SaveAsync(data);
            // Applies the new auto-lock interval to the running session as well as persisting it.
            App.Vault.ApplyAutoLockMinutes(data.Settings.AutoLockMinutes);
            await DisplayAlert("", Loc.T("Nastavenia uložené"), "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK");
        }
    }

    /// <summary>
    /// Validation runs before any vault work: the new password needs at least 8 characters and must
    /// equal the confirmation. The current password is checked only inside ChangeMasterPassword,
    /// which signals a mismatch with WrongPasswordException.
    /// </summary>
    private async void OnChangePassword(object s, EventArgs e)
    {
        if (string.IsNullOrEmpty(_newPwd.Text) || _newPwd.Text.Length < 8)
        {
            await DisplayAlert("", Loc.T("Minimálne 8 znakov."), "OK");
            return;
        }
        if (_newPwd.Text != _confPwd.Text)
        {
            await DisplayAlert("", Loc.T("Heslá sa nezhodujú."), "OK");
            return;
        }
        try
        {
            // Task.Run keeps the password change off the UI thread.
            await Task.Run(() => App.Vault.ChangeMasterPassword(_curPwd.Text, _newPwd.Text));
            _curPwd.Text = _newPwd.Text = _confPwd.Text = "";
            // Biometric unlock stores a snapshot of the master password, so it is removed after a
            // change to avoid keeping the old one.
            BiometricVault.Remove();
            await DisplayAlert("", Loc.T("Heslo zmenené."), "OK");
        }
        catch (WrongPasswordException)
        {
            await DisplayAlert("", Loc.T("Nesprávne heslo."), "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK");
        }
    }

    /// <summary>
    /// Each CSV row is appended as a new entry, never matched against existing ones, so importing
    /// the same file twice duplicates it. Field takes the first of several header names, which lets
    /// exports with different column names import.
    /// </summary>
    private async void OnImportCsv(object s, EventArgs e)
    {
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = Loc.T("📥 Importovať") });
            if (file == null)
            {
                return;
            }
            var content = await File.ReadAllTextAsync(file.FullPath);
            var rows = CsvService.Parse(content);
            var data = App.Vault.Load();
            int imported = 0;
            foreach (var row in rows)
            {
                var title = CsvService.Field(row, "Title", "name", "Nazov", "Názov");
                // Rows without a title are skipped and not counted in the imported total.
                if (string.IsNullOrWhiteSpace(title))
                {
                    continue;
                }

                var pwd = CsvService.Field(row, "Password", "login_password", "password");
                data.Passwords.Add(new Shared.Models.PasswordEntry
                {
                    Title = title,
                    Username = CsvService.Field(row, "Username", "login_username", "username"),
                    Password = pwd,
                    Url = CsvService.Field(row, "Url", "login_uri", "url", "URL"),
                    Notes = CsvService.Field(row, "Notes", "notes", "note"),
                    TotpSecret = CsvService.Field(row, "TotpSecret", "login_totp", "totp"),
                    Strength = CryptoService.AnalyzePassword(pwd).Strength
                });
                imported++;
            }
            // One audit entry records the count, and one save after the loop writes all rows
            // together. An exception before that point leaves the vault unchanged.
            App.Vault.Log(data, "PasswordsImported", $"{imported}");
            await App.Vault.SaveAsync(data);
            await DisplayAlert("", Loc.T("Importovaných {0} záznamov", imported), "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK");
        }
    }

    private async void OnExportCsv(object s, EventArgs e)
    {
        // Export continues only after the user confirms the warning about unencrypted output.
        if (!await DisplayAlert(Loc.T("Export"),
            Loc.T("Exportovaný CSV súbor bude obsahovať heslá ako čitateľný text (nešifrované). Po použití ho bezpečne vymaž. Pokračovať?"),
            Loc.T("Áno"),
            Loc.T("Zrušiť")))
        {
            return;
        }

        try
        {
            var data = App.Vault.Load();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(CsvService.WriteRow("Title", "Username", "Password", "Url", "Notes", "TotpSecret"));
            foreach (var p in data.Passwords)
            {
                sb.AppendLine(CsvService.WriteRow(p.Title, p.Username, p.Password, p.Url, p.Notes, p.TotpSecret));
            }

            // Always the same file name in the cache directory. Any previous export there is
            // securely wiped first, and a failed wipe is ignored before the file is overwritten.
            var dst = IOPath.Combine(FileSystem.CacheDirectory, "EvneviaVault-passwords.csv");
            try
            {
                if (File.Exists(dst))
                {
                    SecureDelete.Wipe(dst);
                }
            }
            catch
            {
            }
            await File.WriteAllTextAsync(dst, sb.ToString());
            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(
                new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFileRequest(Loc.T("Exportované heslá"), new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFile(dst)));
        }
        catch (Exception ex)
        {
            await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK");
        }
    }

    /// <summary>
    /// DisplayActionSheet returns the cancel text or null when dismissed, and both fall through the
    /// check below. Only the two listed choices continue.
    /// </summary>
    private async void OnBackup(object s, EventArgs e)
    {
        var withFiles = Loc.T("So súbormi");
        var withoutFiles = Loc.T("Len heslá/poznámky");
        var choice = await DisplayActionSheet(Loc.T("Zálohovať vault"), Loc.T("Zrušiť"), null, withFiles, withoutFiles);
        if (choice != withFiles && choice != withoutFiles)
        {
            return;
        }

        try
        {
            // The file name uses the local date, so backups made on the same day share a name.
            var dst = IOPath.Combine(FileSystem.CacheDirectory, $"EvneviaVault-Backup-{DateTime.Now:yyyy-MM-dd}.zip");
            await Task.Run(() => VaultBackupService.CreateBackup(App.Vault.VaultFilePath, App.Vault.FilesDirectory, dst, includeFiles: choice == withFiles));
            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(
                new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFileRequest(Loc.T("Zálohovať vault"), new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFile(dst)));
        }
        catch (Exception ex)
        {
            await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK");
        }
    }

    /// <summary>
    /// The picker runs outside any try. The archive is inspected before anything is changed, and an
    /// inspection error ends the flow with an alert.
    /// </summary>
    private async void OnRestoreBackup(object s, EventArgs e)
    {
        var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = Loc.T("♻️ Obnoviť zo zálohy") });
        if (file == null)
        {
            return;
        }

        VaultBackupService.BackupInfo info;
        try
        {
            info = VaultBackupService.Inspect(file.FullPath);
        }
        catch (Exception ex)
        {
            await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK");
            return;
        }

        var filesInfo = info.IncludesFiles ? Loc.T("vrátane priložených súborov") : Loc.T("bez priložených súborov");
        if (!await DisplayAlert(
            Loc.T("Obnoviť zálohu?"),
            Loc.T("Záloha z {0} ({1}).\n\nToto prepíše aktuálny trezor. Predchádzajúci trezor sa premenuje na .replaced, nezmaže sa.", info.CreatedAtUtc.ToLocalTime(), filesInfo),
            Loc.T("Obnoviť"),
            Loc.T("Zrušiť")))
        {
            return;
        }

        try
        {
            // Both paths are captured before Lock. The vault is locked before RestoreBackup runs
            // off the UI thread, and the user is sent to the login page only on success.
            var vaultFile = App.Vault.VaultFilePath;
            var filesDir = App.Vault.FilesDirectory;
            App.Vault.Lock();

            await Task.Run(() => VaultBackupService.RestoreBackup(file.FullPath, vaultFile, filesDir));
            Application.Current!.MainPage = new LoginPage(App.Vault);
        }
        catch (Exception ex)
        {
            await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK");
        }
    }

    /// <summary>
    /// Builds a tappable card that shows the current label and opens an action sheet of all labels.
    /// It returns the card plus a getter closing over currentTag, so callers read the latest choice
    /// without holding the label. An initialTag not found in items falls back to the first item.
    /// </summary>
    private static (Border row, Func<string> getter) SelectRow(string title,
        (string tag, string label)[] items, string initialTag, Func<string, Task>? onChanged = null)
    {
        var currentTag = items.Any(i => i.tag == initialTag) ? initialTag : items[0].tag;

        var valueLbl = new Label
        {
            Text = items.First(i => i.tag == currentTag).label,
            TextColor = Theme.TextSec,
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center
        };

        var chevron = new Label
        {
            Text = "⌄",
            TextColor = Theme.TextMuted,
            FontSize = 13,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalOptions = LayoutOptions.Center
        };

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        grid.Add(new Label
        {
            Text = title,
            FontFamily = "InterSemiBold",
            TextColor = Theme.TextPri,
            VerticalOptions = LayoutOptions.Center
        }, 0, 0);
        grid.Add(new HorizontalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Children = { valueLbl, chevron }
        }, 1, 0);

        var border = Card(grid);

        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            // The sheet is shown on the application's MainPage because this helper is static and
            // has no page of its own.
            var choice = await Application.Current!.MainPage!.DisplayActionSheet(
                title, Loc.T("Zrušiť"), null,
                items.Select(i => i.label).ToArray());

            if (choice == null)
            {
                return;
            }

            // The selection is matched by label, so labels must be unique; with duplicates the
            // first item's tag wins. Cancel text matches no item, gives the default tuple with a
            // null label, and leaves the selection unchanged.
            var match = items.FirstOrDefault(i => i.label == choice);
            if (match.label == null)
            {
                return;
            }

            // The tag and visible label update before the callback is awaited, so the row already
            // shows the new value while any alert from the callback is displayed.
            currentTag = match.tag;
            valueLbl.Text = match.label;
            if (onChanged != null)
            {
                await onChanged(match.tag);
            }
        };
        border.GestureRecognizers.Add(tap);

        return (border, () => currentTag);
    }

    private static Button Btn(string t, Color bg, Color fg) => new Button
    {
        Text = t,
        BackgroundColor = bg,
        TextColor = fg,
        CornerRadius = 10,
        HeightRequest = 48,
        Margin = new Thickness(0, 0, 0, 8)
    };

    private static Entry PwdE() => new Entry { IsPassword = true, BackgroundColor = Colors.Transparent, TextColor = Theme.TextPri, HeightRequest = 44 };

    private static Label Lbl(string t) => Ui.FieldLabel(t);

    private static Border Card(View content) => Ui.Card(content);

    private static Label Sec(string t) => Ui.SectionHeader(t);

    /// <summary>
    /// Key and value share the one grid cell. The value's End alignment pushes it to the right
    /// while the key stays on the left.
    /// </summary>
    private static Border InfoC(string k, string v)
    {
        var grid = new Grid();
        grid.Add(new Label { Text = k, TextColor = Theme.TextSec, FontSize = 13, VerticalOptions = LayoutOptions.Center }, 0, 0);
        grid.Add(new Label { Text = v, TextColor = Theme.TextPri, FontSize = 13, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center }, 0, 0);
        return Ui.Card(grid, new Thickness(14, 12));
    }

    /// <summary>
    /// The row starts hidden, and RefreshUpdateRow shows it once an update is pending. A tap opens
    /// the download link only when it parses as an absolute HTTPS URI; launcher errors are ignored.
    /// </summary>
    private View BuildUpdateRow()
    {
        _updateRowLabel = new Label { TextColor = Theme.Blue, FontSize = 13, FontFamily = "InterSemiBold", VerticalOptions = LayoutOptions.Center };
        var grid = new Grid();
        grid.Add(_updateRowLabel, 0, 0);
        grid.Add(new Label { Text = Loc.T("↓  Stiahnuť"), TextColor = Theme.Blue, FontSize = 13, FontFamily = "InterSemiBold", HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center }, 0, 0);
        _updateRow = Ui.Card(grid, new Thickness(14, 12));
        _updateRow.IsVisible = false;
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            var u = App.PendingUpdate;
            if (u == null)
            {
                return;
            }
            if (Uri.TryCreate(u.DownloadUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            {
                try { await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(uri); } catch { }
            }
        };
        _updateRow.GestureRecognizers.Add(tap);
        return _updateRow;
    }

    /// <summary>
    /// Reads App.PendingUpdate each time, hiding the row when there is none and otherwise setting
    /// the version text before showing it.
    /// </summary>
    private void RefreshUpdateRow()
    {
        var pending = App.PendingUpdate;
        if (pending == null)
        {
            _updateRow.IsVisible = false;
            return;
        }
        _updateRowLabel.Text = Loc.T("Nová verzia {0} je k dispozícii", pending.Version);
        _updateRow.IsVisible = true;
    }

    /// <summary>
    /// The second span is styled as a link, and tapping anywhere on the label opens the site
    /// through the platform launcher. Launch failures are ignored.
    /// </summary>
    private static Label FooterLink()
    {
        var lbl = new Label
        {
            FontSize = 12,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 18, 0, 0),
            FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span { Text = "EvneviaVault · ", TextColor = Theme.TextMuted },
                    new Span { Text = "evneviavault.example", TextColor = Theme.Blue }
                }
            }
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            try { await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync("https://evneviavault.example"); } catch { }
        };
        lbl.GestureRecognizers.Add(tap);
        return lbl;
    }
}
