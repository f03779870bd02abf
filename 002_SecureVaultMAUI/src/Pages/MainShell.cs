/*
 * Builds the main flyout shell: themed colours, a fixed header with the app icon and name, a
 * footer whose tap locks the vault and swaps in a login page, and one flyout item per section
 * page. Every section page is constructed up front in the constructor, and its ShellContent
 * template hands back that same instance. The constructor also starts an update check without
 * awaiting it; the check may show a one-time snackbar for a newer version, and any exception in it
 * is swallowed.
 */
using CommunityToolkit.Maui.Alerts;
using SecureVault.MAUI.Services;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI.Pages;

public class MainShell : Shell
{
    public MainShell()
    {
        // Flyout používa svetlé pozadie BgPanel, takže text + ikony sú tmavé (TextPri).
        Shell.SetBackgroundColor(this, Theme.BgPanel);
        Shell.SetTitleColor(this, Theme.TextPri);
        Shell.SetForegroundColor(this, Theme.TextPri);
        FlyoutBackgroundColor = Theme.BgPanel;
        FlyoutBehavior        = FlyoutBehavior.Flyout;

        FlyoutHeader          = BuildFlyoutHeader();
        FlyoutHeaderBehavior  = FlyoutHeaderBehavior.Fixed;
        FlyoutFooter          = BuildFlyoutFooter();

        // Flyout items
        ItemTemplate = new DataTemplate(() =>
        {
            // The label binds to each flyout item's Title, which Nav builds as the icon, two
            // spaces and the localized name, e.g. "🔑  Heslá".
            var label = new Label
            {
                FontFamily = "InterSemiBold",
                FontSize   = 15,
                TextColor  = Theme.TextPri,
                VerticalOptions = LayoutOptions.Center
            };
            label.SetBinding(Label.TextProperty, "Title");

            var grid = new Grid
            {
                Padding = new Thickness(20, 14),
                Children = { label }
            };
            // Selected state via VisualState.
            var visualStateGroup = new VisualStateGroup { Name = "CommonStates" };
            visualStateGroup.States.Add(new VisualState
            {
                Name = "Normal",
                Setters = { new Setter { Property = Grid.BackgroundColorProperty, Value = Colors.Transparent } }
            });
            visualStateGroup.States.Add(new VisualState
            {
                Name = "Selected",
                Setters = { new Setter { Property = Grid.BackgroundColorProperty, Value = Theme.BgElevated } }
            });
            Microsoft.Maui.Controls.VisualStateManager.SetVisualStateGroups(grid, new VisualStateGroupList { visualStateGroup });

            return grid;
        });

        // The order of these calls sets the menu order, and the shell opens on the first item, so
        // the notes list is the starting page.
        Items.Add(Nav("📝", Loc.T("Poznámky"), new NotesListPage()));
        Items.Add(Nav("🔑", Loc.T("Heslá"), new PasswordsListPage()));
        Items.Add(Nav("🛡",  Loc.T("Bezpečnosť hesiel"),  new PasswordHealthPage()));
        Items.Add(Nav("💳", Loc.T("Platobné karty"), new CardsListPage()));
        Items.Add(Nav("📁", Loc.T("Šifrované súbory"), new FilesListPage()));
        Items.Add(Nav("🗂", Loc.T("Vlastné sekcie"), new CustomSectionsHubPage()));
        Items.Add(Nav("📜", Loc.T("Audit log"), new AuditPage()));
        Items.Add(Nav("⚙", Loc.T("Nastavenia"), new SettingsPage()));

        // A constructor cannot await, so the task is discarded; this is only acceptable because
        // the method catches every exception itself.
        _ = ShowUpdateSnackbarIfAny();
    }

    // ─── Update banner (snackbar) ───────────────────────────────────────
    // Spustí sa pri vstupe do aplikácie. Ak je dostupná nová verzia,
    // zobrazí sa pre ňu iba RAZ (pamätá si, že už snackbar videl). Klik na
    // "Stiahnuť" otvorí iba HTTPS URL v externom prehliadači.
    static async Task ShowUpdateSnackbarIfAny()
    {
        try
        {
            await App.CheckForUpdateAsync();
            var info = App.PendingUpdate;
            if (info is null) return;
            // A version is shown once: if the stored value already equals info.Version the method
            // stops. The value is saved before the URL check below, so a version whose link fails
            // that check is also marked as seen and never retried.
            if (Preferences.Default.Get("update_snackbar_shown_for", "") == info.Version) return;
            Preferences.Default.Set("update_snackbar_shown_for", info.Version);

            if (!Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps) return;

            var snackbar = Snackbar.Make(
                $"{Loc.T("Dostupná je nová verzia")} {info.Version}",
                async () =>
                {
                    // Launcher errors are swallowed here because this callback runs on a tap,
                    // outside the outer try.
                    try { await Launcher.OpenAsync(uri); } catch { }
                },
                Loc.T("↓  Stiahnuť"),
                TimeSpan.FromSeconds(9));

            await snackbar.Show();
        }
        catch { }
    }

    /// <summary>
    /// The template closes over an already built page, so every template invocation returns that
    /// one instance and the page keeps its state between visits.
    /// </summary>
    static ShellContent Nav(string icon, string title, Page page) => new()
    {
        Title           = $"{icon}  {title}",
        ContentTemplate = new DataTemplate(() => page)
    };

    /// <summary>Hlavička flyout menu — logo + názov aplikácie.</summary>
    static View BuildFlyoutHeader()
    {
        var card = new Border
        {
            BackgroundColor = Theme.BgPanel,
            StrokeThickness = 0,
            Padding         = new Thickness(20, 28, 20, 18),
            Content = new HorizontalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new Image
                    {
                        Source        = "app_icon.png",
                        WidthRequest  = 38,
                        HeightRequest = 38,
                        Aspect        = Aspect.AspectFit
                    },
                    new Label
                    {
                        Text       = "VermelsVault",
                        FontFamily = "InterSemiBold",
                        FontSize   = 17,
                        TextColor  = Theme.TextPri,
                        VerticalOptions = LayoutOptions.Center
                    }
                }
            }
        };
        return card;
    }

    /// <summary>Footer — tlačidlo Zamknúť.</summary>
    static View BuildFlyoutFooter()
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            // The vault is locked before the login page replaces MainPage, which also drops this
            // shell and all its cached pages; the new login page is given the same App.Vault to
            // unlock again.
            App.Vault.Lock();
            Application.Current!.MainPage = new LoginPage(App.Vault);
        };

        var lockBtn = new HorizontalStackLayout
        {
            Spacing  = 10,
            Padding  = new Thickness(20, 16),
            Children =
            {
                new Label
                {
                    Text      = "🔒",
                    FontSize  = 16,
                    VerticalOptions = LayoutOptions.Center
                },
                new Label
                {
                    Text       = Loc.T("Zamknúť"),
                    FontFamily = "InterSemiBold",
                    TextColor  = Theme.Red,
                    VerticalOptions = LayoutOptions.Center
                }
            },
            GestureRecognizers = { tap }
        };

        // The one-unit stroke in BorderCol draws a line separating the lock button from the menu
        // items.
        return new Border
        {
            BackgroundColor = Theme.BgPanel,
            StrokeThickness = 1,
            Stroke          = Theme.BorderCol,
            Padding         = 0,
            Content         = lockBtn
        };
    }
}
