/*
 * Builds a password health report from the vault's entries in three sections: passwords shared by
 * several entries, entries rated weak, and entries not updated for more than 180 days. Each
 * section becomes a card listing entry titles, or a green all-clear line when it has nothing to
 * list. One entry can appear in several sections.
 */
using Microsoft.Maui.Controls;
using SecureVault.MAUI.Services;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI.Pages;

/// <summary>
/// Read-only report, rebuilt from the vault each time the page appears.
/// </summary>
public class PasswordHealthPage : ContentPage
{
    public PasswordHealthPage()
    {
        Title = Loc.T("Bezpečnosť hesiel");
        BackgroundColor = Theme.BgDark;
    }

    protected override void OnAppearing() { base.OnAppearing(); Build(); }

    private void Build()
    {
        List<PasswordEntry> items;
        // If loading throws, the report is built from an empty list and every section shows the
        // all-clear line.
        try { items = App.Vault.Load().Passwords; }
        catch { items = new List<PasswordEntry>(); }

        // Entries are grouped by exact password text, with empty passwords skipped. Only groups of
        // two or more count, so three entries sharing one password make a single line naming all
        // three titles.
        var duplicates = items.Where(p => !string.IsNullOrEmpty(p.Password))
            .GroupBy(p => p.Password)
            .Where(g => g.Count() > 1)
            .ToList();
        var weak = items.Where(p => p.Strength == PasswordStrength.VeryWeak || p.Strength == PasswordStrength.Weak).ToList();
        // Counts only entries older than 180 days, measured from UpdatedAt to UtcNow. An entry at
        // 200.9 days is listed as changed 200 days ago because the int cast truncates; one at
        // exactly 180 days is not listed.
        var old = items.Where(p => (DateTime.UtcNow - p.UpdatedAt).TotalDays > 180).ToList();

        var stack = new VerticalStackLayout { Padding = new Thickness(16), Spacing = 12 };
        stack.Children.Add(Section(Loc.T("Duplicitné heslá"),
            duplicates.Select(g => Loc.T("Rovnaké heslo: {0}", string.Join(", ", g.Select(x => x.Title)))).ToList()));
        stack.Children.Add(Section(Loc.T("Slabé heslá"), weak.Select(p => p.Title).ToList()));
        stack.Children.Add(Section(Loc.T("Staré heslá (180+ dní)"),
            old.Select(p => p.Title + " — " + Loc.T("zmenené pred {0} dňami", (int)(DateTime.UtcNow - p.UpdatedAt).TotalDays)).ToList()));

        Content = new ScrollView { Content = stack };
    }

    /// <summary>
    /// Adds a bold title, then either the all-clear label or one bulleted label per item, and wraps
    /// the stack with Ui.Card.
    /// </summary>
    private static Border Section(string title, List<string> items)
    {
        var s = new VerticalStackLayout { Spacing = 5 };
        s.Children.Add(new Label { Text = title, FontFamily = "InterSemiBold", FontSize = 14,
            TextColor = Theme.TextPri, Margin = new Thickness(0, 0, 0, 4) });
        if (items.Count == 0)
            s.Children.Add(new Label { Text = Loc.T("Všetko v poriadku ✓"), TextColor = Theme.Green, FontSize = 13 });
        else
            foreach (var i in items)
                s.Children.Add(new Label { Text = "•  " + i, FontSize = 13, TextColor = Theme.TextSec });
        return Ui.Card(s);
    }
}
