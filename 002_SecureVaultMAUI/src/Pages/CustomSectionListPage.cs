/*
 * Shows the items of one custom vault section, with text search, tag chips, swipe-to-delete and a
 * menu to edit, export, import, duplicate or delete the section. The section is never cached:
 * `Section` and `Load` re-read the vault each time, so the page always reflects the latest saved
 * data. Every change follows the same path: load the vault, change it, log, save, then call `Load`
 * again. The search text and `_activeTag` are the shared filter state that every `Load` call
 * applies. `Build` must run before `Load`, because `Load` writes to the controls it creates.
 */
using SecureVault.MAUI.Services;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI.Pages;

/// Zoznam položiek jednej vlastnej sekcie s filtrom podľa tagov a vyhľadávaním.
public class CustomSectionListPage : ContentPage {
    /// <summary>
    /// Every item query and child page is scoped by this id, matched against
    /// `CustomItem.SectionId`.
    /// </summary>
    readonly Guid _sectionId;
    CollectionView _cv = null!;
    Entry _search = null!;
    Label _empty = null!;
    HorizontalStackLayout _tagBar = null!;
    ScrollView _tagScroll = null!;
    /// <summary>
    /// Holds the selected tag chip, or null for no tag filter; it is compared case-insensitively
    /// and reset by `RebuildTagBar` when no item carries it any more.
    /// </summary>
    string? _activeTag;
    readonly CsSubtitleConverter _subConv;

    public CustomSectionListPage(Guid sectionId) {
        _sectionId = sectionId;
        _subConv = new CsSubtitleConverter(sectionId);
        BackgroundColor = Theme.BgDark;
        // Falls back to a generic localized title when the section is missing; `OnAppearing` sets
        // the real name again on each appearance.
        Title = Section?.Name ?? Loc.T("Sekcia");
        ToolbarItems.Add(new ToolbarItem { Text = "⋯", Command = new Command(async () => await OnMenu()) });
        Build();
    }

    /// <summary>
    /// Reloads the vault on every access and returns null once the section has been deleted, so
    /// callers must null-check each use.
    /// </summary>
    CustomSection? Section => App.Vault.Load().CustomSections.FirstOrDefault(s => s.Id == _sectionId);

    void Build() {
        // The accent is read once here and captured by the item template, so a later colour change
        // shows only on a newly built page.
        var accent = CsUx.ParseColor(Section?.Color);
        _search = new Entry { Placeholder = Loc.T("🔍  Hľadaj…"), Keyboard = Keyboard.Plain,
            PlaceholderColor = Theme.TextMuted, TextColor = Theme.TextPri, HeightRequest = 46 };
        _search.TextChanged += (_, e) => Load(e.NewTextValue);
        _tagBar = new HorizontalStackLayout { Spacing = 6, Padding = new Thickness(16, 0, 16, 8) };
        _tagScroll = new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = _tagBar, IsVisible = false };
        // The bottom margin of 90 is larger than the add button's 60 height plus its 24 margin, so
        // the last card can scroll clear of the button.
        _cv = new CollectionView { SelectionMode = SelectionMode.Single, Margin = new Thickness(16, 0, 16, 90) };
        _cv.ItemTemplate = new DataTemplate(() => {
            var card = new Border {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 }, StrokeThickness = 1,
                Stroke = Theme.BorderCol, BackgroundColor = Theme.BgCard, Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(14, 12),
            };
            var dot = new BoxView { WidthRequest = 8, HeightRequest = 8, CornerRadius = 4, Color = accent, VerticalOptions = LayoutOptions.Center };
            var title = new Label { FontFamily = "InterSemiBold", FontSize = 15, TextColor = Theme.TextPri, LineBreakMode = LineBreakMode.TailTruncation };
            title.SetBinding(Label.TextProperty, "Title");
            var sub = new Label { FontSize = 12, TextColor = Theme.TextMuted, LineBreakMode = LineBreakMode.TailTruncation };
            // Binding to "." hands the whole item to the converter rather than a single property.
            sub.SetBinding(Label.TextProperty, new Binding(".", converter: _subConv));
            var fav = new Label { Text = "★", FontSize = 12, TextColor = Theme.Yellow, VerticalOptions = LayoutOptions.Center };
            fav.SetBinding(Label.IsVisibleProperty, "IsFavourite");
            var grid = new Grid {
                ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) },
                ColumnSpacing = 10,
            };
            grid.Add(dot, 0, 0);
            grid.Add(new VerticalStackLayout { Spacing = 2, Children = { title, sub } }, 1, 0);
            grid.Add(fav, 2, 0);
            card.Content = grid;
            var swipe = new SwipeView { Content = card };
            var del = new SwipeItem { Text = Loc.T("Zmazať"), BackgroundColor = Theme.Red };
            // `BindingContext` is the item this recycled template row currently shows; the type
            // check skips the row if it holds anything else.
            del.Invoked += async (_, _) => { if (swipe.BindingContext is CustomItem it) await DeleteItem(it); };
            swipe.RightItems = new SwipeItems { del };
            return swipe;
        });
        _cv.SelectionChanged += async (_, e) => {
            if (e.CurrentSelection.FirstOrDefault() is CustomItem it) {
                // Clearing the selection lets the same item be tapped again; it re-raises this
                // event with an empty selection, which the pattern check ignores.
                _cv.SelectedItem = null;
                await Navigation.PushAsync(new CustomItemDetailPage(_sectionId, it));
            }
        };
        _empty = new Label { Text = Loc.T("Zatiaľ žiadne položky"), FontSize = 13, TextColor = Theme.TextMuted,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, IsVisible = false };
        var refresh = new RefreshView { Content = _cv };
        // `Load` runs synchronously, so the spinner can be stopped right after it.
        refresh.Refreshing += (_, _) => { Load(_search.Text); refresh.IsRefreshing = false; };
        var add = new Button { Text = "+", BackgroundColor = Theme.Blue, TextColor = Colors.White, CornerRadius = 30,
            WidthRequest = 60, HeightRequest = 60, FontSize = 30,
            HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.End, Margin = new Thickness(0, 0, 24, 24),
            Shadow = Theme.CardShadow };
        add.Clicked += async (_, _) => await Navigation.PushAsync(new CustomItemDetailPage(_sectionId, null));
        var root = new Grid {
            RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star) },
        };
        var top = root.At(Ui.SearchField(_search), 0, 0).At(_tagScroll, 0, 1);
        // All three children share one cell, so the add button floats over the list and the empty
        // label.
        Content = top.At(new Grid { Children = { refresh, _empty, add } }, 0, 2);
    }

    protected override void OnAppearing() {
        base.OnAppearing();
        // A section deleted elsewhere makes this page close itself instead of showing an empty
        // list.
        if (Section is null) { Navigation.PopAsync(); return; }
        Title = Section.Name;
        Load(_search?.Text ?? "");
    }

    /// <summary>
    /// Search matches the title, notes, any tag or any field value, case-insensitively; for example
    /// "bank" matches a tag "banking" or a value "BANK". The tag filter then needs an exact
    /// case-insensitive match. Favourites come first, then titles sorted A–Z. Any exception is
    /// swallowed, and the list keeps what it last showed.
    /// </summary>
    void Load(string f = "") {
        var sec = Section;
        if (sec is null) return;
        try {
            var all = App.Vault.Load().CustomItems.Where(i => i.SectionId == _sectionId).ToList();
            // Chips are built from all the section's items, not the filtered ones, so a search
            // doesn't hide them; this also runs before the tag filter, so a stale `_activeTag` is
            // cleared first.
            RebuildTagBar(all);
            var shown = all.AsEnumerable();
            if (!string.IsNullOrWhiteSpace(f))
                shown = shown.Where(i => i.Title.Contains(f, StringComparison.OrdinalIgnoreCase)
                    || i.Notes.Contains(f, StringComparison.OrdinalIgnoreCase)
                    || i.Tags.Any(tag => tag.Contains(f, StringComparison.OrdinalIgnoreCase))
                    || i.Values.Values.Any(v => v.Contains(f, StringComparison.OrdinalIgnoreCase)));
            if (_activeTag is not null)
                shown = shown.Where(i => i.Tags.Contains(_activeTag, StringComparer.OrdinalIgnoreCase));
            var list = shown.OrderByDescending(i => i.IsFavourite).ThenBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            _cv.ItemsSource = list;
            _empty.IsVisible = list.Count == 0;
            // This separates an empty section from a search or tag filter that matched nothing.
            _empty.Text = all.Count == 0 ? Loc.T("Zatiaľ žiadne položky") : Loc.T("Nič sa nenašlo");
        } catch (Exception) { }
    }

    void RebuildTagBar(List<CustomItem> items) {
        // `Distinct` keeps the first spelling met, so "Work" and "work" give one chip labelled by
        // whichever comes first.
        var tags = items.SelectMany(i => i.Tags).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase).ToList();
        _tagBar.Children.Clear();
        if (_activeTag is not null && !tags.Contains(_activeTag, StringComparer.OrdinalIgnoreCase)) _activeTag = null;
        _tagScroll.IsVisible = tags.Count > 0;
        foreach (var tag in tags) {
            var on = string.Equals(tag, _activeTag, StringComparison.OrdinalIgnoreCase);
            var b = new Button { Text = "#" + tag, FontSize = 11, HeightRequest = 30, Padding = new Thickness(10, 0), CornerRadius = 8,
                BackgroundColor = on ? Theme.Blue : Theme.BgElevated, TextColor = on ? Colors.White : Theme.TextSec };
            // `on` is fixed when the chip is built; tapping the active chip clears the filter, and
            // tapping any other chip selects it. `Load` then rebuilds the chips with fresh states.
            b.Clicked += (_, _) => { _activeTag = on ? null : tag; Load(_search.Text); };
            _tagBar.Children.Add(b);
        }
    }

    /// <summary>
    /// Asks for confirmation, then removes the item from a freshly loaded vault, logs and saves
    /// before refreshing the list.
    /// </summary>
    async Task DeleteItem(CustomItem it) {
        if (!await DisplayAlert(Loc.T("Zmazať?"), Loc.T("Zmazať položku „{0}“? Nedá sa vrátiť späť.", it.Title), Loc.T("Zmazať"), Loc.T("Zrušiť"))) return;
        var d = App.Vault.Load();
        CsOps.PurgeItem(d, it.Id);
        App.Vault.Log(d, "CustomItemDeleted", it.Title);
        await App.Vault.SaveAsync(d);
        Load(_search.Text);
    }

    async Task OnMenu() {
        if (Section is not { } sec) return;
        var edit = Loc.T("Upraviť sekciu…"); var exp = Loc.T("Exportovať položky do CSV…");
        var imp = Loc.T("Importovať položky z CSV…"); var dup = Loc.T("Duplikovať sekciu"); var del = Loc.T("Zmazať sekciu…");
        // The sheet returns the chosen label, so it is matched against the same localized strings;
        // Cancel or dismissing matches none of them and does nothing.
        var a = await DisplayActionSheet(sec.Name, Loc.T("Zrušiť"), null, edit, exp, imp, dup, del);
        if (a == edit) await Navigation.PushAsync(new SectionEditorPage(_sectionId));
        else if (a == exp) await ExportCsv(sec);
        else if (a == imp) await ImportCsv(sec);
        else if (a == dup) await DuplicateSection(sec);
        else if (a == del) await DeleteSection(sec);
    }

    /// Kópia sekcie ako šablóna: skopíruje sa definícia polí, položky sa nekopírujú.
    async Task DuplicateSection(CustomSection sec) {
        var d = App.Vault.Load();
        var copy = new CustomSection {
            Name = sec.Name + " " + Loc.T("(kópia)"), Icon = sec.Icon, Color = sec.Color,
            SortOrder = d.CustomSections.Count == 0 ? 0 : d.CustomSections.Max(x => x.SortOrder) + 1,
            Fields = sec.Fields.Select(f => new CustomFieldDef {
                Label = f.Label, Type = f.Type, Required = f.Required, Options = new List<string>(f.Options),
            }).ToList(),
        };
        d.CustomSections.Add(copy);
        App.Vault.Log(d, "CustomSectionDuplicated", copy.Name);
        await App.Vault.SaveAsync(d);
        await Toasty.Show(Loc.T("Sekcia zduplikovaná"));
        await Navigation.PushAsync(new CustomSectionListPage(copy.Id));
    }

    async Task DeleteSection(CustomSection sec) {
        // The count appears in the confirmation text.
        var n = App.Vault.Load().CustomItems.Count(i => i.SectionId == _sectionId);
        if (!await DisplayAlert(Loc.T("Zmazať sekciu"), Loc.T("Zmazať sekciu „{0}“ aj s jej {1} položkami? Nedá sa vrátiť späť.", sec.Name, n), Loc.T("Zmazať sekciu"), Loc.T("Zrušiť"))) return;
        await CsOps.DeleteSectionAsync(_sectionId);
        await Toasty.Show(Loc.T("Sekcia zmazaná"));
        // This page's section no longer exists, so it closes.
        await Navigation.PopAsync();
    }

    /// <summary>
    /// After a warning that secrets will be plain text, writes a header row of Title, Notes, Tags
    /// and then each field label in definition order, plus one row per item in the same column
    /// order. Tags are joined with spaces, a separator the import splits on.
    /// </summary>
    async Task ExportCsv(CustomSection sec) {
        if (!await DisplayAlert(Loc.T("Exportovať"), Loc.T("Exportovaný CSV bude obsahovať tajné polia ako čitateľný text (nešifrované). Po použití ho bezpečne vymaž. Pokračovať?"), Loc.T("Áno"), Loc.T("Zrušiť"))) return;
        try {
            var items = App.Vault.Load().CustomItems.Where(i => i.SectionId == _sectionId).OrderBy(i => i.Title).ToList();
            var headers = new List<string> { "Title", "Notes", "Tags" };
            headers.AddRange(sec.Fields.Select(f => f.Label));
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(CsvService.WriteRow(headers.ToArray()));
            foreach (var it in items) {
                var row = new List<string> { it.Title, it.Notes, string.Join(" ", it.Tags) };
                row.AddRange(sec.Fields.Select(fdef => {
                    // Values are keyed by the field id in "N" format (32 hex digits, no hyphens);
                    // a missing or empty value becomes an empty cell.
                    if (!it.Values.TryGetValue(fdef.Id.ToString("N"), out var v) || string.IsNullOrEmpty(v)) return "";
                    if (fdef.Type == CustomFieldType.File) {
                        // File fields export only a placeholder with the original file name, never
                        // the content; a missing file or bad id gives an empty cell.
                        var fe = Guid.TryParseExact(v, "N", out var fid) ? App.Vault.Load().Files.FirstOrDefault(f => f.Id == fid) : null;
                        return fe is not null ? $"[súbor: {fe.OriginalName}]" : "";
                    }
                    if (fdef.Type == CustomFieldType.Login) {
                        var (u, p) = LoginValue.Parse(v);
                        // Login values become "user / password", the form the import splits apart
                        // again.
                        return $"{u} / {p}";
                    }
                    return v;
                }));
                sb.AppendLine(CsvService.WriteRow(row.ToArray()));
            }
            var dir = Path.Combine(FileSystem.CacheDirectory, "exports");
            Directory.CreateDirectory(dir);
            // Invalid file-name characters become hyphens, so "A/B" gives "A-B"; a blank result
            // falls back to "sekcia".
            var safe = string.Join("-", sec.Name.Split(Path.GetInvalidFileNameChars()));
            var path = Path.Combine(dir, (string.IsNullOrWhiteSpace(safe) ? "sekcia" : safe) + ".csv");
            // An earlier export with the same name is wiped before it is overwritten.
            if (File.Exists(path)) SecureDelete.Wipe(path);
            await File.WriteAllTextAsync(path, sb.ToString());
            await Share.Default.RequestAsync(new ShareFileRequest(Path.GetFileName(path), new ShareFile(path)));
            await Toasty.Show(Loc.T("Exportovaných {0} záznamov", items.Count));
        } catch (Exception ex) { await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK"); }
    }

    /// <summary>
    /// Matches columns by name, accepting several header spellings for title, notes and tags. It
    /// skips rows without a title and appends every other row as a new item, so importing the same
    /// file twice creates duplicates. If the section is gone, `First` throws and the error is shown
    /// in an alert.
    /// </summary>
    async Task ImportCsv(CustomSection sec) {
        var pick = await FilePicker.Default.PickAsync();
        if (pick is null) return;
        try {
            var rows = CsvService.Parse(await File.ReadAllTextAsync(pick.FullPath));
            var d = App.Vault.Load();
            var section = d.CustomSections.First(x => x.Id == _sectionId);
            int ok = 0;
            foreach (var csv in rows) {
                var title = CsvService.Field(csv, "Title", "Názov", "Nazov", "name");
                if (string.IsNullOrWhiteSpace(title)) continue;
                var it = new CustomItem { SectionId = _sectionId, Title = title,
                    Notes = CsvService.Field(csv, "Notes", "Poznámky", "Poznamky", "notes") };
                var tags = CsvService.Field(csv, "Tags", "Tagy", "tags");
                if (!string.IsNullOrWhiteSpace(tags))
                    it.Tags = tags.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(x => x.ToLowerInvariant()).Distinct().ToList();
                foreach (var fdef in section.Fields) {
                    // File fields are skipped because exported cells hold only a placeholder, not
                    // file content.
                    if (fdef.Type == CustomFieldType.File) continue;
                    var raw = CsvService.Field(csv, fdef.Label);
                    if (string.IsNullOrEmpty(raw)) continue;
                    // A login splits at the first " / ": "alice / p / q" gives user "alice" and
                    // password "p / q"; text without a separator is stored raw.
                    it.Values[fdef.Id.ToString("N")] = fdef.Type == CustomFieldType.Login && raw.Contains(" / ")
                        ? LoginValue.Pack(raw[..raw.IndexOf(" / ", StringComparison.Ordinal)].Trim(),
                            raw[(raw.IndexOf(" / ", StringComparison.Ordinal) + 3)..].Trim())
                        : raw;
                }
                d.CustomItems.Add(it);
                ok++;
            }
            App.Vault.Log(d, "CustomItemsImported", $"{section.Name}: {ok}");
            await App.Vault.SaveAsync(d);
            Load("");
            await Toasty.Show(Loc.T("Importovaných {0} záznamov", ok));
        } catch (Exception ex) { await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK"); }
    }
}
