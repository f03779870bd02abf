/*
 * Builds a page listing every vault entry marked as favourite: the constructor loads the vault
 * once and turns favourite passwords, notes, cards and custom-section items into `VaultHit` rows.
 * Rows are shown in the shared list from `HitNav.BuildHitList`. Clicking a row runs the hit's open
 * action through `HitNav`. When nothing is collected, a centred placeholder card is shown instead
 * of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SecureVault.Shared.Services;
using SecureVault.WPF.Controls;

namespace SecureVault.WPF.Pages;

public class FavouritesPage : Page
{
    public FavouritesPage()
    {
        SetResourceReference(BackgroundProperty, "BgDark");
        BuildUI();
    }

    private void BuildUI()
    {
        // The list comes with its row template and click handling already attached, so this page
        // only has to supply `ItemsSource`.
        var list = HitNav.BuildHitList();
        var hits = new List<VaultHit>();
        // Any exception from loading or building stops collection silently; hits added before it
        // stay and are shown, or the empty placeholder appears if there were none.
        try
        {
            var d = App.Vault.Load();
            foreach (var p in d.Passwords.Where(p => p.IsFavourite))
                hits.Add(new VaultHit(Loc.T("HESLO"), Color.FromRgb(0x4F, 0x8E, 0xF7), p.Title, p.Username, () => HitNav.OpenPassword(this, p)));
            // Note hits have an empty subtitle, and their action opens the notes page without
            // passing which note was chosen.
            foreach (var n in d.Notes.Where(n => n.IsFavourite))
                hits.Add(new VaultHit(Loc.T("POZNÁMKA"), Color.FromRgb(0xA7, 0x8B, 0xFA), n.Title, "", () => HitNav.OpenNote(this)));
            foreach (var c in d.Cards.Where(c => c.IsFavourite))
                hits.Add(new VaultHit(Loc.T("KARTA"), Color.FromRgb(0xFB, 0x92, 0x3C), c.CardholderName, "", () => HitNav.OpenCard(this, c)));
            // Custom items are gathered section by section, so an item whose `SectionId` matches
            // no section never appears; the chip shows the section name in upper case with the
            // section's parsed colour.
            foreach (var sec in d.CustomSections)
            {
                var col = CustomUx.ParseColor(sec.Color);
                foreach (var it in d.CustomItems.Where(i => i.SectionId == sec.Id && i.IsFavourite))
                {
                    hits.Add(new VaultHit(sec.Name.ToUpperInvariant(), col, it.Title, it.Notes, () => HitNav.OpenCustom(this, it)));
                }
            }
        }
        catch { }
        // Rows sort by chip label first, then by title ignoring case; for example two password
        // hits titled "bank" and "Alpha" list as "Alpha", then "bank".
        list.ItemsSource = hits.OrderBy(h => h.Kind).ThenBy(h => h.Title, StringComparer.CurrentCultureIgnoreCase).ToList();

        var root = new DockPanel { Margin = new Thickness(32, 24, 32, 24), LastChildFill = true };
        var title = new TextBlock { Text = Loc.T("★  Obľúbené"), FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 16) };
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);
        // The check uses the collected hits, so a load failure with nothing collected shows the
        // same placeholder as a vault with no favourites.
        if (hits.Count == 0)
        {
            var empty = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            empty.Children.Add(new TextBlock { Text = "☆", FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center });
            empty.Children.Add(new TextBlock { Text = Loc.T("Zatiaľ žiadne obľúbené položky."), FontSize = 13, Margin = new Thickness(0, 8, 0, 0), Foreground = (Brush)Application.Current.FindResource("TextMuted") });
            var wrapE = new Border();
            wrapE.SetResourceReference(FrameworkElement.StyleProperty, "Card");
            wrapE.Child = empty;
            root.Children.Add(wrapE);
        }
        else
        {
            var host = new Border { Padding = new Thickness(6) };
            host.SetResourceReference(FrameworkElement.StyleProperty, "Card");
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list };
            host.Child = scroll;
            root.Children.Add(host);
        }
        Content = root;
    }
}
