using System.IO;
using System.Windows;
using System.Windows.Controls;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using SecureVault.WPF.Controls;
using SecureVault.WPF.Services;
using SecureVault.WPF.Views;

namespace SecureVault.WPF.Pages;

/// <summary>
/// Appearance, security, data, account and about: each control hands on to the existing service
/// and reports through the main window's toast.
/// </summary>
public class SettingsPage : Page
{
    private readonly StackPanel _root = new() { Margin = new Thickness(4) };
    private RevealPasswordBox _curPwd = null!, _newPwd = null!, _confPwd = null!;
    private StackPanel _helloHost = null!, _accountHost = null!;

    public SettingsPage()
    {
        SetResourceReference(BackgroundProperty, "BgDark");
        _root.Children.Add(new TextBlock { Text = Loc.T("Nastavenia"), FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        BuildAppearance();
        BuildSecurity();
        BuildData();
        BuildAccount();
        BuildAbout();
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(22, 18, 22, 18), Content = _root };
        Loaded += async (_, _) => await RefreshHelloAsync();
    }

    // ── Appearance ──────────────────────────────────────────────
    private void BuildAppearance()
    {
        var card = Card(Loc.T("VZHĽAD"));
        var theme = Combo(new[] { ("system", Loc.T("Systém")), ("dark", Loc.T("Tmavý")), ("light", Loc.T("Svetlý")) }, Theme.Mode,
            tag => Theme.SetMode(tag));
        var lang = Combo(Loc.Available.Select(a => (a.Code, a.Native)).ToArray(), Loc.Language,
            tag => { Loc.SetLanguage(tag); Toast(Loc.T("Zmena jazyka sa prejaví po reštarte appky.")); });
        card.Children.Add(Row(Loc.T("Motív"), theme));
        card.Children.Add(Row(Loc.T("Jazyk"), lang));
    }

    // ── Security ────────────────────────────────────────────────
    private void BuildSecurity()
    {
        var card = Card(Loc.T("BEZPEČNOSŤ"));
        var settings = App.Vault.Load().Settings;
        string lockTag = settings.AutoLockMinutes.ToString(), clipTag = settings.ClipboardClearSec.ToString();
        card.Children.Add(Row(Loc.T("Auto-lock"), Combo(new[] { ("1", Loc.T("Po 1 minúte")), ("5", Loc.T("Po 5 min")), ("10", Loc.T("Po 10 min")), ("30", Loc.T("Po 30 min")), ("0", Loc.T("Nikdy")) },
            lockTag, t => lockTag = t)));
        card.Children.Add(Row(Loc.T("Vymazanie schránky"), Combo(new[] { ("15", Loc.T("Za 15 sekúnd")), ("30", Loc.T("Za 30 sek")), ("60", Loc.T("Za 60 sek")), ("0", Loc.T("Nevymazávať")) },
            clipTag, t => clipTag = t)));
        card.Children.Add(Btn(Loc.T("Uložiť nastavenia"), "BtnPrimary", async () =>
        {
            var data = App.Vault.Load();
            data.Settings.AutoLockMinutes = int.Parse(lockTag);
            data.Settings.ClipboardClearSec = int.Parse(clipTag);
            await App.Vault.SaveAsync(data);
            App.Vault.ApplyAutoLockMinutes(data.Settings.AutoLockMinutes);
            Toast(Loc.T("Nastavenia uložené"));
        }));

        card.Children.Add(CustomUx.Muted(Loc.T("ZMENA HLAVNÉHO HESLA"), 16));
        _curPwd = new RevealPasswordBox { Height = 38, Margin = new Thickness(0, 0, 0, 6) };
        _newPwd = new RevealPasswordBox { Height = 38, Margin = new Thickness(0, 0, 0, 6) };
        _confPwd = new RevealPasswordBox { Height = 38, Margin = new Thickness(0, 0, 0, 6) };
        card.Children.Add(Row(Loc.T("Súčasné heslo"), _curPwd));
        card.Children.Add(Row(Loc.T("Nové heslo"), _newPwd));
        card.Children.Add(Row(Loc.T("Potvrdiť nové heslo"), _confPwd));
        card.Children.Add(Btn(Loc.T("Zmeniť heslo"), "BtnGhost", ChangePasswordAsync));

        card.Children.Add(CustomUx.Muted(Loc.T("WINDOWS HELLO"), 16));
        _helloHost = new StackPanel();
        card.Children.Add(_helloHost);
    }

    private async Task ChangePasswordAsync()
    {
        string cur = _curPwd.Password, next = _newPwd.Password;
        if (next.Length < 8) { Toast(Loc.T("Minimálne 8 znakov."), true); return; }
        if (next != _confPwd.Password) { Toast(Loc.T("Heslá sa nezhodujú."), true); return; }
        try
        {
            await Task.Run(() => App.Vault.ChangeMasterPassword(cur, next));
        }
        catch (WrongPasswordException) { Toast(Loc.T("Nesprávne heslo."), true); return; }
        _curPwd.Clear(); _newPwd.Clear(); _confPwd.Clear();
        // The stored Hello copy holds the old password: it is stored anew, or removed when that fails.
        var dir = App.Vault.VaultDirectory;
        if (HelloCredentialStore.Exists(dir))
        {
            try { if (!await HelloCredentialStore.SaveAsync(dir, next)) await HelloCredentialStore.RemoveAsync(dir); }
            catch { await HelloCredentialStore.RemoveAsync(dir); }
        }
        await RefreshHelloAsync();
        Toast(Loc.T("Heslo zmenené."));
    }

    private async Task RefreshHelloAsync()
    {
        _helloHost.Children.Clear();
        if (!await HelloKeyGuard.IsAvailableAsync())
        {
            _helloHost.Children.Add(Note(Loc.T("Windows Hello nie je na tomto počítači dostupné.")));
            return;
        }
        var dir = App.Vault.VaultDirectory;
        if (HelloCredentialStore.Exists(dir))
        {
            _helloHost.Children.Add(Note(Loc.T("Odomykanie cez Windows Hello je zapnuté.")));
            _helloHost.Children.Add(Btn(Loc.T("Vypnúť Windows Hello"), "BtnGhost", async () =>
            {
                await HelloCredentialStore.RemoveAsync(dir);
                await RefreshHelloAsync();
                Toast(Loc.T("Windows Hello vypnuté."));
            }));
        }
        else
        {
            _helloHost.Children.Add(Btn(Loc.T("Zapnúť Windows Hello"), "BtnGhost", async () =>
            {
                var pwd = App.Vault.SnapshotPasswordForBiometric();
                if (pwd == null) return;
                if (!await HelloCredentialStore.SaveAsync(dir, pwd)) { Toast(Loc.T("Odomknutie cez Windows Hello zlyhalo alebo bolo zrušené."), true); return; }
                await RefreshHelloAsync();
                Toast(Loc.T("Windows Hello zapnuté."));
            }));
        }
    }

    // ── Data ────────────────────────────────────────────────────
    private void BuildData()
    {
        var card = Card(Loc.T("DÁTA"));
        var row = new WrapPanel();
        row.Children.Add(Btn(Loc.T("📤 Exportovať CSV"), "BtnGhost", ExportCsvAsync));
        row.Children.Add(Btn(Loc.T("📥 Importovať CSV"), "BtnGhost", ImportCsvAsync));
        row.Children.Add(Btn(Loc.T("💾 Zálohovať vault"), "BtnGhost", BackupAsync));
        row.Children.Add(Btn(Loc.T("♻️ Obnoviť zo zálohy"), "BtnGhost", RestoreAsync));
        row.Children.Add(Btn(Loc.T("📂 Otvoriť iný vault…"), "BtnGhost", OpenOtherVault));
        card.Children.Add(row);
    }

    private async Task ExportCsvAsync()
    {
        if (!ThemedDialog.Confirm(Window.GetWindow(this),
                Loc.T("Exportovaný CSV súbor bude obsahovať heslá ako čitateľný text (nešifrované). Po použití ho bezpečne vymaž. Pokračovať?"),
                Loc.T("Áno"), Loc.T("Export"))) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = "passwords.csv", Filter = "CSV (*.csv)|*.csv" };
        if (dlg.ShowDialog() != true) return;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(CsvService.WriteRow("Title", "Username", "Password", "Url", "Notes", "TotpSecret"));
        foreach (var p in App.Vault.Load().Passwords)
            sb.AppendLine(CsvService.WriteRow(p.Title, p.Username, p.Password, p.Url, p.Notes, p.TotpSecret));
        await File.WriteAllTextAsync(dlg.FileName, sb.ToString());
        Toast(Loc.T("Exportované: {0}", Path.GetFileName(dlg.FileName)));
    }

    private async Task ImportCsvAsync()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CSV (*.csv)|*.csv|" + Loc.T("Všetky súbory (*.*)|*.*") };
        if (dlg.ShowDialog() != true) return;
        var rows = CsvService.Parse(await File.ReadAllTextAsync(dlg.FileName));
        var data = App.Vault.Load();
        var imported = 0;
        foreach (var row in rows)
        {
            // Header names of other tools' exports are accepted too; rows without a title are skipped.
            var title = CsvService.Field(row, "Title", "name", "Nazov", "Názov");
            if (string.IsNullOrWhiteSpace(title)) continue;
            var pwd = CsvService.Field(row, "Password", "login_password", "password");
            data.Passwords.Add(new PasswordEntry
            {
                Title = title,
                Username = CsvService.Field(row, "Username", "login_username", "username"),
                Password = pwd,
                Url = CsvService.Field(row, "Url", "login_uri", "url", "URL"),
                Notes = CsvService.Field(row, "Notes", "notes", "note"),
                TotpSecret = CsvService.Field(row, "TotpSecret", "login_totp", "totp"),
                Strength = CryptoService.AnalyzePassword(pwd).Strength,
            });
            imported++;
        }
        App.Vault.Log(data, "PasswordsImported", $"{imported}");
        await App.Vault.SaveAsync(data);
        (Window.GetWindow(this) as MainWindow)?.RefreshCustomSectionNav();
        Toast(Loc.T("Importovaných {0} záznamov", imported));
    }

    private async Task BackupAsync()
    {
        var options = new BackupOptionsWindow { Owner = Window.GetWindow(this) };
        if (options.ShowDialog() != true) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = $"BraroNor-Backup-{DateTime.Now:yyyy-MM-dd}.zip", Filter = "ZIP (*.zip)|*.zip" };
        if (dlg.ShowDialog() != true) return;
        await Task.Run(() => VaultBackupService.CreateBackup(App.Vault.VaultFilePath, App.Vault.FilesDirectory, dlg.FileName, options.IncludeFiles));
        Toast(Loc.T("Záloha uložená"));
    }

    private async Task RestoreAsync()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "ZIP (*.zip)|*.zip" };
        if (dlg.ShowDialog() != true) return;
        var info = VaultBackupService.Inspect(dlg.FileName);
        var filesInfo = info.IncludesFiles ? Loc.T("vrátane priložených súborov") : Loc.T("bez priložených súborov");
        if (!ThemedDialog.Confirm(Window.GetWindow(this),
                Loc.T("Záloha z {0} ({1}).\n\nToto prepíše aktuálny trezor. Predchádzajúci trezor sa premenuje na .replaced, nezmaže sa.", info.CreatedAtUtc.ToLocalTime(), filesInfo),
                Loc.T("Obnoviť"), Loc.T("Obnoviť zálohu?"))) return;
        // Locked first, so no session keeps using the data that is replaced.
        string vaultFile = App.Vault.VaultFilePath, filesDir = App.Vault.FilesDirectory;
        App.Vault.Lock();
        // The vault is locked either way, so a failed restore also goes back to the login window,
        // after its error.
        try { await Task.Run(() => VaultBackupService.RestoreBackup(dlg.FileName, vaultFile, filesDir)); }
        catch (Exception ex) { ThemedDialog.Info(Window.GetWindow(this), ErrorMessages.Friendly(ex, "Settings"), warn: true); }
        BackToLogin();
    }

    private Task OpenOtherVault()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "BraroNor vault (*.svp)|*.svp", CheckFileExists = false };
        if (dlg.ShowDialog() == true)
        {
            App.SwitchVault(dlg.FileName);
            BackToLogin();
        }
        return Task.CompletedTask;
    }

    private void BackToLogin()
    {
        new LoginWindow().Show();
        Window.GetWindow(this)?.Close();
    }

    // ── Account ─────────────────────────────────────────────────
    private void BuildAccount()
    {
        var card = Card(Loc.T("BUSINESS"));
        _accountHost = new StackPanel();
        card.Children.Add(_accountHost);
        RefreshAccount();
    }

    private void RefreshAccount()
    {
        _accountHost.Children.Clear();
        var lic = App.License;
        if (lic.AccessToken == null)
        {
            _accountHost.Children.Add(Note(Loc.T("Zdieľané tímové trezory, správa členov a prioritná podpora.")));
            _accountHost.Children.Add(Btn(Loc.T("Prihlásiť sa / vytvoriť účet"), "BtnPrimary", () =>
            {
                if (new BusinessAuthDialog { Owner = Window.GetWindow(this) }.ShowDialog() == true) RefreshAccount();
                return Task.CompletedTask;
            }));
            return;
        }
        var biz = lic.Current.IsBusinessActive;
        _accountHost.Children.Add(Note((lic.Current.AccountEmail ?? "") + " · " + (biz ? Loc.T("Plán: Business") : Loc.T("Plán: Free"))));
    }

    // ── About ───────────────────────────────────────────────────
    private void BuildAbout()
    {
        var card = Card(Loc.T("INFO"));
        card.Children.Add(Note(Loc.T("Verzia") + ": " + (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "")));
        card.Children.Add(Note(Loc.T("Kľúč") + ": " + Loc.T("Argon2id · 64 MB / 3 iter.")));
        card.Children.Add(Btn(Loc.T("Licencie tretích strán"), "BtnGhost", () =>
        {
            new ThirdPartyNoticesWindow { Owner = Window.GetWindow(this) }.ShowDialog();
            return Task.CompletedTask;
        }));
    }

    // ── building blocks ─────────────────────────────────────────
    private StackPanel Card(string title)
    {
        var body = new StackPanel();
        body.Children.Add(CustomUx.Muted(title, 0));
        var border = new Border { Margin = new Thickness(0, 10, 0, 0), Child = body };
        border.SetResourceReference(StyleProperty, "Card");
        _root.Children.Add(border);
        return body;
    }

    private static Grid Row(string label, FrameworkElement control)
    {
        var g = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(control, 1);
        g.Children.Add(control);
        return g;
    }

    private static TextBlock Note(string text)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextSec");
        return t;
    }

    private static ComboBox Combo((string Tag, string Label)[] items, string selected, Action<string> onChanged)
    {
        var c = new ComboBox { Height = 34, MaxWidth = 280, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 200 };
        foreach (var (tag, label) in items) c.Items.Add(new ComboBoxItem { Tag = tag, Content = label });
        c.SelectedItem = c.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == selected) ?? c.Items[0];
        c.SelectionChanged += (_, _) => { if (c.SelectedItem is ComboBoxItem i) onChanged((string)i.Tag); };
        return c;
    }

    /// <summary>A button whose work reports any failure as a friendly toast.</summary>
    private Button Btn(string text, string style, Func<Task> work)
    {
        var b = new Button { Content = text, Height = 34, Margin = new Thickness(0, 6, 8, 0), HorizontalAlignment = HorizontalAlignment.Left };
        b.SetResourceReference(StyleProperty, style);
        b.Click += async (_, _) =>
        {
            try { await work(); }
            catch (Exception ex) { Toast(ErrorMessages.Friendly(ex, "Settings"), true); }
        };
        return b;
    }

    private void Toast(string m, bool err = false) => (Window.GetWindow(this) as MainWindow)?.Toast(m, err);
}
