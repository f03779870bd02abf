using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using SecureVault.WPF.Controls;
using SecureVault.WPF.Converters;
using SecureVault.WPF.Services;
using SecureVault.WPF.Views;

namespace SecureVault.WPF.Pages;

/// <summary>
/// Editor of one item of a custom section (null = a new one): title, the section's fields by type,
/// tags, notes and favourite. Values are kept under the field id's "N" form.
/// </summary>
public class CustomItemEditor : UserControl
{
    private readonly CustomSection _section;
    private readonly CustomItem? _item;
    private readonly CustomSectionPage _host;
    private readonly List<(CustomFieldDef Def, Func<string> Get)> _fields = new();
    private readonly List<Action> _ticks = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private PlaceholderTextBox _title = null!, _tags = null!, _notes = null!;
    private CheckBox _fav = null!;

    public CustomItemEditor(CustomSection section, CustomItem? item, CustomSectionPage host)
    {
        _section = section;
        _item = item;
        _host = host;
        Background = Brushes.Transparent;
        BuildUI();
        // Live TOTP codes tick only while the editor is on screen.
        _timer.Tick += (_, _) => _ticks.ForEach(t => t());
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }

    private void BuildUI()
    {
        var sp = new StackPanel { Margin = new Thickness(4) };
        void L(string label, UIElement el) { sp.Children.Add(CustomUx.Muted(label)); sp.Children.Add(el); sp.Children.Add(new Border { Height = 10 }); }

        _title = new PlaceholderTextBox { PlaceholderText = Loc.T("Názov"), Height = 40, VerticalContentAlignment = VerticalAlignment.Center, Text = _item?.Title ?? "" };
        L(Loc.T("NÁZOV") + " *", _title);
        foreach (var def in _section.Fields)
        {
            var initial = _item != null && _item.Values.TryGetValue(def.Id.ToString("N"), out var v) ? v : "";
            var (control, get) = BuildField(def, initial);
            _fields.Add((def, get));
            L(def.Required ? def.Label.ToUpperInvariant() + " *" : def.Label.ToUpperInvariant(), control);
        }
        _tags = new PlaceholderTextBox { PlaceholderText = Loc.T("tagy oddelené čiarkou"), Height = 40, VerticalContentAlignment = VerticalAlignment.Center,
            Text = _item == null ? "" : string.Join(", ", _item.Tags) };
        L(Loc.T("TAGY"), _tags);
        _notes = CustomUx.AutoGrowBox(Loc.T("Poznámky…"));
        _notes.Text = _item?.Notes ?? "";
        L(Loc.T("POZNÁMKY"), _notes);
        _fav = new CheckBox { Content = Loc.T("★ Obľúbené"), IsChecked = _item?.IsFavourite == true };
        sp.Children.Add(_fav);

        var btns = CustomUx.EditorButtons(_item == null, OnSave, OnDelete, _host.ShowEmpty);
        sp.Children.Add(btns);
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(16, 14, 10, 14), Content = sp };
    }

    private (UIElement Control, Func<string> Get) BuildField(CustomFieldDef def, string initial)
    {
        switch (def.Type)
        {
            case CustomFieldType.Secret:
            {
                var (block, get, _) = SecretBlock(def.Label, initial);
                return (block, get);
            }
            case CustomFieldType.Login:
            {
                var (user0, pw0) = LoginValue.Parse(initial);
                var user = Box(Loc.T("Používateľ / prihlasovacie meno"), user0);
                var (block, getPw, _) = SecretBlock(def.Label, pw0);
                var col = new StackPanel();
                col.Children.Add(CustomUx.RowOf(user, CopyBtn(() => user.Text, Loc.T("Kopírovať meno – {0}", def.Label), Loc.T("Meno skopírované"))));
                block.Margin = new Thickness(0, 6, 0, 0);
                col.Children.Add(block);
                return (col, () => LoginValue.Pack(user.Text.Trim(), getPw()));
            }
            case CustomFieldType.Multiline:
            {
                var box = CustomUx.AutoGrowBox(def.Label);
                box.Text = initial;
                return (box, () => box.Text);
            }
            case CustomFieldType.Url:
            {
                var box = Box("https://…", initial);
                var open = CustomUx.Ico("↗", Loc.T("Otvoriť odkaz"));
                open.Click += (_, _) => CustomUx.OpenUrl(box.Text);
                return (CustomUx.RowOf(box, open, CopyBtn(() => box.Text, Loc.T("Kopírovať {0}", def.Label))), () => box.Text);
            }
            case CustomFieldType.Email:
            case CustomFieldType.Phone:
            case CustomFieldType.Text:
            {
                var box = Box(def.Label, initial);
                return (CustomUx.RowOf(box, CopyBtn(() => box.Text, Loc.T("Kopírovať {0}", def.Label))), () => box.Text);
            }
            case CustomFieldType.Date:
            {
                var box = Box("DD.MM.RRRR", initial);
                return (box, () => box.Text);
            }
            case CustomFieldType.Choice:
            {
                // Index 0 is "—", no choice; option i sits at index i+1.
                var combo = new ComboBox { Height = 40, VerticalContentAlignment = VerticalAlignment.Center };
                combo.Items.Add("—");
                foreach (var o in def.Options) combo.Items.Add(o);
                combo.SelectedIndex = def.Options.IndexOf(initial) + 1;
                return (combo, () => combo.SelectedIndex <= 0 ? "" : def.Options[combo.SelectedIndex - 1]);
            }
            case CustomFieldType.Totp:
            {
                var box = Box(Loc.T("TOTP Base32 kľúč"), initial);
                box.SetResourceReference(FontFamilyProperty, "FontMono");
                var live = new TextBlock { FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 0) };
                live.SetResourceReference(TextBlock.ForegroundProperty, "Blue");
                void Refresh()
                {
                    live.Visibility = string.IsNullOrWhiteSpace(box.Text) ? Visibility.Collapsed : Visibility.Visible;
                    if (live.Visibility == Visibility.Visible) { var (c, s) = TotpService.GetCode(box.Text); live.Text = $"🔢  {c}  ({s}s)"; }
                }
                box.TextChanged += (_, _) => Refresh();
                Refresh();
                _ticks.Add(Refresh);
                var copy = CustomUx.Ico("📋", Loc.T("Kopírovať {0}", def.Label));
                copy.Click += (_, _) =>
                {
                    if (string.IsNullOrWhiteSpace(box.Text)) return;
                    var (c, s) = TotpService.GetCode(box.Text);
                    ClipboardGuard.Copy(c, CustomUx.ClipboardClearSec);
                    _host.Toast($"TOTP {c} ({s}s)");
                };
                var col = new StackPanel();
                col.Children.Add(CustomUx.RowOf(box, copy));
                col.Children.Add(live);
                return (col, () => box.Text);
            }
            case CustomFieldType.Attachment:
                return AttachmentField(initial);
            default:   // Number
            {
                var box = Box(def.Label, initial);
                return (box, () => box.Text);
            }
        }
    }

    /// <summary>Masked password with reveal, generator, copy and strength.</summary>
    private (FrameworkElement Block, Func<string> Get, Action<string> Set) SecretBlock(string label, string initial)
    {
        var pwd = new RevealPasswordBox { Height = 40, Password = initial };
        var strength = new TextBlock { FontSize = 11, Margin = new Thickness(0, 6, 0, 0) };
        void Update()
        {
            var (s, _, l) = CryptoService.AnalyzePassword(pwd.Password);
            strength.Text = Loc.T(l);
            strength.Foreground = (Brush)new StrengthToColor().Convert(s, typeof(Brush), null!, System.Globalization.CultureInfo.CurrentCulture);
        }
        pwd.Pwd.PasswordChanged += (_, _) => Update();
        pwd.Show.TextChanged += (_, _) => Update();
        Update();
        var gen = CustomUx.Ico("🎲", Loc.T("Vygenerovať heslo"));
        gen.Click += (_, _) =>
        {
            var g = CryptoService.GeneratePassword(20, true, true, true);
            pwd.Password = g;
            ClipboardGuard.Copy(g, CustomUx.ClipboardClearSec);
            _host.Toast(Loc.T("Vygenerované + skopírované"));
        };
        var col = new StackPanel();
        col.Children.Add(CustomUx.RowOf(pwd, gen, CopyBtn(() => pwd.Password, Loc.T("Kopírovať heslo – {0}", label), Loc.T("Heslo skopírované"))));
        col.Children.Add(strength);
        return (col, () => pwd.Password, v => pwd.Password = v);
    }

    /// <summary>The field holds a vault file's id: add (encrypt into the vault), preview, export, remove.</summary>
    private (UIElement Control, Func<string> Get) AttachmentField(string initial)
    {
        var host = new ContentControl();
        var cur = initial;
        void Refresh()
        {
            var fe = Guid.TryParseExact(cur, "N", out var gid) ? App.Vault.Load().Files.FirstOrDefault(f => f.Id == gid) : null;
            if (fe == null)
            {
                var add = new Button { Content = Loc.T("＋  Pridať súbor / obrázok"), Height = 38, HorizontalAlignment = HorizontalAlignment.Left };
                add.SetResourceReference(StyleProperty, "BtnGhost");
                add.Click += async (_, _) =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog { Filter = Loc.T("Všetky súbory (*.*)|*.*") };
                    if (dlg.ShowDialog() != true) return;
                    try { cur = (await CustomItemOps.AddFileAsync(dlg.FileName)).Id.ToString("N"); Refresh(); }
                    catch (Exception ex) { _host.Toast(ErrorMessages.Friendly(ex, "FileAdd"), true); }
                };
                host.Content = add;
                return;
            }
            var name = new TextBlock { Text = $"📎  {fe.OriginalName}", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            var preview = CustomUx.Ico("👁", Loc.T("Náhľad"));
            preview.Click += async (_, _) => await Preview(fe);
            var export = CustomUx.Ico("⤓", Loc.T("Exportovať"));
            export.Click += async (_, _) =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog { FileName = fe.OriginalName };
                if (dlg.ShowDialog() != true) return;
                try
                {
                    await Task.Run(() => App.Vault.DecryptFromVault(Path.Combine(App.Vault.FilesDirectory, fe.StoredName), dlg.FileName));
                    _host.Toast(Loc.T("Exportované: {0}", fe.OriginalName));
                }
                catch (Exception ex) { _host.Toast(ErrorMessages.Friendly(ex, "FileExport"), true); }
            };
            var remove = CustomUx.Ico("🗑", Loc.T("Odstrániť súbor"));
            remove.Click += async (_, _) =>
            {
                if (!ThemedDialog.Confirm(Window.GetWindow(this), Loc.T("Zmazať súbor „{0}“? Nedá sa vrátiť späť.", fe.OriginalName), Loc.T("Zmazať"), null, true)) return;
                await CustomItemOps.RemoveFileAsync(fe.Id);
                cur = "";
                Refresh();
            };
            host.Content = CustomUx.RowOf(name, preview, export, remove);
        }
        Refresh();
        return (host, () => cur);
    }

    private async Task Preview(FileEntry fe)
    {
        var ext = Path.GetExtension(fe.OriginalName).ToLowerInvariant();
        if (!FilePreviewWindow.ImageExtensions.Contains(ext) && !FilePreviewWindow.TextExtensions.Contains(ext))
        {
            _host.Toast(Loc.T("Náhľad nie je pre tento typ súboru podporovaný — použi Exportovať."), true);
            return;
        }
        try
        {
            var bytes = await Task.Run(() => App.Vault.DecryptFromVaultToBytes(Path.Combine(App.Vault.FilesDirectory, fe.StoredName)));
            new FilePreviewWindow(fe.OriginalName, bytes) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        catch (Exception ex) { _host.Toast(ErrorMessages.Friendly(ex, "FilePreview"), true); }
    }

    private async void OnSave(object s, RoutedEventArgs e)
    {
        var title = _title.Text.Trim();
        if (title.Length == 0) { _host.Toast(Loc.T("Zadaj názov."), true); return; }
        var values = new Dictionary<string, string>();
        foreach (var (def, get) in _fields)
        {
            var v = get().Trim();
            if (def.Required && v.Length == 0) { _host.Toast(Loc.T("Vyplň povinné pole: {0}", def.Label), true); return; }
            if (v.Length > 0) values[def.Id.ToString("N")] = v;
        }
        var tags = _tags.Text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.ToLowerInvariant()).Distinct().ToList();
        var id = await CustomItemOps.SaveItemAsync(_section.Id, _item?.Id, title, _notes.Text.Trim(), tags, _fav.IsChecked == true, values);
        _host.OnItemSaved(id);
    }

    private async void OnDelete(object s, RoutedEventArgs e)
    {
        if (_item == null) return;
        if (!ThemedDialog.Confirm(Window.GetWindow(this), Loc.T("Zmazať položku „{0}“? Nedá sa vrátiť späť.", _item.Title), Loc.T("Zmazať"), null, true)) return;
        await CustomItemOps.DeleteItemAsync(_item.Id);
        _host.OnItemDeleted();
    }

    private static PlaceholderTextBox Box(string placeholder, string text) =>
        new() { PlaceholderText = placeholder, Text = text, Height = 40, VerticalContentAlignment = VerticalAlignment.Center };

    private Button CopyBtn(Func<string> value, string tip, string? done = null)
    {
        var b = CustomUx.Ico("📋", tip);
        b.Click += (_, _) =>
        {
            var v = value();
            if (string.IsNullOrEmpty(v)) return;
            ClipboardGuard.Copy(v, CustomUx.ClipboardClearSec);
            _host.Toast(done ?? Loc.T("Skopírované"));
        };
        return b;
    }
}
