/*
 * Provides the search page and the shared result-list helpers it uses alongside the favourites
 * page. `HitNav` builds a `ListBox` whose template shows a coloured kind chip next to a title and
 * subtitle, and its `Open*` methods carry out each hit's navigation. `GlobalSearchPage` reruns the
 * search on every text change, reloading the vault each time. It matches the trimmed query
 * case-insensitively across passwords, notes, cards and custom items, and binds the resulting
 * `VaultHit` list with a count line. Its fields are created in `BuildUI`, which the constructor
 * runs before the `Loaded` handler can use `_search`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using SecureVault.WPF.Controls;
using SecureVault.WPF.Views;

namespace SecureVault.WPF.Pages;

/// <summary>Spoločné navigovanie výsledkov globálneho hľadania a obľúbených.</summary>
internal static class HitNav
{
    /// <summary>
    /// `NavigationService` is null when the page is not hosted by a navigation container, and then
    /// the call does nothing.
    /// </summary>
    public static void OpenPassword(Page from, PasswordEntry p) =>
        from.NavigationService?.Navigate(new PasswordsPage(p.Id));
    public static void OpenCard(Page from, CardEntry c) =>
        from.NavigationService?.Navigate(new CardsPage(c.Id));
    public static void OpenNote(Page from) =>
        from.NavigationService?.Navigate(new NotesPage());
    /// <summary>
    /// Inside `MainWindow` the section is opened through the window itself; elsewhere a new
    /// `CustomSectionPage` is navigated to with the section and item ids.
    /// </summary>
    public static void OpenCustom(Page from, CustomItem it)
    {
        // pozná rodičovské okno -> otvor sekciu v ňom (vyhnutie sa vnoreniu); inak samostatne
        if (Window.GetWindow(from) is MainWindow mw) mw.OpenCustomSection(it.SectionId, it.Id);
        else from.NavigationService?.Navigate(new CustomSectionPage(it.SectionId, it.Id));
    }

    /// <summary>
    /// Binding converter that turns a hit's accent `Color` into a brush whose alpha is fixed by the
    /// opacity given at construction.
    /// </summary>
    private sealed class AccentBrush : IValueConverter
    {
        private readonly double op;
        public AccentBrush(double opacity) { op = opacity; }
        public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c)
        {
            // Non-`Color` values fall back to grey (140,140,140) rather than failing the binding.
            var col = v is Color ac ? ac : Color.FromRgb(140, 140, 140);
            // Alpha is `opacity*255` truncated to a byte: 0.18 gives 45.9, so 45; 1 gives 255.
            return new SolidColorBrush(Color.FromArgb((byte)(op * 255), col.R, col.G, col.B));
        }
        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
    }

    /// <summary>Spoločná tabuľka výsledkov (riadok = jedna položka).</summary>
    public static ListBox BuildHitList(Action<VaultHit> onNull = null)
    {
        var list = new ListBox { Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0) };
        list.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "ListItem");
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // The template is built in code with `FrameworkElementFactory`: an auto-width chip column
        // and a star column that takes the remaining width for the text.
        var tpl = new DataTemplate();
        var grid = new FrameworkElementFactory(typeof(Grid));
        var cA = new FrameworkElementFactory(typeof(ColumnDefinition));
        cA.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
        var cB = new FrameworkElementFactory(typeof(ColumnDefinition));
        cB.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
        grid.AppendChild(cA); grid.AppendChild(cB);
        // kind chip
        var chip = new FrameworkElementFactory(typeof(Border));
        chip.SetValue(Grid.ColumnProperty, 0);
        chip.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
        chip.SetValue(Border.PaddingProperty, new Thickness(7, 2, 7, 2));
        // A radius far larger than the chip's height rounds its ends fully, giving a pill shape.
        chip.SetValue(Border.CornerRadiusProperty, new CornerRadius(999));
        chip.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The chip background is the accent at 18% opacity, while its text uses the same accent
        // fully opaque.
        chip.SetBinding(Border.BackgroundProperty,
            new Binding(nameof(VaultHit.Accent)) { Converter = new AccentBrush(0.18) });
        var chipTb = new FrameworkElementFactory(typeof(TextBlock));
        chipTb.SetBinding(TextBlock.TextProperty, new Binding(nameof(VaultHit.Kind)));
        chipTb.SetValue(TextBlock.FontSizeProperty, 9.0);
        chipTb.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        chipTb.SetBinding(TextBlock.ForegroundProperty,
            new Binding(nameof(VaultHit.Accent)) { Converter = new AccentBrush(1) });
        chip.AppendChild(chipTb);
        var stack = new FrameworkElementFactory(typeof(StackPanel));
        stack.SetValue(Grid.ColumnProperty, 1);
        var ht = new FrameworkElementFactory(typeof(TextBlock));
        ht.SetBinding(TextBlock.TextProperty, new Binding(nameof(VaultHit.Title)));
        ht.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        ht.SetValue(TextBlock.FontSizeProperty, 13.0);
        ht.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        var hs = new FrameworkElementFactory(typeof(TextBlock));
        hs.SetBinding(TextBlock.TextProperty, new Binding(nameof(VaultHit.Sub)));
        hs.SetValue(TextBlock.FontSizeProperty, 11.0);
        hs.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 0));
        hs.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        // The subtitle colour is a dynamic resource, so it follows theme resource changes.
        hs.SetResourceReference(TextBlock.ForegroundProperty, "TextSec");
        stack.AppendChild(ht); stack.AppendChild(hs);
        grid.AppendChild(chip); grid.AppendChild(stack);
        tpl.VisualTree = grid;
        list.ItemTemplate = tpl;
        // Selection acts as a click: the handler opens the chosen hit instead of keeping it
        // selected.
        list.SelectionChanged += (_, __) =>
        {
            if (list.SelectedItem is not VaultHit h) return;
            // Clearing the selection first lets the same row be clicked again; the
            // `SelectionChanged` this raises carries no `VaultHit`, so it returns at the check
            // above.
            list.SelectedItem = null;
            h.Open();
        };
        return list;
    }
}

public class GlobalSearchPage : Page
{
    /// <summary>
    /// Assigned in `BuildUI`; `null!` only silences nullability warnings until then.
    /// </summary>
    private PlaceholderTextBox _search = null!;
    private ListBox _list = null!;
    private TextBlock _count = null!;

    public GlobalSearchPage()
    {
        SetResourceReference(BackgroundProperty, "BgDark");
        BuildUI();
        // Focus is requested once the page is loaded so typing can start straight away.
        Loaded += (_, _) => _search.Focus();
    }

    private void BuildUI()
    {
        _search = new PlaceholderTextBox
        {
            Height = 42, FontSize = 14,
            PlaceholderText = Loc.T("🔍  Hľadať vo všetkých sekciách…")
        };
        // Each keystroke reloads the vault and rebuilds the whole result list.
        _search.TextChanged += (_, __) => Run(_search.Text);

        _list = HitNav.BuildHitList();
        _count = new TextBlock { FontSize = 11, Margin = new Thickness(2, 8, 0, 8) };
        _count.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");

        var host = new Border { Padding = new Thickness(6) };
        host.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list };
        host.Child = scroll;

        var root = new DockPanel { Margin = new Thickness(32, 24, 32, 24), LastChildFill = true };
        var title = new TextBlock { Text = Loc.T("Hľadať všade"), FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 16) };
        DockPanel.SetDock(title, Dock.Top);
        // Top-docked children stack in the order they are added (title, search box, count), and
        // the last child, the result card, fills the rest.
        DockPanel.SetDock(_search, Dock.Top);
        DockPanel.SetDock(_count, Dock.Top);
        root.Children.Add(title); root.Children.Add(_search); root.Children.Add(_count); root.Children.Add(host);
        Content = root;
    }

    private void Run(string f)
    {
        // Queries shorter than two characters after trimming clear the results; for example " a "
        // trims to "a" (length 1) and only shows the hint, while "ab" searches.
        if (string.IsNullOrWhiteSpace(f) || f.Trim().Length < 2)
        { _list.ItemsSource = null; _count.Text = Loc.T("Zadaj aspoň 2 znaky."); return; }
        f = f.Trim();

        var hits = new List<VaultHit>();
        try
        {
            var d = App.Vault.Load();
            // True when any non-empty field contains the query as an ordinal, case-insensitive
            // substring, so culture-specific case rules do not apply.
            bool has(params string[] fields) => fields.Any(x => !string.IsNullOrEmpty(x) && x.Contains(f, StringComparison.OrdinalIgnoreCase));

            foreach (var p in d.Passwords.Where(p => has(p.Title, p.Username, p.Url, p.Notes)))
                hits.Add(new VaultHit(Loc.T("HESLO"), Color.FromRgb(0x4F, 0x8E, 0xF7), p.Title, p.Username, () => HitNav.OpenPassword(this, p)));
            foreach (var n in d.Notes.Where(n => has(n.Title, n.Content)))
                hits.Add(new VaultHit(Loc.T("POZNÁMKA"), Color.FromRgb(0xA7, 0x8B, 0xFA), n.Title, "", () => HitNav.OpenNote(this)));
            foreach (var c in d.Cards.Where(c => has(c.CardholderName, c.Notes, c.CardNumber)))
                hits.Add(new VaultHit(Loc.T("KARTA"), Color.FromRgb(0xFB, 0x92, 0x3C), c.CardholderName, "", () => HitNav.OpenCard(this, c)));
            foreach (var sec in d.CustomSections)
            {
                var col = CustomUx.ParseColor(sec.Color);
                foreach (var it in d.CustomItems.Where(i => i.SectionId == sec.Id))
                {
                    // A custom item matches on title, notes, any tag or any stored value; it is
                    // skipped only if all four miss.
                    if (!has(it.Title, it.Notes) && !it.Tags.Any(t => t.Contains(f, StringComparison.OrdinalIgnoreCase))
                        && !it.Values.Values.Any(v => v.Contains(f, StringComparison.OrdinalIgnoreCase))) continue;
                    hits.Add(new VaultHit(sec.Name.ToUpperInvariant(), col, it.Title,
                        it.Tags.Count > 0 ? string.Join("  ", it.Tags.Select(x => "#" + x)) : it.Notes,
                        () => HitNav.OpenCustom(this, it)));
                }
            }
        }
        catch (Exception ex) { (Window.GetWindow(this) as Views.MainWindow)?.Toast(Services.ErrorMessages.Friendly(ex, "Search"), true); }

        // Unlike favourites, results sort by title only, regardless of kind; after an exception,
        // the hits collected before it are still listed and counted.
        _list.ItemsSource = hits.OrderBy(h => h.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
        _count.Text = Loc.T("{0} výsledkov", hits.Count);
    }
}
