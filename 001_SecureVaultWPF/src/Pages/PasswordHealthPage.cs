/*
 * Builds a page that reports on password health from a single vault load in the constructor. It
 * gathers passwords from main entries and from custom-section fields of Password or Login type,
 * then sorts them into duplicate, weak and stale lists. Section renders each list as a card, and
 * the panel sits inside a scrolling viewer. Nothing rebuilds the lists after construction.
 */
using System.Windows;
using System.Windows.Controls;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.WPF.Pages;

public class PasswordHealthPage : Page
{
    public PasswordHealthPage()
    {
        // A resource reference rather than a fixed brush, so the background follows whatever
        // "BgDark" resolves to at runtime.
        SetResourceReference(BackgroundProperty, "BgDark");
        BuildUI();
    }

    private void BuildUI()
    {
        // If loading throws, the page is built from a new VaultData instead of failing.
        VaultData data; try { data = App.Vault.Load(); } catch { data = new VaultData(); }
        var passwords = data.Passwords;

        // Vlastné sekcie na kontrolu (type Password = 1 / v shared CustomFieldType.Password, Login = 10).
        var customPwds = new List<(string ctx, string pwd)>();
        foreach (var sec in data.CustomSections)
        {
            // Fields are keyed by Id.ToString("N") so that lookups match the keys stored in
            // item.Values, and ToDictionary throws if two fields share an Id.
            var pwdFields = sec.Fields.Where(f => f.Type is CustomFieldType.Password or CustomFieldType.Login)
                .ToDictionary(f => f.Id.ToString("N"), f => f);
            if (pwdFields.Count == 0) continue;
            foreach (var item in data.CustomItems.Where(i => i.SectionId == sec.Id))
                foreach (var (fid, val) in item.Values)
                    if (!string.IsNullOrEmpty(val) && pwdFields.TryGetValue(fid, out var f))
                    {
                        // Only the Password part of a parsed Login value is checked, and an empty
                        // result is dropped.
                        var pwd = f.Type == CustomFieldType.Login ? LoginValue.Parse(val).Password : val;
                        if (!string.IsNullOrEmpty(pwd))
                            customPwds.Add(($"{sec.Name} / {item.Title} / {f.Label}", pwd));
                    }
        }

        // Duplicitné heslá
        var dups = passwords.Where(p => !string.IsNullOrEmpty(p.Password))
            .Select(p => (ctx: p.Title, pwd: p.Password))
            .Concat(customPwds)
            .ToList()
            .GroupBy(x => x.pwd)
            .Where(g => g.Count() > 1)
            .ToList();

        // Slabé heslá
        var weak = passwords.Where(p => p.Strength is PasswordStrength.VeryWeak or PasswordStrength.Weak)
            .Select(p => p.Title)
            .Concat(customPwds.Where(c => CryptoService.AnalyzePassword(c.pwd).Strength is PasswordStrength.VeryWeak or PasswordStrength.Weak)
                .Select(c => c.ctx))
            .ToList();

        // Staré heslá (>180 dní)
        var old = passwords.Where(p => (DateTime.UtcNow - p.UpdatedAt).TotalDays > 180).ToList();

        var panel = new StackPanel { Margin = new Thickness(32, 24, 32, 24), MaxWidth = 680 };
        panel.Children.Add(new TextBlock { Text = Loc.T("Bezpečnosť hesiel"), FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 20) });

        // Grouping uses the exact password string across both sources, so a main entry and a
        // custom field sharing "abc" form one group listing both contexts.
        panel.Children.Add(Section(Loc.T("Duplicitné heslá"), dups.Select(g => Loc.T("Rovnaké heslo: {0}", string.Join(", ", g.Select(x => x.ctx)))).ToList()));
        // Main entries use their stored Strength, while custom values are scored here with
        // CryptoService.AnalyzePassword.
        panel.Children.Add(Section(Loc.T("Slabé heslá"), weak));
        // Only main entries are aged. The int cast truncates the days, so 200.9 shows as 200.
        panel.Children.Add(Section(Loc.T("Staré heslá (180+ dní)"), old.Select(p => p.Title + " — " + Loc.T("zmenené pred {0} dňami", (int)(DateTime.UtcNow - p.UpdatedAt).TotalDays)).ToList()));

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
    }

    private static Border Section(string title, List<string> items)
    {
        var border = new Border { Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 12) };
        border.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        // An empty list shows a green all-clear line in place of bullets.
        if (items.Count == 0)
        {
            var ok = new TextBlock { Text = Loc.T("Všetko v poriadku ✓") };
            ok.SetResourceReference(TextBlock.ForegroundProperty, "Green");
            sp.Children.Add(ok);
        }
        else
        {
            foreach (var i in items)
                sp.Children.Add(new TextBlock { Text = "• " + i, FontSize = 12, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap });
        }
        border.Child = sp;
        return border;
    }
}
