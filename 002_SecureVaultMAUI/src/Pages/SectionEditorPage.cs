/*
 * Builds a page that creates or edits a user-defined section: its name, its icon, one color from a
 * fixed palette and an ordered list of field definitions. The constructor builds the controls
 * first and then fills them, either from the stored section when an Id is given or with an empty
 * field list. Each field is a FieldRowView kept in _rows; a row calls back into the page to move
 * or remove itself, and RenderFields rebuilds the field host from _rows after every change. Save,
 * duplicate and reorder each load the vault through App.Vault, change that object and save it
 * back, while delete confirms and then hands the Id to CsOps.
 */
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using SecureVault.MAUI.Services;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI.Pages;

/// <summary>
/// Tvorba / úprava vlastného typu sekcie: meno, ikona, jedna farba a zoznam
/// polí (ľubovoľné typy – text, heslo s generátorom, TOTP, URL…).
/// </summary>
public class SectionEditorPage : ContentPage
{
    /// <summary>
    /// Null means a new section: it picks the title, shows templates instead of the management
    /// buttons, and makes OnSave add a section rather than update one.
    /// </summary>
    private readonly Guid? _sectionId;
    private Entry _name = null!;
    private Entry _icon = null!;
    /// <summary>
    /// Starts on the first palette entry; ChipColors is static, so it is already set when this
    /// instance initializer runs, and Build later highlights the matching chip.
    /// </summary>
    private string _color = ChipColors[0];
    /// <summary>
    /// Keyed by the exact ChipColors strings, so SelectColor can restyle every chip in one pass.
    /// </summary>
    private readonly Dictionary<string, Border> _chip = new();
    private VerticalStackLayout _fieldsHost = null!;
    /// <summary>
    /// Source of truth for the field list; the order here is the order RenderFields shows and
    /// CollectFields saves.
    /// </summary>
    private readonly List<FieldRowView> _rows = new();

    private static readonly string[] IconPresets = { "📂", "👤", "🖥️", "🔑", "🎫", "📶", "🏦", "🔌", "🪪", "📇", "🗂️", "🧾", "💼", "🔐", "🌐", "📱" };
    private static readonly string[] ChipColors = { "#4F8EF7", "#34D399", "#F87171", "#A78BFA", "#FB923C", "#8892A4" };

    /// <summary>
    /// OnAddField shows these labels translated and maps the user's pick back by comparing
    /// translated labels, so two labels that translate to the same text resolve to the first entry.
    /// </summary>
    private static readonly (CustomFieldType Type, string Label, string Description)[] FieldTypeCatalog =
    {
        (CustomFieldType.Text, "Text", "Krátky text – meno, číslo účtu, ID…"),
        (CustomFieldType.Credentials, "Meno + heslo", "Prihlasovacie meno a heslo spolu (napr. na stanicu)"),
        (CustomFieldType.Password, "Heslo / tajné", "Skryté, s meradlom sily a generátorom"),
        (CustomFieldType.MultilineText, "Dlhý text", "Viacriadkový – adresa, poznámka, kľúč"),
        (CustomFieldType.File, "Súbor / obrázok", "Priložený zašifrovaný súbor alebo obrázok"),
        (CustomFieldType.Url, "URL", "Webový odkaz, dá sa otvoriť v prehliadači"),
        (CustomFieldType.Email, "E-mail", "E-mailová adresa"),
        (CustomFieldType.Phone, "Telefón", "Telefónne číslo"),
        (CustomFieldType.Number, "Číslo", "Číselná hodnota – port, počet, suma"),
        (CustomFieldType.Date, "Dátum", "Dátum vo formáte DD.MM.RRRR"),
        (CustomFieldType.Select, "Výber", "Jedna z prednastavených možností"),
        (CustomFieldType.Totp, "TOTP 2FA", "Overovací kód – generuje sa naživo"),
    };

    public SectionEditorPage(Guid? sectionId = null)
    {
        _sectionId = sectionId;
        BackgroundColor = Theme.BgDark;
        // Both titles pass through Loc.T, like every visible string on this page.
        Title = sectionId == null ? Loc.T("Nová sekcia") : Loc.T("Upraviť sekciu");
        // The toolbar item and the bottom save button both call OnSave, so both run the same
        // validation.
        ToolbarItems.Add(new ToolbarItem(Loc.T("Uložiť"), null, OnSave));
        // Build must come first, because LoadExisting writes into the entries and field host that
        // Build creates.
        Build();
        LoadExisting();
    }

    private void Build()
    {
        var stack = new VerticalStackLayout { Padding = 16, Spacing = 0 };

        stack.Children.Add(new Label
        {
            Text = Loc.T("Sekcia je vlastná záložka v bočnom menu. Určíš jej názov, ikonu a polia, ktoré bude mať každá položka v nej."),
            FontSize = 12, TextColor = Theme.TextSec, Margin = new Thickness(0, 0, 0, 16)
        });

        // šablóny — len pri novej sekcii, ako východiskový bod
        if (_sectionId == null)
        {
            stack.Children.Add(CsUx.Lbl(Loc.T("ZAČAŤ ZO ŠABLÓNY (nepovinné)")));
            var tpl = new HorizontalStackLayout { Spacing = 8 };
            // Each button passes only its template key; ApplyTemplate then overwrites the name,
            // icon, color and every field row.
            foreach (var t in CustomSectionTemplates.All)
            {
                var b = new Button { Text = $"{t.Icon}  {Loc.T(t.Name)}", FontSize = 12, BackgroundColor = Theme.BgElevated, TextColor = Theme.TextSec, CornerRadius = 8, HeightRequest = 38, Padding = new Thickness(12, 0) };
                // The foreach variable is fresh on each pass, so every button keeps its own
                // template key.
                b.Clicked += (_, _) => ApplyTemplate(t.Key);
                tpl.Children.Add(b);
            }
            stack.Children.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = tpl, Margin = new Thickness(0, 0, 0, 14) });
        }

        // Meno — vlastné, aj na zadanie vlastného názvu
        _name = CsUx.MkE(Loc.T("napr. Zákazníci, Servery, Licencie…"));
        stack.Children.Add(CsUx.Lbl(Loc.T("NÁZOV SEKCIE")));
        stack.Children.Add(CsUx.Wrap(_name));
        stack.Children.Add(new BoxView { HeightRequest = 12, Color = Colors.Transparent });

        // Ikona — vlastná v poli + tlačidlá s predvoľbou
        _icon = CsUx.MkE("📂");
        // The same icon serves as the placeholder and the starting text, so a new section has an
        // icon even if the user never touches it.
        _icon.Text = "📂";
        _icon.WidthRequest = 90;
        _icon.HorizontalOptions = LayoutOptions.Start;
        var iconRow = new HorizontalStackLayout { Spacing = 6 };
        foreach (var p in IconPresets)
        {
            var b = new Button { Text = p, FontSize = 16, BackgroundColor = Theme.BgElevated, TextColor = Theme.TextPri, CornerRadius = 8, WidthRequest = 44, HeightRequest = 40, Padding = new Thickness(0) };
            // Presets only overwrite the entry text; the user can still type any other icon by
            // hand.
            b.Clicked += (_, _) => _icon.Text = p;
            iconRow.Children.Add(b);
        }
        stack.Children.Add(CsUx.Lbl(Loc.T("IKONA")));
        stack.Children.Add(CsUx.Wrap(_icon));
        stack.Children.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = iconRow, Margin = new Thickness(0, 6, 0, 14) });

        // Farba
        stack.Children.Add(CsUx.Lbl(Loc.T("FARBA")));
        var colorRow = new HorizontalStackLayout { Spacing = 10, Margin = new Thickness(0, 4, 0, 16) };
        foreach (var h in ChipColors)
        {
            var inner = new BoxView { Color = Microsoft.Maui.Graphics.Color.FromArgb(h), WidthRequest = 26, HeightRequest = 26, CornerRadius = 13 };
            var ch = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
                StrokeThickness = 2, Stroke = Colors.Transparent, Padding = 2,
                Content = inner
            };
            // Tapping a chip selects its hex string; h is captured per iteration, so each chip
            // selects its own color.
            ch.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => SelectColor(h)) });
            _chip[h] = ch;
            colorRow.Children.Add(ch);
        }
        stack.Children.Add(colorRow);
        // Must run after the loop, because SelectColor highlights only chips already in _chip.
        SelectColor(_color);

        // Polia
        stack.Children.Add(CsUx.Lbl(Loc.T("POLIA POLOŽKY")));
        stack.Children.Add(new Label
        {
            Text = Loc.T("Toto sú kolónky, ktoré vyplníš pri každej položke v tejto sekcii (napr. Heslo, E-mail, Poznámka)."),
            FontSize = 11, TextColor = Theme.TextMuted, Margin = new Thickness(0, 0, 0, 8)
        });
        _fieldsHost = new VerticalStackLayout { Spacing = 0 };
        stack.Children.Add(_fieldsHost);

        var add = new Button { Text = Loc.T("＋ Pridať pole"), BackgroundColor = Theme.BgElevated, TextColor = Theme.TextSec, CornerRadius = 10, HeightRequest = 42, HorizontalOptions = LayoutOptions.Start, Padding = new Thickness(16, 0), Margin = new Thickness(0, 4, 0, 0) };
        add.Clicked += OnAddField;
        stack.Children.Add(add);

        var save = new Button { Text = Loc.T("💾  Uložiť sekciu"), BackgroundColor = Theme.Blue, TextColor = Colors.White, CornerRadius = 12, HeightRequest = 50, FontFamily = "InterSemiBold", Margin = new Thickness(0, 24, 0, 0) };
        save.Clicked += (_, _) => OnSave();
        stack.Children.Add(save);

        // Reordering, duplicating and deleting need a stored section, so these buttons exist only
        // in edit mode.
        if (_sectionId != null)
        {
            stack.Children.Add(CsUx.Lbl(Loc.T("SPRÁVA SEKCIE")));
            var moveUp = ManageBtn("↑  " + Loc.T("Posunúť sekciu vyššie v menu"));
            // A delta of -1 moves the section toward the start of the menu and +1 toward the end;
            // see MoveInMenu.
            moveUp.Clicked += async (_, _) => await MoveInMenu(-1);
            var moveDown = ManageBtn("↓  " + Loc.T("Posunúť sekciu nižšie v menu"));
            moveDown.Clicked += async (_, _) => await MoveInMenu(1);
            var dup = ManageBtn(Loc.T("Duplikovať sekciu"));
            dup.Clicked += async (_, _) => await Duplicate();
            var del = ManageBtn(Loc.T("Zmazať sekciu"));
            del.TextColor = Theme.Red;
            del.Clicked += (_, _) => OnDelete();
            stack.Children.Add(new VerticalStackLayout { Spacing = 8, Margin = new Thickness(0, 4, 0, 0), Children = { moveUp, moveDown, dup, del } });
        }

        Content = new ScrollView { Content = stack };
    }

    private static Button ManageBtn(string t)
    {
        return new Button { Text = t, FontSize = 12, BackgroundColor = Theme.BgElevated, TextColor = Theme.TextSec, CornerRadius = 10, HeightRequest = 42, Padding = new Thickness(14, 0), HorizontalOptions = LayoutOptions.Fill };
    }

    /// <summary>
    /// Any string is accepted: a stored color outside the palette still becomes _color and is saved
    /// again, but no chip gets the highlighted border.
    /// </summary>
    private void SelectColor(string hex)
    {
        _color = hex;
        foreach (var (h, ch) in _chip)
            ch.Stroke = (Brush)(h == hex ? Theme.TextPri : Colors.Transparent);
    }

    private void LoadExisting()
    {
        // A new section has no rows yet, so this only shows the empty-state hint.
        if (_sectionId == null) { RenderFields(); return; }
        var sec = App.Vault.Load().CustomSections.FirstOrDefault(s => s.Id == _sectionId);
        // An Id that no longer matches any section closes the editor, once it has been navigated
        // to, without loading anything.
        if (sec == null) { NavigatedTo += async (_, _) => await Navigation.PopAsync(); return; }
        _name.Text = sec.Name;
        _icon.Text = sec.Icon;
        // A blank stored color falls back to the first palette entry.
        SelectColor(string.IsNullOrWhiteSpace(sec.Color) ? ChipColors[0] : sec.Color);
        _rows.Clear();
        // Each field is copied, with a new Options list, so editing rows never changes the loaded
        // vault objects until save; the Id is kept so saved fields keep their identity.
        foreach (var f in sec.Fields)
            _rows.Add(new FieldRowView(new CustomFieldDef
            {
                Id = f.Id,
                Label = f.Label,
                Type = f.Type,
                Required = f.Required,
                Options = new List<string>(f.Options)
            }, this));
        RenderFields();
    }

    private void ApplyTemplate(string key)
    {
        var preset = CustomSectionTemplates.Build(key);
        _name.Text = Loc.T(preset.Name);
        _icon.Text = preset.Icon;
        SelectColor(preset.Color);
        _rows.Clear();
        // Template fields get translated labels and no Id from the template; any previous rows are
        // dropped first.
        foreach (var f in preset.Fields)
            _rows.Add(new FieldRowView(new CustomFieldDef
            {
                Label = Loc.T(f.Label),
                Type = f.Type,
                Required = f.Required,
                Options = new List<string>(f.Options)
            }, this));
        RenderFields();
    }

    private async void OnAddField(object? s, EventArgs e)
    {
        var actions = FieldTypeCatalog.Select(x => Loc.T(x.Label)).ToArray();
        // The cancel text is passed as the cancel button, so a cancel or a dismissed sheet returns
        // that text or null, and both are treated as no choice.
        var pick = await DisplayActionSheet(null, Loc.T("Zrušiť"), null, actions);
        if (string.IsNullOrEmpty(pick) || pick == Loc.T("Zrušiť")) return;
        var chosen = FieldTypeCatalog.FirstOrDefault(x => Loc.T(x.Label) == pick);
        // A new row starts with its type's default label, for example Totp gives the translated
        // "Overovací kód".
        _rows.Add(new FieldRowView(new CustomFieldDef { Type = chosen.Type, Label = DefaultFieldLabel(chosen.Type) }, this));
        RenderFields();
    }

    /// <summary>
    /// Row views live in their FieldRowView, so clearing and re-adding them keeps any values the
    /// user has already typed, even across moves.
    /// </summary>
    internal void RenderFields()
    {
        _fieldsHost.Children.Clear();
        if (_rows.Count == 0)
        {
            _fieldsHost.Children.Add(new Label { Text = Loc.T("Zatiaľ žiadne polia. Pridaj pole alebo použi šablónu."), FontSize = 11, TextColor = Theme.TextMuted, Margin = new Thickness(0, 2, 0, 6) });
            return;
        }
        foreach (var r in _rows)
            _fieldsHost.Children.Add(r.View);
    }

    internal void MoveRow(FieldRowView r, int delta)
    {
        // Example: with rows A, B, C, moving C up gives i=2 and t=1, which swaps it to A, C, B;
        // moving A up gives t=-1 and is ignored, as is a row missing from the list (i=-1).
        var i = _rows.IndexOf(r); var t = i + delta;
        if (i < 0 || t < 0 || t >= _rows.Count) return;
        (_rows[i], _rows[t]) = (_rows[t], _rows[i]);
        RenderFields();
    }

    internal void RemoveRow(FieldRowView r)
    {
        _rows.Remove(r);
        RenderFields();
    }

    /// <summary>
    /// Any type not listed, Text included, falls back to "Text"; the result is translated.
    /// </summary>
    internal static string DefaultFieldLabel(CustomFieldType t)
    {
        return Loc.T(t switch
        {
            CustomFieldType.Credentials => "Prihlásenie",
            CustomFieldType.Password => "Heslo",
            CustomFieldType.MultilineText => "Poznámka",
            CustomFieldType.File => "Súbor",
            CustomFieldType.Url => "Odkaz",
            CustomFieldType.Email => "E-mail",
            CustomFieldType.Phone => "Telefón",
            CustomFieldType.Number => "Číslo",
            CustomFieldType.Date => "Dátum",
            CustomFieldType.Select => "Výber",
            CustomFieldType.Totp => "Overovací kód",
            _ => "Text",
        });
    }

    /// <summary>Zozbiera polia z Row. FreshIds = duplikácia (nové Id pri ukladaní).</summary>
    private List<CustomFieldDef> CollectFields(bool freshIds)
    {
        // Rows are read in display order; the first Select row with no options throws, so nothing
        // is collected and the caller saves nothing.
        var defs = new List<CustomFieldDef>();
        foreach (var r in _rows)
        {
            var f = r.ToDef();
            // A blank label takes the default label for its type, so a saved field never has an
            // empty name.
            if (string.IsNullOrWhiteSpace(f.Label)) f.Label = DefaultFieldLabel(f.Type);
            if (f.Type == CustomFieldType.Select && f.Options.Count == 0)
                throw new InvalidOperationException(Loc.T("Pole '{0}' typu Výber potrebuje aspoň jednu možnosť.", f.Label));
            // Duplicate asks for fresh Ids so the copy shares no field Id with the source section.
            if (freshIds) f.Id = Guid.NewGuid();
            defs.Add(f);
        }
        return defs;
    }

    private async void OnSave()
    {
        // The name is trimmed and a null entry counts as empty; a blank name stops the save with
        // an alert.
        var name = _name.Text?.Trim() ?? "";
        if (name.Length == 0) { await DisplayAlert("", Loc.T("Zadaj názov sekcie."), "OK"); return; }
        // A blank icon falls back to the default folder icon.
        var icon = string.IsNullOrWhiteSpace(_icon.Text) ? "📂" : _icon.Text.Trim();
        List<CustomFieldDef> fields;
        try { fields = CollectFields(false); }
        catch (InvalidOperationException ex) { await DisplayAlert("", ex.Message, "OK"); return; }

        // Loads the vault fresh, so the changes land on the current stored state rather than on a
        // copy from when the page opened.
        var vault = App.Vault.Load();
        if (_sectionId == null)
        {
            var sec = new CustomSection
            {
                Name = name, Icon = icon, Color = _color,
                Fields = fields,
                SortOrder = vault.CustomSections.Count == 0 ? 0 : vault.CustomSections.Max(x => x.SortOrder) + 1
            };
            vault.CustomSections.Add(sec);
            // The log call gets the same vault object that is saved right after it.
            App.Vault.Log(vault, "CustomSectionCreated", name);
            await App.Vault.SaveAsync(vault);
            await Toasty.Show(Loc.T("Sekcia uložená"));
            // Po uložení novej sekcie hneď ukáž jej (zatiaľ prázdny) zoznam položiek.
            var newId = sec.Id;
            // The new section's list is inserted under this page and the editor is popped, so the
            // user lands on that list and going back skips the editor.
            Navigation.InsertPageBefore(new CustomSectionListPage(newId), this);
            await Navigation.PopAsync();
        }
        else
        {
            // The section may have been deleted since the page opened; in that case an alert is
            // shown and the page stays open.
            var sec = vault.CustomSections.FirstOrDefault(x => x.Id == _sectionId);
            if (sec == null)
            {
                await DisplayAlert("", Loc.T("Sekcia už neexistuje."), "OK");
                return;
            }
            sec.Name = name;
            sec.Icon = icon;
            sec.Color = _color;
            // The field list is replaced as a whole, so rows removed in the editor disappear from
            // the section.
            sec.Fields = fields;
            sec.UpdatedAt = DateTime.UtcNow;
            App.Vault.Log(vault, "CustomSectionUpdated", name);
            await App.Vault.SaveAsync(vault);
            await Toasty.Show(Loc.T("Sekcia uložená"));
            await Navigation.PopAsync();
        }
    }

    private async Task Duplicate()
    {
        // Duplicates what is currently on the page, unsaved edits included, not the stored copy.
        if (_sectionId == null) return;
        List<CustomFieldDef> fields;
        try { fields = CollectFields(true); }
        catch (InvalidOperationException ex) { await DisplayAlert("", ex.Message, "OK"); return; }
        var vault = App.Vault.Load();
        var sec = new CustomSection
        {
            Name = _name.Text?.Trim() + " " + Loc.T("(kópia)"),
            Icon = string.IsNullOrWhiteSpace(_icon.Text) ? "📂" : _icon.Text.Trim(),
            Color = _color,
            Fields = fields,
            SortOrder = vault.CustomSections.Count == 0 ? 0 : vault.CustomSections.Max(x => x.SortOrder) + 1
        };
        vault.CustomSections.Add(sec);
        App.Vault.Log(vault, "CustomSectionDuplicated", sec.Name);
        await App.Vault.SaveAsync(vault);
        await Toasty.Show(Loc.T("Sekcia zduplikovaná"));
        // As after creating a section, the user lands on the new copy's list and not on the source
        // section.
        Navigation.InsertPageBefore(new CustomSectionListPage(sec.Id), this);
        await Navigation.PopAsync();
    }

    private async Task MoveInMenu(int delta)
    {
        if (_sectionId == null) return;
        var vault = App.Vault.Load();
        // Ties in SortOrder are broken by CreatedAt. Example: A=0, B=0, C=2 sort as A, B, C, and
        // moving C up (idx 2, target 1) gives A, C, B.
        var ordered = vault.CustomSections.OrderBy(x => x.SortOrder).ThenBy(x => x.CreatedAt).ToList();
        int idx = ordered.FindIndex(x => x.Id == _sectionId);
        int target = idx + delta;
        // Moving the first section up, the last one down, or a section that is no longer stored
        // changes nothing.
        if (idx < 0 || target < 0 || target >= ordered.Count) return;
        (ordered[idx], ordered[target]) = (ordered[target], ordered[idx]);
        // Renumbers every section 0..n-1, which also closes gaps and removes duplicate SortOrder
        // values.
        for (int i = 0; i < ordered.Count; i++) ordered[i].SortOrder = i;
        await App.Vault.SaveAsync(vault);
        await Toasty.Show(Loc.T("Poradie zmenené"));
    }

    private async void OnDelete()
    {
        if (_sectionId == null) return;
        var vault = App.Vault.Load();
        var sec = vault.CustomSections.FirstOrDefault(x => x.Id == _sectionId);
        // The item count appears in the confirmation text; a section that no longer exists shows
        // an empty name.
        var count = vault.CustomItems.Count(i => i.SectionId == _sectionId);
        if (!await DisplayAlert(Loc.T("Zmazať sekciu"),
            Loc.T("Zmazať sekciu „{0}“ aj s jej {1} položkami? Nedá sa vrátiť späť.", sec?.Name ?? "", count),
            Loc.T("Zmazať sekciu"), Loc.T("Zrušiť")))
            return;
        // Only a confirmed dialog reaches this point; the delete itself goes through CsOps using
        // the section Id.
        await CsOps.DeleteSectionAsync(_sectionId.Value);
        await Toasty.Show(Loc.T("Sekcia zmazaná"));
        // Returns to the root page, skipping every page between the root and this editor.
        await Navigation.PopToRootAsync();
    }

    /// <summary>
    /// Riadok definície poľa: názov + typ (výber z katalógu), povinnosť, možnosti
    /// (len typ Select), a do tretice svoje poradie a zmazanie.
    /// </summary>
    internal sealed class FieldRowView
    {
        /// <summary>
        /// Kept from the definition so ToDef returns the same Id and saving does not change a
        /// field's identity.
        /// </summary>
        private readonly Guid _id;
        public View View { get; }
        private readonly Entry _label;
        private readonly Picker _type;
        private readonly Switch _required;
        private readonly Entry _options;
        private readonly VerticalStackLayout _optionsRow;
        /// <summary>
        /// The arrow and delete buttons call back into the page, which owns _rows and redraws the
        /// list.
        /// </summary>
        private readonly SectionEditorPage _owner;

        public FieldRowView(CustomFieldDef def, SectionEditorPage owner)
        {
            _owner = owner;
            _id = def.Id;
            _label = new Entry
            {
                Text = def.Label,
                Placeholder = Loc.T("Názov poľa (napr. „E-mail“)"),
                Keyboard = Keyboard.Plain,
                BackgroundColor = Colors.Transparent, TextColor = Theme.TextPri, PlaceholderColor = Theme.TextMuted
            };
            _type = new Picker { BackgroundColor = Colors.Transparent, TextColor = Theme.TextPri, Title = Loc.T("Typ poľa – určuje, ako sa vypĺňa a zobrazuje") };
            // Picker indexes line up with Types indexes, which CurrentType relies on.
            foreach (var (_, label) in Types)
                _type.Items.Add(Loc.T(label));
            // A type not found in Types gives -1, which Math.Max turns into 0, so the picker shows
            // Text.
            _type.SelectedIndex = Math.Max(0, Array.FindIndex(Types, x => x.Type == def.Type));
            // Subscribed after the initial SelectedIndex is set, so the handler does not run while
            // _optionsRow is still unassigned.
            _type.SelectedIndexChanged += (_, _) => _optionsRow.IsVisible = CurrentType() == CustomFieldType.Select;
            _required = new Switch { IsToggled = def.Required };
            _options = new Entry
            {
                Text = string.Join(", ", def.Options),
                Placeholder = "napr. Malé, Stredné, Veľké",
                Keyboard = Keyboard.Plain,
                BackgroundColor = Colors.Transparent, TextColor = Theme.TextPri, PlaceholderColor = Theme.TextMuted
            };
            _optionsRow = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label { Text = Loc.T("MOŽNOSTI VÝBERU (ODDELENÉ ČIARKOU)"), FontSize = 9, TextColor = Theme.TextMuted },
                    Ui.Field(_options, 0)
                }
            };

            // Each row passes itself to the page, so a move or delete acts on this row's position
            // in _rows.
            var up = Small("↑", () => _owner.MoveRow(this, -1));
            var down = Small("↓", () => _owner.MoveRow(this, 1));
            var del = Small("✕", () => _owner.RemoveRow(this));
            del.TextColor = Theme.Red;

            var check = new HorizontalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    _required,
                    new Label { Text = Loc.T("Povinné"), TextColor = Theme.TextSec, VerticalOptions = LayoutOptions.Center, FontSize = 12 }
                }
            };
            var moveRow = new HorizontalStackLayout
            {
                Spacing = 4,
                HorizontalOptions = LayoutOptions.End,
                Children = { up, down, del }
            };
            // The star column lets the required switch take the free width while the move and
            // delete buttons keep their natural size on the right.
            var g = new Grid { ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)) };
            g.Add(check, 0, 0);
            g.Add(moveRow, 1, 0);

            var inner = new VerticalStackLayout
            {
                Spacing = 8,
                Children = { Ui.Field(_label, 0), Ui.Field(_type, 0), g, _optionsRow }
            };
            View = CsUx.Card(inner);
            // Sets the first visibility after the row is built; after that the picker handler
            // keeps it in step with the type.
            _optionsRow.IsVisible = CurrentType() == CustomFieldType.Select;
        }

        private static Button Small(string t, Action a)
        {
            var b = new Button { Text = t, BackgroundColor = Theme.BgElevated, TextColor = Theme.TextSec, WidthRequest = 40, HeightRequest = 36, Padding = new Thickness(0), CornerRadius = 8 };
            b.Clicked += (_, _) => a();
            return b;
        }

        private static readonly (CustomFieldType Type, string Label)[] Types =
        {
            (CustomFieldType.Text, "Text"),
            (CustomFieldType.Credentials, "Meno + heslo"),
            (CustomFieldType.Password, "Heslo / tajné"),
            (CustomFieldType.MultilineText, "Dlhý text"),
            (CustomFieldType.File, "Súbor / obrázok"),
            (CustomFieldType.Url, "URL"),
            (CustomFieldType.Email, "E-mail"),
            (CustomFieldType.Phone, "Telefón"),
            (CustomFieldType.Number, "Číslo"),
            (CustomFieldType.Date, "Dátum"),
            (CustomFieldType.Select, "Výber"),
            (CustomFieldType.Totp, "TOTP 2FA"),
        };

        private CustomFieldType CurrentType()
        {
            // A picker with no selection (-1) counts as the first entry, Text.
            var i = Math.Max(0, _type.SelectedIndex);
            return Types[i].Type;
        }

        /// <summary>
        /// Reads the current control values into a new definition; the label is trimmed and a null
        /// entry becomes empty.
        /// </summary>
        public CustomFieldDef ToDef() => new()
        {
            Id = _id,
            Label = _label.Text?.Trim() ?? "",
            Type = CurrentType(),
            Required = _required.IsToggled,
            Options = CurrentType() == CustomFieldType.Select
                ? ((_options.Text ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList())
                : new List<string>()
        };
    }
}
