/*
 * Shows and edits one item of a user-defined section. The section's field definitions, loaded
 * fresh from the vault, decide which input controls are built, and each control is registered in
 * _fields with a getter and a setter. OnSave reads every getter, checks required fields, and
 * writes a new or updated CustomItem back through App.Vault, keeping a capped history of earlier
 * versions. Picked files are encrypted into the vault directory straight away, either as item
 * attachments or as the value of an Attachment field. A once-a-second background loop, started
 * after Build, refreshes each TOTP field's live code and is cancelled when the page disappears,
 * saves or deletes.
 */
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using SecureVault.MAUI.Services;

namespace SecureVault.MAUI.Pages;

/// <summary>Detail položky vlastnej sekcie — načíta názov a kľúče polí z definície sekcie.</summary>
public class CustomItemDetailPage : ContentPage
{
    /// <summary>
    /// Id of the owning section; the definition is looked up again through Section on each use
    /// instead of being cached.
    /// </summary>
    private readonly Guid _sectionId;
    /// <summary>
    /// Null means the page creates a new item; this decides the toolbar, the attachment area, the
    /// history section and the branch OnSave takes.
    /// </summary>
    private readonly CustomItem? _item;
    private Entry _title = null!;
    private Entry _tags = null!;
    private Editor _notes = null!;
    /// <summary>
    /// Favourite state exists only on the page until OnSave copies it into the item.
    /// </summary>
    private bool _favourite;
    private ToolbarItem _favTb = null!;
    private VerticalStackLayout _attachHost = null!;
    private VerticalStackLayout _historyHost = null!;
    /// <summary>
    /// Wraps the history header, the clear button and _historyHost, so OnClearHistory can hide all
    /// of them at once.
    /// </summary>
    private View _historySection = null!;
    // aktuálny obsah každého poľa — (definícia, čítaj-zo-controlu, nastav-control)
    private readonly List<(CustomFieldDef Def, Func<string> Get, Action<string> Set)> _fields = new();
    /// <summary>
    /// Each TOTP key entry paired with the label that shows its current code; StartTotp's loop
    /// walks this list.
    /// </summary>
    private readonly List<(Entry Tb, Label Live)> _totps = new();
    /// <summary>
    /// Present only while a ticker has been started; a cancelled source tells OnAppearing to start
    /// a fresh one.
    /// </summary>
    private CancellationTokenSource? _totpCts;

    public CustomItemDetailPage(Guid sectionId, CustomItem? item)
    {
        _sectionId = sectionId;
        _item = item;
        BackgroundColor = Theme.BgDark;
        // A new item shows a placeholder title; an existing one shows its stored title.
        Title = item?.Title ?? Loc.T("Nová položka");
        _favourite = item?.IsFavourite ?? false;
        _favTb = new ToolbarItem { Text = _favourite ? "★" : "☆" };
        // Toggling changes only the field and the star glyph; nothing reaches the vault until
        // OnSave.
        _favTb.Clicked += (_,_) => { _favourite = !_favourite; _favTb.Text = _favourite ? "★" : "☆"; };
        ToolbarItems.Add(_favTb);
        ToolbarItems.Add(new ToolbarItem(Loc.T("Uložiť"), null, OnSave));
        // Delete is offered only for an item that already exists.
        if (item != null) ToolbarItems.Add(new ToolbarItem("🗑", null, OnDelete));
        // Build must run before StartTotp, because StartTotp returns at once when Build has not
        // filled _totps.
        Build();
        StartTotp();
    }

    /// <summary>
    /// Loads the vault on every read, so a section removed elsewhere shows up as null here and in
    /// OnSave.
    /// </summary>
    private CustomSection? Section => App.Vault.Load().CustomSections.FirstOrDefault(s => s.Id == _sectionId);

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stops the TOTP loop; the null check covers pages that have no TOTP fields and so never
        // created a source.
        _totpCts?.Cancel();
    }

    // A page pushed over this one (the attachment preview) stops the ticker; coming back starts it again.
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Restarts only after an earlier cancel; on first appearance the constructor has already
        // started the ticker, so no second loop begins.
        if (_totpCts?.IsCancellationRequested == true) StartTotp();
    }

    private void Build()
    {
        var sec = Section;
        // With the section gone, the page pops itself once it has been navigated to and leaves
        // Content unset. The field lists stay empty and OnSave returns early because Section is
        // null.
        if (sec == null) { NavigatedTo += async (_, _) => await Navigation.PopAsync(); return; }
        var col = new VerticalStackLayout { Padding = new Thickness(16, 12), Spacing = 0 };
        // Local helper that adds a caption, the control and a 10-unit transparent spacer, so every
        // block is spaced the same.
        void A(string label, View v) { col.Children.Add(CsUx.Lbl(label)); col.Children.Add(v);
            col.Children.Add(new BoxView { HeightRequest = 10, Color = Colors.Transparent }); }

        col.Children.Add(new Label { Text = $"{sec.Icon}  {sec.Name}", FontSize = 13, FontFamily = "InterSemiBold",
            TextColor = Theme.TextSec, Margin = new Thickness(0, 0, 0, 10) });
        _title = CsUx.MkE(Loc.T("Názov položky…"));
        _title.Text = _item?.Title;
        A(Loc.T("NÁZOV"), CsUx.Wrap(_title));      // názov = vždy prvý riadok

        foreach (var def in sec.Fields)
        {
            // Field values are keyed by the definition Id in 32-digit hex without hyphens; a new
            // item or a missing key starts the control empty.
            var val = _item?.Values.TryGetValue(def.Id.ToString("N"), out var v) == true ? v : "";
            var (ctl, get, set) = BuildFieldControl(def, val);
            // Order in _fields follows sec.Fields, which sets the order of required-field prompts
            // in OnSave and of setters in RestoreSnapshot.
            _fields.Add((def, get, set));
            A(FieldLabelText(def), ctl);
        }

        _tags = CsUx.MkE(Loc.T("tag1, tag2, …"));
        // Tags are shown as one comma-separated string; OnSave splits them again.
        _tags.Text = _item != null ? string.Join(", ", _item.Tags) : "";
        A(Loc.T("TAGY"), CsUx.Wrap(_tags));

        _notes = new Editor { Placeholder = Loc.T("Poznámky…"), Text = _item?.Notes, AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 90, BackgroundColor = Colors.Transparent, TextColor = Theme.TextPri, PlaceholderColor = Theme.TextMuted };
        A(Loc.T("POZNÁMKY"), CsUx.Wrap(_notes));

        col.Children.Add(CsUx.Lbl(Loc.T("PRÍLOHY")));
        col.Children.Add(_attachHost = new VerticalStackLayout { Spacing = 6, Margin = new Thickness(0, 0, 0, 12) });
        // Needs _attachHost to be assigned on the previous line.
        RefreshAttachments();

        _historyHost = new VerticalStackLayout { Spacing = 4 };
        var clearHistory = new Button { Text = Loc.T("Vymazať históriu"), FontSize = 10, BackgroundColor = Theme.BgElevated, TextColor = Theme.Red, CornerRadius = 8, HeightRequest = 28, Padding = new Thickness(8, 0), HorizontalOptions = LayoutOptions.End };
        clearHistory.Clicked += OnClearHistory;
        col.Children.Add(_historySection = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                CsUx.Lbl(Loc.T("HISTÓRIA ZMIEN")),
                clearHistory,
                _historyHost,
            },
            IsVisible = (_item?.History.Count ?? 0) > 0
        });
        RefreshHistory();

        Content = new ScrollView { Content = col };
    }

    /// <summary>
    /// Returns the view to place in the form and a getter/setter pair over the control's current
    /// text. Every branch returns a getter that never gives null, with an empty string standing for
    /// "no value".
    /// </summary>
    private (View Control, Func<string> Get, Action<string> Set) BuildFieldControl(CustomFieldDef def, string initial)
    {
        switch (def.Type)
        {
            case CustomFieldType.Secret:
                // A Secret field is the password block on its own, with its getter and setter
                // passed through unchanged.
                return BuildSecretBlock(def.Label, initial);
            case CustomFieldType.Login:
            {
                // používateľské meno + heslo v jednom poli
                var (user0, pw0) = LoginValue.Parse(initial);
                var userEntry = CsUx.MkE(Loc.T("Používateľ / prihlasovacie meno"));
                userEntry.Text = user0;
                var copyUser = CsUx.IcoBtn("📋", Loc.T("Kopírovať meno – {0}", def.Label));
                copyUser.Clicked += async (_, _) =>
                {
                    if (!string.IsNullOrEmpty(userEntry.Text)) { await Clipboard.Default.SetTextAsync(userEntry.Text); await Toasty.Show(Loc.T("Meno skopírované")); }
                };
                // rp and wp read and write the password box inside the secret block.
                var (secretBlock, rp, wp) = BuildSecretBlock(def.Label, pw0);
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                    ColumnSpacing = 6
                };
                row.Add(CsUx.Wrap(userEntry), 0, 0);
                row.Add(copyUser, 1, 0);
                var col = new VerticalStackLayout { Spacing = 6, Children = { row, secretBlock } };
                return (col,
                    () => LoginValue.Pack(userEntry.Text?.Trim() ?? "", rp()),
                    val => { var (u, p) = LoginValue.Parse(val); userEntry.Text = u; wp(p); });
            }
            case CustomFieldType.Text:
            {
                var ed = new Editor { Text = initial, Placeholder = Loc.T("Píš voľne – pole sa rozširuje nadol"),
                    Keyboard = Keyboard.Plain, AutoSize = EditorAutoSizeOption.TextChanges, MinimumHeightRequest = 90,
                    BackgroundColor = Colors.Transparent, TextColor = Theme.TextPri, PlaceholderColor = Theme.TextMuted };
                return (CsUx.Wrap(ed), () => ed.Text ?? "", v => ed.Text = v);
            }
            case CustomFieldType.Attachment:
                return BuildAttachmentField(def, initial);
            case CustomFieldType.Choice:
            {
                // Slot 0 is the "—" placeholder, so option i sits at picker index i + 1.
                var pk = new Picker { BackgroundColor = Colors.Transparent, TextColor = Theme.TextPri, Title = def.Label };
                pk.Items.Add("—");
                foreach (var o in def.Options) pk.Items.Add(o);
                pk.SelectedIndex = 0;
                // Example: options ["A","B"] and initial "B" give IndexOf 1 and SelectedIndex 2; a
                // value no longer among the options keeps the placeholder, so the getter returns
                // "".
                if (!string.IsNullOrEmpty(initial))
                {
                    var idx = def.Options.IndexOf(initial);
                    if (idx >= 0) pk.SelectedIndex = idx + 1;
                }
                // Index 0, or -1 when nothing is selected, reads as an empty value; otherwise one
                // is subtracted to undo the placeholder offset.
                return (CsUx.Wrap(pk), () => pk.SelectedIndex <= 0 ? "" : def.Options[pk.SelectedIndex - 1],
                    v => { var idx = def.Options.IndexOf(v ?? ""); pk.SelectedIndex = idx >= 0 ? idx + 1 : 0; });
            }
            case CustomFieldType.TotpKey:
            {
                var tb = new Entry { Text = initial, Placeholder = Loc.T("TOTP Base32 kľúč"), Keyboard = Keyboard.Plain,
                    FontFamily = "Monospace", BackgroundColor = Colors.Transparent, TextColor = Theme.TextPri,
                    PlaceholderColor = Theme.TextMuted, HeightRequest = 48 };
                var live = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = Theme.Blue,
                    HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 4, 0, 0) };
                // Shows the code and the seconds value returned by TotpService.GetCode; a blank
                // key clears the label and calls nothing.
                void Refresh()
                {
                    if (string.IsNullOrWhiteSpace(tb.Text)) { live.Text = ""; return; }
                    var (code, secs) = TotpService.GetCode(tb.Text);
                    live.Text = $"🔢  {code}  ({secs}s)";
                }
                var copy = CsUx.IcoBtn("📋", Loc.T("Kopírovať {0}", def.Label));
                copy.Clicked += async (_, _) =>
                {
                    if (string.IsNullOrWhiteSpace(tb.Text)) return;
                    var (c, s) = TotpService.GetCode(tb.Text);
                    // Computes a fresh code at click time instead of reading the label, so the
                    // copied code matches the moment of copying.
                    await ClipboardGuard.CopyAsync(c, CsUx.ClipSec());
                    await Toasty.Show($"TOTP {c} ({s}s)");
                };
                // Typing updates the label at once, without waiting for the next tick of the
                // StartTotp loop.
                tb.TextChanged += (_, _) => Refresh();
                Refresh();
                // Registering here is what lets StartTotp find this field; pages with no TOTP
                // fields never start the loop.
                _totps.Add((tb, live));
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                    ColumnSpacing = 6
                };
                row.Add(CsUx.Wrap(tb), 0, 0);
                row.Add(copy, 1, 0);
                var col = new VerticalStackLayout { Spacing = 4, Children = { row, live } };
                return (col, () => tb.Text ?? "", v => tb.Text = v);
            }
            case CustomFieldType.Url:
            {
                var e = CsUx.MkE("https://…");
                e.Text = initial;
                e.Keyboard = Keyboard.Url;
                var open = CsUx.IcoBtn("↗", Loc.T("Otvoriť odkaz"));
                // Passes the raw entry text to CsUx.OpenUrl.
                open.Clicked += (_, _) => CsUx.OpenUrl(e.Text);
                var copy = CsUx.IcoBtn("📋", Loc.T("Kopírovať {0}", def.Label));
                copy.Clicked += async (_, _) =>
                {
                    if (!string.IsNullOrEmpty(e.Text)) { await Clipboard.Default.SetTextAsync(e.Text); await Toasty.Show(Loc.T("Skopírované")); }
                };
                return (Row3(CsUx.Wrap(e), open, copy), () => e.Text ?? "", v => e.Text = v);
            }
            case CustomFieldType.Email:
            case CustomFieldType.Phone:
            {
                // Email and Phone share this block; only the keyboard differs, picked on the next
                // lines.
                var e = CsUx.MkE(def.Label);
                e.Text = initial;
                e.Keyboard = def.Type == CustomFieldType.Email ? Keyboard.Email : Keyboard.Telephone;
                var copy = CsUx.IcoBtn("📋", Loc.T("Kopírovať {0}", def.Label));
                copy.Clicked += async (_, _) =>
                {
                    if (!string.IsNullOrEmpty(e.Text)) { await Clipboard.Default.SetTextAsync(e.Text); await Toasty.Show(Loc.T("Skopírované")); }
                };
                return (Row2(CsUx.Wrap(e), copy), () => e.Text ?? "", v => e.Text = v);
            }
            case CustomFieldType.Number:
            {
                var e = CsUx.MkE(def.Label);
                e.Text = initial;
                e.Keyboard = Keyboard.Numeric;
                return (CsUx.Wrap(e), () => e.Text ?? "", v => e.Text = v);
            }
            case CustomFieldType.Date:
            {
                // Dates are free text; the placeholder shows the expected format, and nothing here
                // parses or checks it.
                var e = CsUx.MkE("DD.MM.RRRR");
                e.Text = initial;
                return (CsUx.Wrap(e), () => e.Text ?? "", v => e.Text = v);
            }
            // Any other field type falls back to a plain single-line entry.
            default:
            {
                var e = CsUx.MkE(def.Label);
                e.Text = initial;
                return (CsUx.Wrap(e), () => e.Text ?? "", v => e.Text = v);
            }
        }
    }

    /// <summary>
    /// One row: a stretching main view plus one column sized to its content for a trailing button.
    /// </summary>
    private static Grid Row2(View main, View trailing)
    {
        var g = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 6
        };
        g.Add(main, 0, 0);
        g.Add(trailing, 1, 0);
        return g;
    }

    /// <summary>
    /// Same as Row2 with two trailing content-sized columns, used for the URL entry's open and copy
    /// buttons.
    /// </summary>
    private static Grid Row3(View main, View t1, View t2)
    {
        var g = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 6
        };
        g.Add(main, 0, 0);
        g.Add(t1, 1, 0);
        g.Add(t2, 2, 0);
        return g;
    }

    // heslovo-style pole: zobraz + vygeneruj + skopíruj + meter sily + kontrola úniku
    private (View Control, Func<string> Get, Action<string> Set) BuildSecretBlock(string label, string initial)
    {
        var box = new Entry { Text = initial, IsPassword = true, Placeholder = "••••••••",
            BackgroundColor = Colors.Transparent, TextColor = Theme.TextPri, PlaceholderColor = Theme.TextMuted, HeightRequest = 48 };
        // Per-block visibility flag caught by the eye button's handler; each secret block toggles
        // on its own.
        var shown = false;
        var eye = CsUx.IcoBtn("👁", Loc.T("Zobraziť heslo"));
        // Showing the text flips IsPassword off and swaps the icon, so the icon shows the current
        // state.
        eye.Clicked += (_, _) => { shown = !shown; box.IsPassword = !shown; eye.Text = shown ? "🙈" : "👁"; };
        var gen = CsUx.IcoBtn("🎲", Loc.T("Vygenerovať heslo"));
        gen.Clicked += async (_, _) =>
        {
            // Setting box.Text raises TextChanged, so the strength meter updates for the generated
            // password.
            var g = CryptoService.GeneratePassword(20, true, true, true);
            box.Text = g;
            await ClipboardGuard.CopyAsync(g, CsUx.ClipSec());
            await Toasty.Show(Loc.T("Vygenerované + skopírované"));
        };
        var copy = CsUx.IcoBtn("📋", Loc.T("Kopírovať heslo – {0}", label));
        copy.Clicked += async (_, _) =>
        {
            if (!string.IsNullOrEmpty(box.Text)) { await ClipboardGuard.CopyAsync(box.Text, CsUx.ClipSec()); await Toasty.Show(Loc.T("Heslo skopírované")); }
        };
        // meter sily + kontrola úniku
        var bar = new BoxView { HeightRequest = 4, CornerRadius = 2, Color = Theme.Green, HorizontalOptions = LayoutOptions.Fill };
        var slabel = new Label { FontSize = 11, TextColor = Theme.TextSec };
        var breach = new Button { Text = Loc.T("🔍 Skontrolovať únik"), FontSize = 10,
            BackgroundColor = Theme.BgElevated, TextColor = Theme.TextSec, CornerRadius = 8, HeightRequest = 28, Padding = new Thickness(8, 0) };
        // Sends the text in the box at click time, not the initial value.
        breach.Clicked += async (_, _) => await CheckBreach(box.Text ?? "");
        void Strength(string pwd)
        {
            // Only the strength and the tip are used; the middle value is discarded.
            var (s, _, tip) = CryptoService.AnalyzePassword(pwd);
            // An empty password clears the tip, but the colour is still set from whatever strength
            // the analyser reports.
            slabel.Text = string.IsNullOrEmpty(pwd) ? "" : Loc.T(tip);
            // Maps each strength level to a colour from red through green; any other value gets a
            // neutral grey.
            var c = s switch
            {
                PasswordStrength.VeryWeak => "#F87171", PasswordStrength.Weak => "#FB923C", PasswordStrength.Fair => "#FBBF24",
                PasswordStrength.Strong => "#34D399", PasswordStrength.VeryStrong => "#10B981", _ => "#3D4860"
            };
            // The same colour tints the tip text and the bar.
            slabel.TextColor = bar.Color = Color.FromArgb(c);
        }
        box.TextChanged += (_, e) => Strength(e.NewTextValue ?? "");
        // Runs once for the starting value, because TextChanged does not fire for the text given
        // in the constructor.
        Strength(initial);

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 6
        };
        row.Add(CsUx.Wrap(box), 0, 0);
        row.Add(eye, 1, 0);
        row.Add(gen, 2, 0);
        row.Add(copy, 3, 0);
        var secretRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        secretRow.Add(slabel, 0, 0);
        secretRow.Add(breach, 1, 0);
        var stack = new VerticalStackLayout { Spacing = 4, Children = { row, bar, secretRow } };
        // Getter and setter work directly on the masked entry, whether or not its text is
        // currently shown.
        return (stack, () => box.Text ?? "", s => box.Text = s);
    }

    /// <summary>
    /// Asks for consent before every lookup; declining returns without contacting
    /// BreachCheckService.
    /// </summary>
    private async Task CheckBreach(string pwd)
    {
        if (string.IsNullOrEmpty(pwd)) { await DisplayAlert("", Loc.T("Najprv zadaj heslo."), "OK"); return; }
        var ans = await DisplayAlert(Loc.T("Kontrola prelomenia"),
            Loc.T("Odošle sa len bezpečnostný odtlačok hesla (prvých 5 znakov SHA1 hashu, nie samotné heslo) na haveibeenpwned.com. Pokračovať?"),
            Loc.T("Áno"), Loc.T("Zrušiť"));
        if (!ans) return;
        try
        {
            // A positive count is reported in N0 format, for example 12345 as "12,345" in an
            // English culture; zero gives the not-found message.
            var n = await BreachCheckService.CheckAsync(pwd);
            await DisplayAlert(Loc.T("Kontrola prelomenia"),
                n > 0 ? Loc.T("⚠ Toto heslo sa našlo {0:N0}-krát v známych únikoch dát. Odporúčame ho zmeniť.", n)
                      : Loc.T("✓ Heslo sa nenašlo v žiadnom známom úniku dát."), "OK");
        }
        catch (Exception ex) { await DisplayAlert(Loc.T("Chyba"), Loc.T("Kontrola zlyhala: ") + ex.Message, "OK"); }
    }

    /// <summary>
    /// Encrypts a picked file into the vault and saves a FileEntry for it straight away, whatever
    /// happens to the item later. onPicked receives the new entry's Id in 32-digit hex and runs
    /// only on success; a cancelled picker or an exception leaves it uncalled.
    /// </summary>
    private async Task PickFieldFile(Action<string> onPicked)
    {
        var picked = await FilePicker.Default.PickAsync();
        if (picked == null) return;
        try
        {
            var info = new System.IO.FileInfo(picked.FullPath);
            // A random stored name keeps the encrypted file apart from the original name, which is
            // kept only in FileEntry.
            var stored = Guid.NewGuid().ToString("N") + ".svenc";
            // Encryption runs on a worker thread so the UI stays responsive for large files.
            await Task.Run(() => App.Vault.EncryptIntoVault(picked.FullPath, System.IO.Path.Combine(App.Vault.FilesDirectory, stored)));
            // The vault is loaded after encryption finishes, so the entry is added to the latest
            // saved state.
            var data = App.Vault.Load();
            var fe = new FileEntry { OriginalName = info.Name, StoredName = stored, SizeBytes = info.Length };
            data.Files.Add(fe);
            App.Vault.Log(data, "CustomFieldFileAdded", info.Name);
            await App.Vault.SaveAsync(data);
            onPicked(fe.Id.ToString("N"));
        }
        catch (Exception ex) { await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK"); }
    }

    /// <summary>
    /// Removes the file behind an Attachment field value. A value that is not 32-digit hex or has
    /// no matching entry returns without changes.
    /// </summary>
    private async Task DeleteFieldFile(string idHex)
    {
        if (!Guid.TryParseExact(idHex, "N", out var gid)) return;
        var data = App.Vault.Load();
        var fe = data.Files.FirstOrDefault(f => f.Id == gid);
        if (fe == null) return;
        // A failing wipe is ignored, so the entry is still removed from the vault data.
        try { SecureDelete.Wipe(System.IO.Path.Combine(App.Vault.FilesDirectory, fe.StoredName)); } catch { }
        data.Files.RemoveAll(f => f.Id == gid);
        // Records the removal as a DeletionRecord along with dropping the entry.
        data.Deletions.Add(new DeletionRecord { EntryId = gid });
        App.Vault.Log(data, "CustomFieldFileDeleted", fe.OriginalName);
        await App.Vault.SaveAsync(data);
    }

    /// <summary>
    /// The field value is the attached file's Id in hex, held in cur. Refresh rebuilds the host
    /// from it: an add button when no file entry matches, otherwise a card with preview, save,
    /// replace and remove. Changes to cur reach the item only when OnSave reads the getter.
    /// </summary>
    private (View Control, Func<string> Get, Action<string> Set) BuildAttachmentField(CustomFieldDef def, string initial)
    {
        var host = new ContentView();
        string cur = initial;
        void Refresh()
        {
            // Any string that is not 32-digit hex, including "", counts as having no file.
            var fe = Guid.TryParseExact(cur, "N", out var gid)
                ? App.Vault.Load().Files.FirstOrDefault(f => f.Id == gid) : null;
            if (fe == null)
            {
                var add = new Button { Text = Loc.T("＋  Pridať súbor / obrázok"), BackgroundColor = Theme.BgElevated, TextColor = Theme.TextSec,
                    CornerRadius = 10, HeightRequest = 44, HorizontalOptions = LayoutOptions.Start, Padding = new Thickness(16, 0) };
                // After a successful pick the new Id becomes the value and the view is rebuilt as
                // a card.
                add.Clicked += async (_, _) => await PickFieldFile(id => { cur = id; Refresh(); });
                host.Content = add;
                return;
            }
            var name = new Label { Text = $"📎  {fe.OriginalName}  ({CsUx.FmtSize(fe.SizeBytes)})", FontSize = 12, TextColor = Theme.TextPri, LineBreakMode = LineBreakMode.TailTruncation };
            var view = MiniBtn(Loc.T("👁 Náhľad"));
            view.Clicked += async (_, _) => await PreviewEntry(fe);
            var export = MiniBtn(Loc.T("Uložiť"));
            export.Clicked += async (_, _) => await ExportEntry(fe);
            var replace = MiniBtn(Loc.T("Vymeniť"));
            replace.Clicked += async (_, _) =>
            {
                // The old file is deleted only once a new one is stored, so a cancelled picker
                // keeps it.
                var old = cur;
                await PickFieldFile(id => { cur = id; Refresh(); });
                // cur stays unchanged when picking is cancelled or fails, so the old file is
                // removed only after a new one has replaced it.
                if (cur != old) await DeleteFieldFile(old);
            };
            var del = MiniBtn(Loc.T("Odstrániť")); del.TextColor = Theme.Red;
            del.Clicked += async (_, _) =>
            {
                // The file is removed from the vault at once; clearing cur then shows the add
                // button again.
                await DeleteFieldFile(cur);
                cur = "";
                Refresh();
            };
            var btns = new HorizontalStackLayout { Spacing = 6, Children = { view, export, replace, del } };
            host.Content = CsUx.Card(new VerticalStackLayout { Spacing = 8, Children = { name, new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = btns } } });
        }
        Refresh();
        // The setter treats null as empty and redraws, which RestoreSnapshot depends on.
        return (host, () => cur, v => { cur = v ?? ""; Refresh(); });
    }

    /// <summary>
    /// Small shared button style for the actions on attachment cards.
    /// </summary>
    private static Button MiniBtn(string t) => new()
    {
        Text = t, FontSize = 11, BackgroundColor = Theme.BgElevated, TextColor = Theme.TextSec,
        CornerRadius = 8, HeightRequest = 34, Padding = new Thickness(10, 0)
    };

    /// <summary>
    /// Only called on paths that have already returned for a null _item.
    /// </summary>
    private bool IsCurrent(CustomItem i) => i.Id == _item!.Id;

    /// <summary>
    /// Adds an item-level attachment; on a new item it returns at once, matching the notice
    /// RefreshAttachments shows.
    /// </summary>
    private async void OnAddAttachment(object? s, EventArgs e)
    {
        if (_item == null) return;
        var picked = await FilePicker.Default.PickAsync();
        if (picked == null) return;
        try
        {
            var info = new System.IO.FileInfo(picked.FullPath);
            var stored = Guid.NewGuid().ToString("N") + ".svenc";
            await Task.Run(() => App.Vault.EncryptIntoVault(picked.FullPath, System.IO.Path.Combine(App.Vault.FilesDirectory, stored)));
            var data = App.Vault.Load();
            // The item is looked up again in freshly loaded data; if it has been removed
            // meanwhile, nothing is saved.
            var item = data.CustomItems.FirstOrDefault(IsCurrent);
            if (item == null) return;
            var fe = new FileEntry { OriginalName = info.Name, StoredName = stored, SizeBytes = info.Length };
            data.Files.Add(fe);
            // Links the file to the item by Id and bumps UpdatedAt.
            item.AttachmentIds.Add(fe.Id);
            item.UpdatedAt = DateTime.UtcNow;
            App.Vault.Log(data, "CustomItemAttachmentAdded", item.Title + ": " + info.Name);
            await App.Vault.SaveAsync(data);
            RefreshAttachments();
            await Toasty.Show(Loc.T("Zašifrované: {0}", info.Name));
        }
        catch (Exception ex) { await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK"); }
    }

    /// <summary>
    /// Removes one item attachment after confirmation, updating both the loaded vault copy and the
    /// page's _item so that RefreshAttachments, which reads _item, no longer lists it.
    /// </summary>
    private async Task DeleteAttachment(FileEntry fe)
    {
        if (_item == null) return;
        var ok = await DisplayAlert(Loc.T("Zmazať?"), Loc.T("Zmazať prílohu „{0}“?", fe.OriginalName), Loc.T("Zmazať"), Loc.T("Zrušiť"));
        if (!ok) return;
        var data = App.Vault.Load();
        var item = data.CustomItems.FirstOrDefault(IsCurrent);
        // Errors from the wipe are ignored, so the vault record is removed even if the file could
        // not be wiped.
        try { SecureDelete.Wipe(System.IO.Path.Combine(App.Vault.FilesDirectory, fe.StoredName)); } catch {}
        data.Files.RemoveAll(x => x.Id == fe.Id);
        data.Deletions.Add(new DeletionRecord { EntryId = fe.Id });
        item?.AttachmentIds.Remove(fe.Id);
        // UpdatedAt changes only when the item is still present in the loaded data.
        if (item != null) item.UpdatedAt = DateTime.UtcNow;
        App.Vault.Log(data, "CustomItemAttachmentDeleted", fe.OriginalName);
        await App.Vault.SaveAsync(data);
        _item.AttachmentIds.Remove(fe.Id);
        RefreshAttachments();
    }

    /// <summary>
    /// Decrypts to the cache "exports" folder under the original file name and opens the system
    /// share sheet for it.
    /// </summary>
    private async Task ExportEntry(FileEntry fe)
    {
        var outDir = System.IO.Path.Combine(FileSystem.CacheDirectory, "exports");
        System.IO.Directory.CreateDirectory(outDir);
        var dst = System.IO.Path.Combine(outDir, fe.OriginalName);
        try
        {
            // A file left from an earlier export with the same name is wiped before being
            // overwritten.
            if (System.IO.File.Exists(dst)) SecureDelete.Wipe(dst);
            await Task.Run(() => App.Vault.DecryptFromVault(System.IO.Path.Combine(App.Vault.FilesDirectory, fe.StoredName), dst));
            await Share.Default.RequestAsync(new ShareFileRequest(fe.OriginalName, new ShareFile(dst)));
        }
        catch (Exception ex) { await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK"); }
    }

    /// <summary>
    /// Preview is offered only for extensions listed in FilePreviewPage's image or text sets; any
    /// other type gets a toast pointing to export.
    /// </summary>
    private async Task PreviewEntry(FileEntry fe)
    {
        // Lower-casing makes the check case-insensitive, so "PHOTO.JPG" matches ".jpg".
        var ext = System.IO.Path.GetExtension(fe.OriginalName).ToLowerInvariant();
        if (!FilePreviewPage.ImageExtensions.Contains(ext) && !FilePreviewPage.TextExtensions.Contains(ext))
        {
            await Toasty.Show(Loc.T("Náhľad nie je pre tento typ súboru podporovaný — použi Exportovať."));
            return;
        }
        try
        {
            // Decrypts into memory on a worker thread; the bytes go straight to the preview page.
            var bytes = await Task.Run(() => App.Vault.DecryptFromVaultToBytes(System.IO.Path.Combine(App.Vault.FilesDirectory, fe.StoredName)));
            // Pushing the preview triggers OnDisappearing and stops the TOTP ticker; returning
            // restarts it in OnAppearing.
            await Navigation.PushAsync(new FilePreviewPage(fe.OriginalName, bytes));
        }
        catch (Exception ex) { await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK"); }
    }

    /// <summary>
    /// Rebuilds the whole attachment area from scratch each call: an add button, then one card per
    /// file.
    /// </summary>
    private void RefreshAttachments()
    {
        _attachHost.Children.Clear();
        // A new item has no Id to attach files to, so only a notice is shown.
        if (_item == null)
        {
            _attachHost.Children.Add(new Label { Text = Loc.T("Prílohy pridáš po prvom uložení položky."), FontSize = 11, TextColor = Theme.TextMuted });
            return;
        }
        var add = new Button { Text = Loc.T("＋ Pridať súbor"), BackgroundColor = Theme.BgElevated, TextColor = Theme.TextSec,
            CornerRadius = 10, HeightRequest = 40, HorizontalOptions = LayoutOptions.Start, Padding = new Thickness(16, 0) };
        add.Clicked += OnAddAttachment;
        _attachHost.Children.Add(add);
        // Lists files whose Id appears in the page's _item.AttachmentIds, taking their details
        // from freshly loaded vault data.
        var files = App.Vault.Load().Files.Where(f => _item.AttachmentIds.Contains(f.Id)).ToList();
        if (files.Count == 0)
        {
            _attachHost.Children.Add(new Label { Text = Loc.T("Žiadne prílohy."), FontSize = 11, TextColor = Theme.TextMuted });
            return;
        }
        foreach (var fe in files)
        {
            var n = new Label { Text = $"📎  {fe.OriginalName}  ({CsUx.FmtSize(fe.SizeBytes)})", FontSize = 12,
                TextColor = Theme.TextPri, LineBreakMode = LineBreakMode.TailTruncation };
            var view = MiniBtn(Loc.T("👁 Náhľad"));
            view.Clicked += async (_, _) => await PreviewEntry(fe);
            var export = MiniBtn(Loc.T("Uložiť"));
            export.Clicked += async (_, _) => await ExportEntry(fe);
            var del = MiniBtn("✕");
            del.TextColor = Theme.Red;
            del.Clicked += async (_, _) => await DeleteAttachment(fe);
            var btns = new HorizontalStackLayout { Spacing = 6, Children = { view, export, del } };
            _attachHost.Children.Add(CsUx.Card(new VerticalStackLayout { Spacing = 8, Children = { n, new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = btns } } }));
        }
    }

    /// <summary>
    /// Prefers history from freshly loaded data and falls back to the page's copy when the item is
    /// not found.
    /// </summary>
    private void RefreshHistory()
    {
        _historyHost.Children.Clear();
        var item = _item == null ? null : App.Vault.Load().CustomItems.FirstOrDefault(i => i.Id == _item.Id);
        // Entries are appended oldest first, so reversing and taking 20 shows the newest 20 at the
        // top.
        foreach (var h in (item?.History ?? _item?.History ?? new List<CustomItemHistoryEntry>()).AsEnumerable().Reverse().Take(20))
        {
            var l = new Label { Text = $"🕓  {h.ChangedAt.ToLocalTime():dd.MM.yyyy HH:mm}  ·  {h.Title}", FontSize = 11, TextColor = Theme.TextSec, LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center };
            var restore = new Button { Text = Loc.T("Obnoviť"), FontSize = 11, BackgroundColor = Theme.BgElevated, TextColor = Theme.TextSec, CornerRadius = 8, HeightRequest = 30, Padding = new Thickness(10, 0) };
            // Each button closes over its own entry h.
            restore.Clicked += (_, _) => RestoreSnapshot(h);
            var row = new Grid { ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, Margin = new Thickness(0,2) };
            row.Add(l, 0, 0); row.Add(restore, 1, 0);
            _historyHost.Children.Add(row);
        }
    }

    /// <summary>
    /// Fills the form from a snapshot without saving; the user must still press save. A field with
    /// no stored value in the snapshot, for example one added to the section later, is set to "".
    /// </summary>
    private async void RestoreSnapshot(CustomItemHistoryEntry h)
    {
        _title.Text = h.Title;
        _notes.Text = h.Notes;
        foreach (var (def, _, set) in _fields)
            set(h.Values.TryGetValue(def.Id.ToString("N"), out var v) ? v : "");
        await Toasty.Show(Loc.T("Obnovené do formulára – skontroluj a ulož."));
    }

    /// <summary>
    /// Clears history in both the loaded vault data and the page's _item, so a later RefreshHistory
    /// fallback also finds nothing.
    /// </summary>
    private async void OnClearHistory(object? s, EventArgs e)
    {
        if (_item == null) return;
        var ok = await DisplayAlert(Loc.T("Vymazať históriu"), Loc.T("Vymazať celú históriu zmien tejto položky? Staré hodnoty vrátane hesiel sa natrvalo odstránia z trezoru. Nedá sa vrátiť späť."), Loc.T("Vymazať históriu"), Loc.T("Zrušiť"));
        if (!ok) return;
        var data = App.Vault.Load();
        var item = data.CustomItems.FirstOrDefault(i => i.Id == _item.Id);
        // Bumps UpdatedAt only when the item is still in the vault.
        if (item != null) { item.History.Clear(); item.UpdatedAt = DateTime.UtcNow; }
        _item.History.Clear();
        await App.Vault.SaveAsync(data);
        _historySection.IsVisible = false;
        await Toasty.Show(Loc.T("História vymazaná"));
    }

    /// <summary>
    /// Starts a background loop that recomputes every non-blank TOTP code about once a second until
    /// the token is cancelled.
    /// </summary>
    private void StartTotp()
    {
        if (_totps.Count == 0) return;
        // A new source replaces the earlier one; OnAppearing calls this only after that one was
        // cancelled.
        _totpCts = new CancellationTokenSource();
        var token = _totpCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                foreach (var (tb, live) in _totps)
                {
                    var key = tb.Text;
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    var (code, secs) = TotpService.GetCode(key);
                    // Label updates are marshalled to the main thread because the loop runs on the
                    // thread pool.
                    MainThread.BeginInvokeOnMainThread(() => live.Text = $"🔢  {code}  ({secs}s)");
                }
                // Cancellation during the delay ends the loop at once instead of waiting for the
                // next check.
                try { await Task.Delay(1000, token); } catch (TaskCanceledException) { break; }
            }
        }, token);
    }

    /// <summary>
    /// Checks the title and required fields, then either adds a new CustomItem or updates the
    /// stored one, saves and leaves the page. Any failed check shows an alert and returns before
    /// the vault is loaded.
    /// </summary>
    private async void OnSave()
    {
        var sec = Section;
        // A section deleted meanwhile, or never found during Build, leaves nothing to save.
        if (sec == null) return;
        if (string.IsNullOrWhiteSpace(_title.Text))
        { await DisplayAlert("", Loc.T("Zadaj názov."), "OK"); return; }
        var values = new Dictionary<string, string>();
        foreach (var (def, get, _) in _fields)
        {
            // Values are trimmed, including the packed Login string as a whole.
            var v = (get() ?? "").Trim();
            if (def.Required && v.Length == 0)
            { await DisplayAlert("", Loc.T("Vyplň povinné pole: {0}", def.Label), "OK"); return; }
            // Empty fields are left out of Values, so a field cleared by the user is dropped from
            // the item.
            if (v.Length > 0) values[def.Id.ToString("N")] = v;
        }
        // Splits on commas or semicolons, trims, lowercases and removes duplicates: "Work; work,
        // ,Home" becomes ["work", "home"].
        var tags = (_tags.Text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.ToLowerInvariant()).Distinct().ToList();
        var data = App.Vault.Load();
        if (_item == null)
        {
            data.CustomItems.Add(new CustomItem { SectionId = _sectionId, Title = _title.Text.Trim(),
                Notes = _notes.Text?.Trim() ?? "", Values = values, Tags = tags, IsFavourite = _favourite });
            App.Vault.Log(data, "CustomItemCreated", sec.Name + ": " + _title.Text.Trim());
        }
        else
        {
            // The item is looked up again in the loaded data; if it is no longer there, nothing is
            // changed but the save below still runs.
            var it = data.CustomItems.FirstOrDefault(IsCurrent);
            if (it != null)
            {
                // staré verzie len keď sa skutočne zmenil názov, poznámky alebo obsah polí
                var changed = it.Title != _title.Text.Trim() || it.Notes != (_notes.Text?.Trim() ?? "")
                              || !it.Values.OrderBy(k => k.Key).SequenceEqual(values.OrderBy(k => k.Key));
                if (changed)
                {
                    // The snapshot holds the state before this save, with the values copied into a
                    // new dictionary so the next lines do not change it.
                    it.History.Add(new CustomItemHistoryEntry { Title = it.Title, Notes = it.Notes, Values = new Dictionary<string, string>(it.Values) });
                    // Keeps the 30 newest snapshots by dropping from the front: with 31 entries,
                    // one is removed.
                    if (it.History.Count > 30) it.History.RemoveRange(0, it.History.Count - 30);
                }
                it.Title = _title.Text.Trim();
                it.Notes = _notes.Text?.Trim() ?? "";
                it.Values = values;
                it.Tags = tags;
                it.IsFavourite = _favourite;
                it.UpdatedAt = DateTime.UtcNow;
                App.Vault.Log(data, "CustomItemUpdated", sec.Name + ": " + it.Title);
            }
        }
        await App.Vault.SaveAsync(data);
        // Stops the ticker before popping, since the page is leaving.
        _totpCts?.Cancel();
        await Toasty.Show(Loc.T("Uložené"));
        await Navigation.PopAsync();
    }

    /// <summary>
    /// Removes the item after confirmation, leaving the removal to CsOps.PurgeItem, then logs,
    /// saves and returns to the previous page.
    /// </summary>
    private async void OnDelete()
    {
        if (_item == null) return;
        var ok = await DisplayAlert(Loc.T("Zmazať?"), Loc.T("Zmazať položku „{0}“? Nedá sa vrátiť späť.", _item.Title), Loc.T("Zmazať"), Loc.T("Zrušiť"));
        if (!ok) return;
        var data = App.Vault.Load();
        CsOps.PurgeItem(data, _item.Id);
        App.Vault.Log(data, "CustomItemDeleted", _item.Title);
        await App.Vault.SaveAsync(data);
        _totpCts?.Cancel();
        await Toasty.Show(Loc.T("Zmazané"));
        await Navigation.PopAsync();
    }

    /// <summary>
    /// Field captions are upper-cased and a required field gets " *", so "Pin" becomes "PIN *".
    /// </summary>
    private static string FieldLabelText(CustomFieldDef def)
        => def.Required ? def.Label.ToUpperInvariant() + " *" : def.Label.ToUpperInvariant();

}
