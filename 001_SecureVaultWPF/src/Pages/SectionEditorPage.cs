/*
 * Builds a page for creating or editing one custom section: its name, icon, colour chip and an
 * ordered list of field definitions, each edited through a FieldRow card. The constructor builds
 * every control first and then, for an existing section, copies its stored values in. Rows live in
 * _rows, and every add, move or remove re-renders them through RenderFields. Saving, duplicating,
 * reordering and deleting each load the whole vault with App.Vault.Load, change it, and write it
 * back with SaveAsync before telling the MainWindow to navigate or refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using SecureVault.WPF.Controls;
using SecureVault.WPF.Services;
using SecureVault.WPF.Views;
using Wpf = System.Windows.Controls;

namespace SecureVault.WPF.Pages;

/// <summary>
/// Editor vlastnej sekcie: názov + ikona + farba + skladateľné polia. Null = nová sekcia.
/// </summary>
public class SectionEditorPage : Page
{
    /// <summary>
    /// Null means a new section is being created. It decides which blocks BuildUI adds (templates
    /// only for new, management only for existing) and which branch OnSave takes.
    /// </summary>
    private readonly Guid? _sectionId;

    private PlaceholderTextBox _nameBox = null!;
    private PlaceholderTextBox _iconBox = null!;
    private StackPanel _fieldsPanel = null!;
    private ScrollViewer _scroller = null!;
    /// <summary>
    /// Holds the colour that will be saved. It starts at the first chip and is changed only through
    /// SelectColor, so the highlighted chip and the stored value move together.
    /// </summary>
    private string _color = ChipColors[0];
    /// <summary>
    /// Maps each chip hex string to its round border, filled while BuildUI creates the chips.
    /// SelectColor walks it to restyle every chip.
    /// </summary>
    private readonly Dictionary<string, Border> _chipBorders = [];
    /// <summary>
    /// The source of truth for field order. _fieldsPanel is only a mirror that RenderFields
    /// rebuilds from this list, and CollectFields reads rows in this order when saving.
    /// </summary>
    private readonly List<FieldRow> _rows = [];

    private static readonly string[] IconPresets = ["📂", "👤", "🖥️", "🔑", "🎫", "📶", "🏦", "🔌", "🪪", "📇", "🗂️", "🧾", "💼", "🔐", "🌐", "📱"];
    /// <summary>
    /// Index 0 is the default colour, both for a new page and for a stored section whose colour is
    /// blank.
    /// </summary>
    private static readonly string[] ChipColors = ["#4F8EF7", "#34D399", "#F87171", "#A78BFA", "#FB923C", "#8892A4"];

    public SectionEditorPage(Guid? sectionId)
    {
        // The id must be set before BuildUI, because the heading text and the optional blocks
        // depend on whether it is null.
        _sectionId = sectionId;
        SetResourceReference(BackgroundProperty, "BgDark");
        // BuildUI has to run before LoadExisting, which writes into _nameBox and _iconBox and
        // calls RenderFields on _fieldsPanel; all of these are null until BuildUI creates them.
        BuildUI();
        LoadExisting();
    }

    private void BuildUI()
    {
        var panel = new StackPanel { Margin = new Thickness(32, 24, 32, 24), MaxWidth = 640 };

        panel.Children.Add(new TextBlock
        {
            Text = _sectionId is null ? Loc.T("Nová sekcia") : Loc.T("Upraviť sekciu"),
            FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6)
        });
        var intro = new TextBlock
        {
            Text = Loc.T("Sekcia je vlastná záložka v bočnom menu. Určíš jej názov, ikonu a polia, ktoré bude mať každá položka v nej."),
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 22)
        };
        intro.SetResourceReference(TextBlock.ForegroundProperty, "TextSec");
        panel.Children.Add(intro);

        // Templates are offered only while creating, because applying one replaces the name, icon,
        // colour and every field row.
        if (_sectionId is null)
        {
            panel.Children.Add(CustomUx.Muted(Loc.T("ZAČAŤ ZO ŠABLÓNY (nepovinné)"), 4));
            var tg = new WrapPanel { Margin = new Thickness(0, 0, 0, 20) };
            foreach (var t in CustomSectionTemplates.All)
            {
                var b = new Button
                {
                    Content = t.Icon + "  " + Loc.T(t.Name),
                    Height = 34,
                    Margin = new Thickness(0, 0, 8, 8),
                    Padding = new Thickness(12, 0, 12, 0),
                    ToolTip = Loc.T("Predvyplní názov, ikonu a polia – všetko sa dá potom upraviť")
                };
                b.SetResourceReference(FrameworkElement.StyleProperty, "BtnGhost");
                // Each button keeps its own template, because a foreach variable is captured fresh
                // on every iteration.
                b.Click += (_, _) => ApplyTemplate(t.Key);
                tg.Children.Add(b);
            }
            panel.Children.Add(tg);
        }

        _nameBox = new PlaceholderTextBox { Height = 40, PlaceholderText = Loc.T("napr. Zákazníci, Servery, Licencie…") };
        panel.Children.Add(CustomUx.Muted(Loc.T("NÁZOV SEKCIE"), 4));
        panel.Children.Add(_nameBox);

        panel.Children.Add(new Border { Height = 14 });
        _iconBox = new PlaceholderTextBox { Height = 40, Width = 70, HorizontalAlignment = HorizontalAlignment.Left, Text = "📂", ToolTip = Loc.T("Ikona sekcie – vyber nižšie alebo vlož vlastný emoji") };
        var presets = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var icon in IconPresets)
        {
            var ib = new Button { Content = icon, Width = 38, Height = 34, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(0), FontSize = 15, ToolTip = Loc.T("Použiť túto ikonu") };
            ib.SetResourceReference(FrameworkElement.StyleProperty, "BtnGhost");
            // A preset only overwrites the text box, so the user can still type any other emoji in
            // its place.
            ib.Click += (_, _) => _iconBox.Text = icon;
            presets.Children.Add(ib);
        }
        panel.Children.Add(CustomUx.Muted(Loc.T("IKONA"), 4));
        panel.Children.Add(_iconBox);
        panel.Children.Add(presets);

        panel.Children.Add(new Border { Height = 14 });
        panel.Children.Add(CustomUx.Muted(Loc.T("FARBA"), 4));
        var colors = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 16) };
        foreach (var hex in ChipColors)
        {
            // Each chip is 26 by 26 with a radius of 13, which makes it a circle. Its fill is
            // parsed from the hex string by ColorConverter.
            var b = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                Margin = new Thickness(0, 0, 10, 0), Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new Thickness(2)
            };
            b.SetResourceReference(Border.BorderBrushProperty, "BorderLight");
            b.MouseLeftButtonDown += (_, _) => SelectColor(hex);
            // The chip is keyed by its exact hex string. SelectColor compares keys with ordinal
            // equality, so a stored colour that is not one of the six leaves every chip
            // unhighlighted, while _color still keeps that value and saves it back unchanged.
            _chipBorders[hex] = b;
            colors.Children.Add(b);
        }
        panel.Children.Add(colors);
        // This runs after every chip exists, so the default colour's chip gets its highlight.
        // LoadExisting may later move the highlight to another chip.
        SelectColor(_color);

        panel.Children.Add(CustomUx.Muted(Loc.T("POLIA POLOŽKY"), 22));
        var fieldsHint = new TextBlock
        {
            Text = Loc.T("Toto sú kolónky, ktoré vyplníš pri každej položke v tejto sekcii (napr. Heslo, E-mail, Poznámka)."),
            FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
        };
        fieldsHint.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
        panel.Children.Add(fieldsHint);
        _fieldsPanel = new StackPanel();
        panel.Children.Add(_fieldsPanel);

        var addFieldBtn = new Button
        {
            Content = Loc.T("＋ Pridať pole") + "  ▾",
            Height = 36, Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 0, 16, 0),
            ToolTip = Loc.T("Vyber typ nového poľa")
        };
        addFieldBtn.SetResourceReference(FrameworkElement.StyleProperty, "BtnGhost");
        var addMenu = new ContextMenu();
        // Each catalog entry becomes one menu item. Clicking it appends a row whose type is that
        // entry and whose label is the type's default label, re-renders the list and scrolls to
        // the end so the new card is visible.
        foreach (var (ct, label, desc) in FieldTypeCatalog)
        {
            var mi = new MenuItem { Header = BuildTypeMenuHeader(Loc.T(label), Loc.T(desc)) };
            mi.Click += (_, _) =>
            {
                _rows.Add(new FieldRow(new CustomFieldDef { Type = ct, Label = DefaultFieldLabel(ct) }, this));
                RenderFields();
                ScrollToBottom();
            };
            addMenu.Items.Add(mi);
        }
        // A ContextMenu does not open on a left click by itself, so the click handler anchors the
        // menu below the button and opens it.
        addFieldBtn.Click += (_, _) => { addMenu.PlacementTarget = addFieldBtn; addMenu.Placement = Wpf.Primitives.PlacementMode.Bottom; addMenu.IsOpen = true; };
        panel.Children.Add(addFieldBtn);

        var save = new Button { Content = Loc.T("💾  Uložiť sekciu"), Height = 44, Margin = new Thickness(0, 24, 0, 0), FontSize = 14 };
        save.SetResourceReference(FrameworkElement.StyleProperty, "BtnPrimary");
        save.Click += OnSave;
        panel.Children.Add(save);

        // Reordering, duplicating and deleting need a stored section, so these controls are built
        // only when an id was given.
        if (_sectionId is not null)
        {
            panel.Children.Add(CustomUx.Muted(Loc.T("SPRÁVA SEKCIE"), 22));

            var menuRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            var menuLabel = new TextBlock { Text = Loc.T("Poradie v bočnom menu:"), VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Margin = new Thickness(0, 0, 8, 0) };
            menuLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextSec");
            var up = new Button { Content = "↑", Width = 34, Height = 32, Padding = new Thickness(0), FontSize = 13, Margin = new Thickness(0, 0, 4, 0), ToolTip = Loc.T("Posunúť sekciu vyššie v menu") };
            up.SetResourceReference(FrameworkElement.StyleProperty, "BtnGhost");
            // The handler is async void, like any event handler. It awaits MoveInMenu so the save
            // finishes before the navigation refresh and the toast.
            up.Click += async (_, _) => await MoveInMenu(-1);
            var down = new Button { Content = "↓", Width = 34, Height = 32, Padding = new Thickness(0), FontSize = 13, ToolTip = Loc.T("Posunúť sekciu nižšie v menu") };
            down.SetResourceReference(FrameworkElement.StyleProperty, "BtnGhost");
            down.Click += async (_, _) => await MoveInMenu(1);
            menuRow.Children.Add(menuLabel);
            menuRow.Children.Add(up);
            menuRow.Children.Add(down);
            panel.Children.Add(menuRow);

            var dup = new Button { Content = Loc.T("Duplikovať sekciu"), Height = 36, Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 0, 16, 0), ToolTip = Loc.T("Vytvorí novú sekciu s rovnakými poľami (položky sa nekopírujú)") };
            dup.SetResourceReference(FrameworkElement.StyleProperty, "BtnGhost");
            dup.Click += async (_, _) => await Duplicate();
            panel.Children.Add(dup);

            var zone = new Border { Padding = new Thickness(14), Margin = new Thickness(0, 6, 0, 0), BorderThickness = new Thickness(1) };
            zone.SetResourceReference(FrameworkElement.StyleProperty, "Card");
            zone.SetResourceReference(Border.BorderBrushProperty, "ErrorBorder");
            var zg = new Grid();
            zg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            zg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var zt = new TextBlock { Text = Loc.T("Zmazať celú sekciu aj s položkami"), VerticalAlignment = VerticalAlignment.Center, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            var del = new Button { Content = Loc.T("Zmazať sekciu"), Height = 34, Padding = new Thickness(14, 0, 14, 0), FontSize = 12 };
            del.SetResourceReference(FrameworkElement.StyleProperty, "BtnDanger");
            del.Click += OnDelete;
            Grid.SetColumn(del, 1);
            zg.Children.Add(zt);
            zg.Children.Add(del);
            zone.Child = zg;
            panel.Children.Add(zone);
        }

        // The scroller is kept in a field so ScrollToBottom can reach it after a field is added.
        _scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
        Content = _scroller;
    }

    private void LoadExisting()
    {
        // A new section has nothing to load, so the defaults set by BuildUI stay in place.
        if (_sectionId is null) return;
        var data = App.Vault.Load();
        var sec = data.CustomSections.FirstOrDefault(s => s.Id == _sectionId);
        // The section may have been deleted. While the constructor is still running the page is
        // not yet placed in a window, so the close call is queued on the dispatcher to run once
        // Window.GetWindow can find the MainWindow.
        if (sec is null)
        {
            Dispatcher.BeginInvoke(() => (Window.GetWindow(this) as MainWindow)?.CloseDeletedSection());
            return;
        }
        _nameBox.Text = sec.Name;
        _iconBox.Text = sec.Icon;
        // A blank stored colour falls back to the first chip, so one chip is always highlighted
        // and a real colour gets saved.
        SelectColor(string.IsNullOrWhiteSpace(sec.Color) ? ChipColors[0] : sec.Color);
        _rows.Clear();
        foreach (var f in sec.Fields)
            _rows.Add(new FieldRow(new CustomFieldDef { Id = f.Id, Label = f.Label, Type = f.Type, Required = f.Required, Options = new List<string>(f.Options) }, this));
        RenderFields();
    }

    /// <summary>
    /// Replaces the name, icon, colour and every row with those of the chosen template. No Id is
    /// copied, so the template's fields enter the rows with whatever Id a new CustomFieldDef gets.
    /// </summary>
    private void ApplyTemplate(string key)
    {
        var sec = CustomSectionTemplates.Build(key);
        _nameBox.Text = Loc.T(sec.Name);
        _iconBox.Text = sec.Icon;
        SelectColor(sec.Color);
        _rows.Clear();
        foreach (var f in sec.Fields)
            _rows.Add(new FieldRow(new CustomFieldDef { Label = Loc.T(f.Label), Type = f.Type, Required = f.Required, Options = new List<string>(f.Options) }, this));
        RenderFields();
        // The {0} placeholder receives the number of rows now present.
        Toast(Loc.T("Šablóna načítaná ({0} polí) – uprav podľa seba a ulož.", _rows.Count));
    }

    /// <summary>
    /// Rebuilds the whole field list from _rows. Each row learns whether it is first or last so its
    /// arrows can be disabled: with three rows, row 0 loses ↑ and row 2 loses ↓, and a single row
    /// loses both. An empty list shows a hint in place of cards.
    /// </summary>
    internal void RenderFields()
    {
        _fieldsPanel.Children.Clear();
        for (var i = 0; i < _rows.Count; i++)
        {
            _rows[i].SetPosition(i == 0, i == _rows.Count - 1);
            _fieldsPanel.Children.Add(_rows[i].Root);
        }
        if (_rows.Count == 0)
        {
            var hint = new TextBlock { Text = Loc.T("Zatiaľ žiadne polia. Pridaj pole alebo použi šablónu."), FontSize = 11, Margin = new Thickness(0, 2, 0, 6) };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            _fieldsPanel.Children.Add(hint);
        }
    }

    /// <summary>
    /// Swaps a row with its neighbour. Example: rows A, B, C with MoveRow(C, -1) gives i = 2 and j
    /// = 1, so the list becomes A, C, B. A row that is not in the list (i = -1) or a move past
    /// either end returns without a change.
    /// </summary>
    internal void MoveRow(FieldRow row, int delta)
    {
        var i = _rows.IndexOf(row);
        var j = i + delta;
        if (i < 0 || j < 0 || j >= _rows.Count) return;
        (_rows[i], _rows[j]) = (_rows[j], _rows[i]);
        RenderFields();
    }

    /// <summary>
    /// Removing a row that is not in the list changes nothing, but the list is re-rendered anyway.
    /// </summary>
    internal void RemoveRow(FieldRow row)
    {
        _rows.Remove(row);
        RenderFields();
    }

    /// <summary>
    /// Records the chosen colour and restyles every chip. The selected chip gets the TextPri border
    /// and is scaled by 1.12 around its centre (13, 13, half of its 26-pixel size); all others go
    /// back to BorderLight with no transform.
    /// </summary>
    private void SelectColor(string hex)
    {
        _color = hex;
        foreach (var (k, b) in _chipBorders)
        {
            if (k == hex)
            {
                b.SetResourceReference(Border.BorderBrushProperty, "TextPri");
                b.RenderTransform = new ScaleTransform(1.12, 1.12, 13, 13);
            }
            else
            {
                b.SetResourceReference(Border.BorderBrushProperty, "BorderLight");
                b.RenderTransform = null;
            }
        }
    }

    /// <summary>Posbiera a skonsoliduje polia z aktuálnych riadkov. freshIds = nové Id (pri duplikovaní,
    /// aby nekolidovali s originálom). Vráti null, ak pole typu Výber nemá žiadnu možnosť.</summary>
    private List<CustomFieldDef>? CollectFields(bool freshIds)
    {
        var fields = new List<CustomFieldDef>();
        foreach (var r in _rows)
        {
            // ToDef reads the row's current controls, so unsaved edits are included.
            var def = r.ToDef();
            // A blank label is replaced with the default for its type, so a saved field never has
            // an empty name.
            if (string.IsNullOrWhiteSpace(def.Label)) def.Label = DefaultFieldLabel(def.Type);
            // One Select field with no options stops the whole collection: the toast names the
            // field and null is returned, so the caller saves nothing.
            if (def.Type == CustomFieldType.Select && def.Options.Count == 0)
            {
                Toast(Loc.T("Pole '{0}' typu Výber potrebuje aspoň jednu možnosť.", def.Label), true);
                return null;
            }
            // Fresh ids are requested only when duplicating, so the copy's fields do not share ids
            // with the original section.
            if (freshIds) def.Id = Guid.NewGuid();
            fields.Add(def);
        }
        return fields;
    }

    /// <summary>
    /// Validates the name and fields, then either adds a new section or overwrites the stored one,
    /// logs the change, saves the vault, opens the saved section and shows a toast. Each early
    /// return leaves the vault untouched.
    /// </summary>
    private async void OnSave(object s, RoutedEventArgs e)
    {
        var name = _nameBox.Text?.Trim() ?? "";
        // Only the trimmed name is checked; a name made only of spaces counts as empty.
        if (name.Length == 0) { Toast(Loc.T("Zadaj názov sekcie."), true); return; }
        // A blank icon box is saved as the folder emoji, so a section always has an icon.
        var icon = string.IsNullOrWhiteSpace(_iconBox.Text) ? "📂" : _iconBox.Text.Trim();
        var fields = CollectFields(false);
        // CollectFields has already shown the reason, so there is nothing more to report here.
        if (fields is null) return;

        var data = App.Vault.Load();
        Guid targetId;
        if (_sectionId is null)
        {
            var sec = new CustomSection
            {
                Name = name, Icon = icon, Color = _color,
                Fields = fields,
                SortOrder = data.CustomSections.Count == 0 ? 0 : data.CustomSections.Max(x => x.SortOrder) + 1
            };
            data.CustomSections.Add(sec);
            App.Vault.Log(data, "CustomSectionCreated", name);
            // The new section's Id is taken from the object just added, so the window can navigate
            // to it after saving.
            targetId = sec.Id;
        }
        else
        {
            // The vault is loaded again here, so the section is looked up fresh; if it was deleted
            // meanwhile, nothing is written.
            var sec = data.CustomSections.FirstOrDefault(x => x.Id == _sectionId);
            if (sec is null) { Toast(Loc.T("Sekcia už neexistuje."), true); return; }
            sec.Name = name;
            sec.Icon = icon;
            sec.Color = _color;
            sec.Fields = fields;
            sec.UpdatedAt = DateTime.UtcNow;
            App.Vault.Log(data, "CustomSectionUpdated", name);
            targetId = sec.Id;
        }
        // The save finishes before navigation, so the section that opens shows the stored state.
        await App.Vault.SaveAsync(data);
        (Window.GetWindow(this) as MainWindow)?.OpenCustomSection(targetId);
        Toast(Loc.T("Sekcia uložená"));
    }

    /// <summary>Nová sekcia s rovnakými poľami (bez kopírovania položiek). Skopírovať "štruktúru" je
    /// často rýchlejšie než tvoriť podobnú sekciu od nuly.</summary>
    private async Task Duplicate()
    {
        // Duplicating needs a stored section as its source; the fields themselves come from the
        // current rows, unsaved edits included.
        if (_sectionId is null) return;
        var fields = CollectFields(true);
        if (fields is null) return;
        // The copy's name is the current name plus a localised suffix. An empty name box still
        // yields a name made of the suffix alone, so this path skips the non-empty check that
        // OnSave makes.
        var name = (_nameBox.Text?.Trim() ?? "") + " " + Loc.T("(kópia)");
        var icon = string.IsNullOrWhiteSpace(_iconBox.Text) ? "📂" : _iconBox.Text.Trim();
        var data = App.Vault.Load();
        // Only the section definition is created. No items are added, and the copy goes to the end
        // of the menu by the same max plus one rule as OnSave.
        var sec = new CustomSection
        {
            Name = name, Icon = icon, Color = _color,
            Fields = fields,
            SortOrder = data.CustomSections.Count == 0 ? 0 : data.CustomSections.Max(x => x.SortOrder) + 1
        };
        data.CustomSections.Add(sec);
        App.Vault.Log(data, "CustomSectionDuplicated", name);
        await App.Vault.SaveAsync(data);
        (Window.GetWindow(this) as MainWindow)?.OpenCustomSection(sec.Id);
        Toast(Loc.T("Sekcia zduplikovaná"));
    }

    /// <summary>Posunie sekciu v bočnom menu o jedno miesto (rovnaké poradie ako v navigácii).</summary>
    private async Task MoveInMenu(int delta)
    {
        // Reordering works on the stored list, not on the editor's state, so it needs no save of
        // the form first.
        if (_sectionId is null) return;
        var data = App.Vault.Load();
        // The sort matches the navigation order: SortOrder first, then CreatedAt as the
        // tie-breaker for equal values.
        var ordered = data.CustomSections.OrderBy(x => x.SortOrder).ThenBy(x => x.CreatedAt).ToList();
        var i = ordered.FindIndex(x => x.Id == _sectionId);
        var j = i + delta;
        // Moving the first section up or the last one down, or a section missing from the vault,
        // changes nothing.
        if (i < 0 || j < 0 || j >= ordered.Count) return;
        (ordered[i], ordered[j]) = (ordered[j], ordered[i]);
        // Every SortOrder is rewritten to its position after the swap. This also removes ties and
        // gaps: stored values 0, 0 and 5 become 0, 1 and 2.
        for (var k = 0; k < ordered.Count; k++) ordered[k].SortOrder = k;
        await App.Vault.SaveAsync(data);
        (Window.GetWindow(this) as MainWindow)?.RefreshCustomSectionNav();
        Toast(Loc.T("Poradie zmenené"));
    }

    /// <summary>
    /// Counts the section's items, asks for confirmation in a danger-styled dialog, and only then
    /// deletes the section and closes the page. A cancelled dialog leaves everything as it was.
    /// </summary>
    private async void OnDelete(object s, RoutedEventArgs e)
    {
        if (_sectionId is null) return;
        var data = App.Vault.Load();
        var sec = data.CustomSections.FirstOrDefault(x => x.Id == _sectionId);
        // The count covers all custom items whose SectionId matches, and it is shown in the
        // confirmation text.
        var cnt = data.CustomItems.Count(i => i.SectionId == _sectionId);
        if (!ThemedDialog.Confirm(Window.GetWindow(this), Loc.T("Zmazať sekciu „{0}“ aj s jej {1} položkami? Nedá sa vrátiť späť.", sec?.Name ?? "", cnt), Loc.T("Zmazať sekciu"), null, danger: true)) return;
        await CustomItemOps.DeleteSectionAsync(_sectionId.Value);
        (Window.GetWindow(this) as MainWindow)?.CloseDeletedSection();
    }

    /// <summary>
    /// Toasts go through the hosting MainWindow; when the page is not hosted there, the message is
    /// dropped.
    /// </summary>
    private void Toast(string m, bool err = false) => (Window.GetWindow(this) as MainWindow)?.Toast(m, err);

    /// <summary>Preddefinovaný popisok pre nové pole (aby nová sekcia nemala prázdne poľa).</summary>
    internal static string DefaultFieldLabel(CustomFieldType t) => Loc.T(t switch
    {
        CustomFieldType.Login => "Prihlásenie",
        CustomFieldType.Secret => "Heslo",
        CustomFieldType.Note => "Poznámka",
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

    /// <summary>
    /// Builds a two-line menu header: the type name in semibold, with a smaller muted description
    /// under it.
    /// </summary>
    private static object BuildTypeMenuHeader(string label, string desc)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
        sp.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, FontSize = 12.5 });
        var d = new TextBlock { Text = desc, FontSize = 11, Margin = new Thickness(0, 1, 0, 0) };
        d.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
        sp.Children.Add(d);
        return sp;
    }

    /// <summary>Posunie obsah sekcie na koniec — nové pole pribudne dole a hneď ho vidno.</summary>
    private void ScrollToBottom() => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => _scroller.ScrollToEnd());

    /// <summary>Ako typ poľa vyzerá v katalógu pri pridávaní (výber hneď v rozbaľovacom menu).</summary>
    private static readonly (CustomFieldType type, string label, string desc)[] FieldTypeCatalog =
    [
        (CustomFieldType.Text,     "Text",          "Krátky text – meno, číslo účtu, ID…"),
        (CustomFieldType.Login,    "Meno + heslo",  "Prihlasovacie meno a heslo spolu (napr. na stanicu)"),
        (CustomFieldType.Secret,   "Heslo / tajné", "Skryté, s meradlom sily a generátorom"),
        (CustomFieldType.Note,     "Dlhý text",     "Viacriadkový – adresa, poznámka, kľúč"),
        (CustomFieldType.File,     "Súbor / obrázok","Priložený zašifrovaný súbor alebo obrázok"),
        (CustomFieldType.Url,      "URL",           "Webový odkaz, dá sa otvoriť v prehliadači"),
        (CustomFieldType.Email,    "E-mail",        "E-mailová adresa"),
        (CustomFieldType.Phone,    "Telefón",       "Telefónne číslo"),
        (CustomFieldType.Number,   "Číslo",         "Číselná hodnota – port, počet, suma"),
        (CustomFieldType.Date,     "Dátum",         "Dátum vo formáte DD.MM.RRRR"),
        (CustomFieldType.Select,   "Výber",         "Jedna z prednastavených možností"),
        (CustomFieldType.Totp,     "TOTP 2FA",      "Overovací kód – generuje sa naživo"),
    ];

    /// <summary>Jeden riadok editora poľa: názov + typ + povinnosť + možnosti (len pre Výber).</summary>
    internal sealed class FieldRow
    {
        /// <summary>
        /// The page that owns this row. Move and remove requests go back to it, because only the
        /// page can change _rows and re-render.
        /// </summary>
        private readonly SectionEditorPage _owner;
        private readonly PlaceholderTextBox _label;
        private readonly Wpf.ComboBox _type;
        private readonly Wpf.Button _required;
        private readonly PlaceholderTextBox _options;
        private readonly StackPanel _optionsRow;
        /// <summary>
        /// The field's Id is kept unchanged so ToDef returns it with the definition; duplication
        /// replaces it later in CollectFields.
        /// </summary>
        private readonly Guid _id;
        private readonly Wpf.Button _up, _down;
        /// <summary>
        /// Required state is held here rather than in a control, and the toggle button only
        /// displays it.
        /// </summary>
        private bool _isRequired;

        /// <summary>
        /// The card that RenderFields places into the page's field panel.
        /// </summary>
        public Border Root { get; }

        /// <summary>
        /// Builds the card from a definition: label and type on top, a required toggle with move
        /// and remove buttons below, and an options box that shows only for Select.
        /// </summary>
        public FieldRow(CustomFieldDef def, SectionEditorPage owner)
        {
            _owner = owner;
            _id = def.Id;
            _isRequired = def.Required;

            // Názov poľa — prázdny sa pri uložení nahradí predvoleným popiskom (CollectFields).
            _label = new PlaceholderTextBox
            {
                Text = def.Label,
                PlaceholderText = Loc.T("Názov poľa (napr. „E-mail“)"),
                MinHeight = 36, MaxHeight = 96,
                TextWrapping = TextWrapping.Wrap, AcceptsReturn = false,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalScrollBarVisibility = Wpf.ScrollBarVisibility.Auto,
                VerticalAlignment = VerticalAlignment.Top
            };

            _type = new Wpf.ComboBox
            {
                Height = 36, Width = 190, Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = Loc.T("Typ poľa – určuje, ako sa vypĺňa a zobrazuje")
            };
            foreach (var (ct, lb) in Types)
                _type.Items.Add(new Wpf.ComboBoxItem { Content = Loc.T(lb), Tag = ct });
            // Selects the item whose Tag matches the definition's type. If none matches, the first
            // item (Text) is selected. This happens before SelectionChanged is subscribed, because
            // the handler reads _optionsRow, which does not exist yet.
            _type.SelectedItem = _type.Items.OfType<Wpf.ComboBoxItem>().FirstOrDefault(i => i.Tag is CustomFieldType ct && ct == def.Type) ?? _type.Items[0];
            _type.SelectionChanged += (_, _) => UpdateOptionsVisibility();

            // Horný riadok — názov a typ
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_type, 1);
            top.Children.Add(_label);
            top.Children.Add(_type);

            // Spodný riadok — označenie povinnosti, presun a odstránenie
            _required = new Wpf.Button { Height = 30, MinWidth = 96, Padding = new Thickness(12, 0, 12, 0), FontSize = 11, FontWeight = FontWeights.SemiBold, ToolTip = Loc.T("Povinné pole – položku nepôjde uložiť, kým nie je vyplnené") };
            SetRequiredVisual();
            // Each click flips the flag and restyles the button; the new value reaches the page
            // only through ToDef.
            _required.Click += (_, _) => { _isRequired = !_isRequired; SetRequiredVisual(); };

            // MoveRow re-renders the list, and that updates the enabled state of these arrows
            // through SetPosition.
            _up = MiniBtn("↑", Loc.T("Presunúť pole vyššie"), () => _owner.MoveRow(this, -1));
            _down = MiniBtn("↓", Loc.T("Presunúť pole nižšie"), () => _owner.MoveRow(this, 1));
            var del = new Wpf.Button { Content = Loc.T("Odstrániť"), Height = 30, Padding = new Thickness(12, 0, 12, 0), FontSize = 11, Margin = new Thickness(8, 0, 0, 0), ToolTip = Loc.T("Odstrániť toto pole zo sekcie") };
            del.SetResourceReference(FrameworkElement.StyleProperty, "BtnGhost");
            // The red brush is looked up once with FindResource rather than bound by resource
            // reference, so it does not follow a later change to that resource.
            del.Foreground = (Brush)System.Windows.Application.Current.FindResource("Red");
            del.Click += (_, _) => _owner.RemoveRow(this);

            var actions = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var rightSide = new StackPanel { Orientation = Orientation.Horizontal };
            rightSide.Children.Add(_up);
            rightSide.Children.Add(_down);
            rightSide.Children.Add(del);
            Grid.SetColumn(rightSide, 2);
            actions.Children.Add(_required);
            actions.Children.Add(rightSide);

            // Možnosti výberu
            _options = new PlaceholderTextBox
            {
                Text = string.Join(", ", def.Options),
                PlaceholderText = "napr. Malé, Stredné, Veľké",
                Height = 34, Margin = new Thickness(0, 4, 0, 0)
            };
            // The heading tells the user that options are separated by commas, which is the rule
            // ToDef applies when splitting.
            var optHeading = new TextBlock { Text = Loc.T("MOŽNOSTI VÝBERU (ODDELENÉ ČIARKOU)"), FontSize = 9, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0) };
            optHeading.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            _optionsRow = new StackPanel();
            _optionsRow.Children.Add(optHeading);
            _optionsRow.Children.Add(_options);

            Root = new Border { Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10) };
            Root.SetResourceReference(FrameworkElement.StyleProperty, "Card");
            var inner = new StackPanel();
            inner.Children.Add(top);
            inner.Children.Add(actions);
            inner.Children.Add(_optionsRow);
            Root.Child = inner;
            // This runs last, once _optionsRow and _options exist, so the options block starts out
            // hidden unless the type is Select.
            UpdateOptionsVisibility();
        }

        /// <summary>
        /// Called on every render so the arrows match the row's current place.
        /// </summary>
        public void SetPosition(bool isFirst, bool isLast)
        {
            _up.IsEnabled = !isFirst;
            _down.IsEnabled = !isLast;
        }

        /// <summary>
        /// Switches both the text and the style, so a required field shows a primary button with a
        /// check mark and an optional one shows a ghost button.
        /// </summary>
        private void SetRequiredVisual()
        {
            _required.Content = _isRequired ? "✓  " + Loc.T("Povinné") : Loc.T("Nepovinné");
            _required.SetResourceReference(FrameworkElement.StyleProperty, _isRequired ? "BtnPrimary" : "BtnGhost");
        }

        /// <summary>
        /// Collapsing the block hides the options but keeps their text, so switching back to Select
        /// brings the typed options back; ToDef ignores the text for any other type.
        /// </summary>
        private void UpdateOptionsVisibility()
        {
            var show = CurrentType() == CustomFieldType.Select;
            _optionsRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            _options.PlaceholderText = show ? "napr. Malé, Stredné, Veľké" : "";
        }

        /// <summary>
        /// Falls back to Text if no tagged item is selected.
        /// </summary>
        private CustomFieldType CurrentType()
            => _type.SelectedItem is Wpf.ComboBoxItem { Tag: CustomFieldType t } ? t : CustomFieldType.Text;

        /// <summary>
        /// Builds a new definition from the current controls. Options are split on commas only for
        /// Select, with entries trimmed and empty ones dropped: "Malé, , Veľké ," gives two
        /// options. Every other type gets an empty list.
        /// </summary>
        public CustomFieldDef ToDef()
        {
            var t = CurrentType();
            return new CustomFieldDef
            {
                Id = _id,
                Label = _label.Text?.Trim() ?? "",
                Type = t,
                Required = _isRequired,
                Options = t == CustomFieldType.Select
                    ? (_options.Text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                    : []
            };
        }

        /// <summary>
        /// Creates a compact ghost-styled button that runs the given action when clicked.
        /// </summary>
        private static Wpf.Button MiniBtn(string glyph, string tip, Action onClick)
        {
            var b = new Wpf.Button { Content = glyph, Height = 30, Width = 32, Padding = new Thickness(0), Margin = new Thickness(4, 0, 0, 0), FontSize = 12, ToolTip = tip };
            b.SetResourceReference(FrameworkElement.StyleProperty, "BtnGhost");
            b.Click += (_, _) => onClick();
            return b;
        }

        /// <summary>
        /// Sets the order of the type combo box. Its first entry, Text, is also the selection used
        /// when a definition's type is not found here.
        /// </summary>
        private static readonly (CustomFieldType type, string label)[] Types =
        [
            (CustomFieldType.Text,    "Text"),
            (CustomFieldType.Login,   "Meno + heslo"),
            (CustomFieldType.Secret,  "Heslo / tajné"),
            (CustomFieldType.Note,    "Dlhý text"),
            (CustomFieldType.File,    "Súbor / obrázok"),
            (CustomFieldType.Url,     "URL"),
            (CustomFieldType.Email,   "E-mail"),
            (CustomFieldType.Phone,   "Telefón"),
            (CustomFieldType.Number,  "Číslo"),
            (CustomFieldType.Date,    "Dátum"),
            (CustomFieldType.Select,  "Výber"),
            (CustomFieldType.Totp,    "TOTP 2FA"),
        ];
    }
}
