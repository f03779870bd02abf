using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using SecureVault.WPF.Controls;
using SecureVault.WPF.Converters;
using SecureVault.WPF.Services;

namespace SecureVault.WPF.Pages;

/// <summary>Editor of one saved login (null = a new one), hosted by PasswordsPage.</summary>
public class PasswordDetailView : UserControl
{
    private readonly PasswordEntry? _entry;
    private readonly PasswordsPage _host;
    private PlaceholderTextBox _title = null!, _user = null!, _url = null!, _totp = null!, _notes = null!;
    private RevealPasswordBox _pwd = null!;
    private TextBlock _strength = null!, _totpLive = null!;
    private CheckBox _fav = null!;
    private readonly DispatcherTimer _totpTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    public PasswordDetailView(PasswordEntry? entry, PasswordsPage host)
    {
        _entry = entry;
        _host = host;
        Background = Brushes.Transparent;
        BuildUI();
        if (entry != null) Fill(entry);
        UpdateStrength();
        UpdateTotp();
        // The live code ticks only while the editor is on screen.
        _totpTimer.Tick += (_, _) => UpdateTotp();
        Loaded += (_, _) => _totpTimer.Start();
        Unloaded += (_, _) => _totpTimer.Stop();
    }

    private void BuildUI()
    {
        _title = MkTb(Loc.T("Názov / Služba"));
        _user = MkTb(Loc.T("Používateľ / Email"));
        _url = MkTb("URL (https://...)");
        _totp = MkTb(Loc.T("TOTP Base32 kľúč"));
        _totp.SetResourceReference(FontFamilyProperty, "FontMono");
        _totp.TextChanged += (_, _) => UpdateTotp();
        _notes = CustomUx.AutoGrowBox(Loc.T("Poznámky…"));
        _pwd = new RevealPasswordBox { Height = 40 };
        _pwd.Pwd.PasswordChanged += (_, _) => UpdateStrength();
        _pwd.Show.TextChanged += (_, _) => UpdateStrength();
        _strength = new TextBlock { FontSize = 11, Margin = new Thickness(0, 6, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _totpLive = new TextBlock { FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 0) };
        _totpLive.SetResourceReference(TextBlock.ForegroundProperty, "Blue");
        _fav = new CheckBox { Content = Loc.T("★ Obľúbené"), Margin = new Thickness(0, 4, 0, 0) };

        var copyUser = CustomUx.Ico("📋", Loc.T("Kopírovať používateľské meno"));
        copyUser.Click += (_, _) => Copy(_user.Text, Loc.T("Skopírované"));
        var gen = CustomUx.Ico("🎲", Loc.T("Vygenerovať heslo"));
        gen.Click += (_, _) =>
        {
            var g = CryptoService.GeneratePassword(20, true, true, true);
            _pwd.Password = g;
            Copy(g, Loc.T("Vygenerované + skopírované"));
        };
        var copyPwd = CustomUx.Ico("📋", Loc.T("Kopírovať heslo"));
        copyPwd.Click += (_, _) => Copy(_pwd.Password, Loc.T("Heslo skopírované"));
        var openUrl = CustomUx.Ico("🌐", Loc.T("Otvoriť v prehliadači"));
        openUrl.Click += (_, _) => CustomUx.OpenUrl(_url.Text);
        var copyTotp = CustomUx.Ico("📋", Loc.T("Kopírovať TOTP kód"));
        copyTotp.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(_totp.Text)) return;
            var (c, s) = TotpService.GetCode(_totp.Text);
            Copy(c, Loc.T("{0} (platný {1}s)", c, s));
        };
        var breach = new Button { Content = Loc.T("🔍 Skontrolovať prelomenie"), FontSize = 11, Padding = new Thickness(8, 2, 8, 2) };
        breach.SetResourceReference(StyleProperty, "BtnGhost");
        breach.Click += OnCheckBreach;

        var btns = CustomUx.EditorButtons(_entry == null, OnSave, OnDelete, _host.ShowEmpty);

        var sp = new StackPanel { Margin = new Thickness(4) };
        void L(string label, UIElement el) { sp.Children.Add(CustomUx.Muted(label)); sp.Children.Add(el); sp.Children.Add(new Border { Height = 10 }); }
        L(Loc.T("NÁZOV / SLUŽBA"), _title);
        L(Loc.T("POUŽÍVATEĽ / EMAIL"), CustomUx.RowOf(_user, copyUser));
        L(Loc.T("HESLO"), CustomUx.RowOf(_pwd, gen, copyPwd));
        sp.Children.Add(CustomUx.RowOf(_strength, breach));
        sp.Children.Add(new Border { Height = 10 });
        L("URL", CustomUx.RowOf(_url, openUrl));
        L(Loc.T("TOTP 2FA (BASE32)"), CustomUx.RowOf(_totp, copyTotp));
        sp.Children.Add(_totpLive);
        sp.Children.Add(new Border { Height = 10 });
        L(Loc.T("POZNÁMKY"), _notes);
        sp.Children.Add(_fav);
        sp.Children.Add(btns);
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(16, 14, 10, 14), Content = sp };
    }

    private void Fill(PasswordEntry p)
    {
        _title.Text = p.Title; _user.Text = p.Username; _pwd.Password = p.Password; _url.Text = p.Url;
        _totp.Text = p.TotpSecret; _notes.Text = p.Notes; _fav.IsChecked = p.IsFavourite;
    }

    private void UpdateStrength()
    {
        var (s, _, label) = CryptoService.AnalyzePassword(_pwd.Password);
        _strength.Text = Loc.T(label);
        _strength.Foreground = (Brush)new StrengthToColor().Convert(s, typeof(Brush), null!, System.Globalization.CultureInfo.CurrentCulture);
    }

    private void UpdateTotp()
    {
        if (string.IsNullOrWhiteSpace(_totp.Text)) { _totpLive.Visibility = Visibility.Collapsed; return; }
        var (c, s) = TotpService.GetCode(_totp.Text);
        _totpLive.Text = $"🔢  {c}  ({s}s)";
        _totpLive.Visibility = Visibility.Visible;
    }

    private void Copy(string? value, string done)
    {
        if (string.IsNullOrEmpty(value)) return;
        ClipboardGuard.Copy(value, CustomUx.ClipboardClearSec);
        Toast(done);
    }

    private async void OnCheckBreach(object s, RoutedEventArgs e)
    {
        var pwd = _pwd.Password;
        if (string.IsNullOrEmpty(pwd)) { Toast(Loc.T("Najprv zadaj heslo."), true); return; }
        // Nothing is sent unless the user agrees.
        if (!ThemedDialog.Confirm(Window.GetWindow(this),
                Loc.T("Odošle sa len bezpečnostný odtlačok hesla (prvých 5 znakov SHA1 hashu, nie samotné heslo) na haveibeenpwned.com. Pokračovať?"),
                Loc.T("Áno"), Loc.T("Kontrola prelomenia"), danger: false)) return;
        try
        {
            var count = await BreachCheckService.CheckAsync(pwd);
            if (count > 0)
                ThemedDialog.Info(Window.GetWindow(this), Loc.T("⚠ Toto heslo sa našlo {0:N0}-krát v známych únikoch dát. Odporúčame ho zmeniť.", count), Loc.T("Kontrola prelomenia"), warn: true);
            else if (count == 0)
                ThemedDialog.Info(Window.GetWindow(this), Loc.T("✓ Heslo sa nenašlo v žiadnom známom úniku dát."), Loc.T("Kontrola prelomenia"));
            else
                ThemedDialog.Info(Window.GetWindow(this), Loc.T("Počet výskytov sa nedá prečítať."), Loc.T("Kontrola prelomenia"), warn: true);
        }
        catch (Exception ex)
        {
            ThemedDialog.Info(Window.GetWindow(this), ErrorMessages.Friendly(ex, "BreachCheck"), Loc.T("Kontrola prelomenia"), warn: true);
        }
    }

    private async void OnSave(object s, RoutedEventArgs e)
    {
        var title = _title.Text.Trim();
        if (string.IsNullOrWhiteSpace(title)) { Toast(Loc.T("Zadaj názov."), true); return; }
        var pwd = _pwd.Password;
        var data = App.Vault.Load();
        Guid savedId;
        if (_entry == null)
        {
            var p = new PasswordEntry();
            Apply(p, title, pwd);
            data.Passwords.Add(p);
            savedId = p.Id;
            App.Vault.Log(data, "PasswordCreated", title);
        }
        else
        {
            savedId = _entry.Id;
            var p = data.Passwords.FirstOrDefault(x => x.Id == _entry.Id);
            if (p != null)
            {
                // The old password is kept when it changes.
                if (p.Password != pwd) p.History.Add(new PasswordHistoryEntry { Password = p.Password });
                Apply(p, title, pwd);
                p.UpdatedAt = DateTime.UtcNow;
                App.Vault.Log(data, "PasswordUpdated", title);
            }
        }
        await App.Vault.SaveAsync(data);
        _host.OnDetailSaved(savedId);
    }

    private void Apply(PasswordEntry p, string title, string pwd)
    {
        p.Title = title; p.Username = _user.Text.Trim(); p.Password = pwd; p.Url = _url.Text.Trim();
        p.TotpSecret = _totp.Text.Trim(); p.Notes = _notes.Text.Trim(); p.IsFavourite = _fav.IsChecked == true;
        p.Strength = CryptoService.AnalyzePassword(pwd).Strength;
    }

    private async void OnDelete(object s, RoutedEventArgs e)
    {
        if (_entry == null) return;
        if (!ThemedDialog.Confirm(Window.GetWindow(this), Loc.T("Zmazať '{0}'?", _entry.Title), Loc.T("Zmazať"), null, true)) return;
        var data = App.Vault.Load();
        data.Passwords.RemoveAll(p => p.Id == _entry.Id);
        data.Deletions.Add(new DeletionRecord { EntryId = _entry.Id });
        App.Vault.Log(data, "PasswordDeleted", _entry.Title);
        await App.Vault.SaveAsync(data);
        _host.OnDetailDeleted();
    }

    private static PlaceholderTextBox MkTb(string ph) => new() { Height = 40, PlaceholderText = ph, VerticalContentAlignment = VerticalAlignment.Center };
    private void Toast(string m, bool err = false) { if (Window.GetWindow(this) is Views.MainWindow mw) mw.Toast(m, err); }
}
