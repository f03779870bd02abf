/*
 * Builds an audit log page entirely in code: a grid view of the vault's audit entries, newest
 * first, under a header with a button that clears the log after confirmation. The list is filled
 * once when the page is constructed. Clearing saves the emptied log back to the vault before
 * blanking the list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SecureVault.Shared.Services;
using SecureVault.WPF.Services;

namespace SecureVault.WPF.Pages;

public class AuditPage : Page
{
    public AuditPage() { SetResourceReference(BackgroundProperty, "BgDark"); BuildUI(); }

    private void BuildUI()
    {
        var lv = new ListView { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        var gv = new GridView();
        // The columns bind to the entry properties Timestamp, Action and Details by name, so
        // renaming them on the entry type blanks the columns without an error.
        gv.Columns.Add(new GridViewColumn { Header = Loc.T("Čas"),  Width = 160, DisplayMemberBinding = new System.Windows.Data.Binding("Timestamp") { StringFormat = "{0:dd.MM.yyyy HH:mm:ss}" } });
        gv.Columns.Add(new GridViewColumn { Header = Loc.T("Akcia"), Width = 200, DisplayMemberBinding = new System.Windows.Data.Binding("Action") });
        gv.Columns.Add(new GridViewColumn { Header = Loc.T("Detail"), Width = 400, DisplayMemberBinding = new System.Windows.Data.Binding("Details") });
        lv.View = gv;

        // Entries are reversed so the most recent comes first; if loading throws, the list stays
        // empty.
        try { lv.ItemsSource = App.Vault.Load().AuditLog.AsEnumerable().Reverse().ToList(); } catch { }

        var clearBtn = new Button { Content = Loc.T("🗑  Vymazať log"), Height = 34, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        clearBtn.SetResourceReference(StyleProperty, "BtnDanger");
        clearBtn.Click += async (_, _) => {
            if (!ThemedDialog.Confirm(Window.GetWindow(this), Loc.T("Vymazať celý audit log? Záznamy o aktivite sa nedajú obnoviť."), Loc.T("Vymazať"))) return;
            // The vault is loaded again here, so the save writes what the vault currently returns
            // with only the log emptied.
            var data = App.Vault.Load(); data.AuditLog.Clear(); await App.Vault.SaveAsync(data); lv.ItemsSource = null;
            (Window.GetWindow(this) as Views.MainWindow)?.Toast(Loc.T("Log vymazaný"));
        };

        var headerGrid = new Grid { Margin = new Thickness(0,0,0,12) };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titleText = new TextBlock { Text = Loc.T("Audit log"), FontSize=18, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(clearBtn, 1);
        headerGrid.Children.Add(titleText);
        headerGrid.Children.Add(clearBtn);

        var outer = new Border { Margin = new Thickness(22,18,22,18) }; outer.SetResourceReference(StyleProperty, "Card");
        // The list fills what the header leaves, so it scrolls instead of growing past the window.
        var content = new DockPanel { Margin = new Thickness(8) };
        // The header docks to the top, and the list, added last, takes the remaining space.
        DockPanel.SetDock(headerGrid, Dock.Top);
        content.Children.Add(headerGrid);
        content.Children.Add(lv);
        outer.Child = content;
        Content = outer;
    }
}
