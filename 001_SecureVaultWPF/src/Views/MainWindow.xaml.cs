/*
 * The main window of the unlocked vault. The constructor localizes the sidebar labels, builds the
 * custom-section buttons, opens the notes page and starts an update check without waiting for it.
 * Sidebar clicks go through OnNav, which maps a button's Tag to a page. Every page switch passes
 * through Navigate, which restyles the active button and resets the vault's activity timer, as the
 * mouse and key previews also do. The custom-section buttons are rebuilt from the loaded vault
 * whenever sections change. Closing the window locks the vault, while the close button only hides
 * it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SecureVault.Shared.Services;
using SecureVault.WPF.Pages;
using SecureVault.WPF.Services;

namespace SecureVault.WPF.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        SecureVault.WPF.Services.WindowCorners.DisableSystemRounding(this);
        TrezorLabel.Text = Loc.T("TREZOR");
        NavNotes.Content = NavLbl(Loc.T("📝  Poznámky"));
        NavPasswords.Content = NavLbl(Loc.T("🔑  Heslá"));
        NavHealth.Content = NavLbl(Loc.T("🛡  Bezpečnosť hesiel"));
        NavCards.Content = NavLbl(Loc.T("💳  Platobné karty"));
        NavFiles.Content = NavLbl(Loc.T("📁  Šifrované súbory"));
        NavSearch.Content = NavLbl(Loc.T("🔍  Hľadať všade"));
        NavFav.Content = NavLbl(Loc.T("★  Obľúbené"));
        // Okenné tlačidlá sú bez textu, tooltipy pre nevidiacich.
        MinBtn.ToolTip = Loc.T("Minimalizovať");
        MaxBtn.ToolTip = Loc.T("Maximalizovať / obnoviť");
        CloseBtn.ToolTip = Loc.T("Zavrieť do lišty");
        NavAudit.Content = NavLbl(Loc.T("📋  Audit log"));
        NavSettings.Content = NavLbl(Loc.T("⚙  Nastavenia"));
        NavAddSection.Content = NavLbl(Loc.T("＋  Nová sekcia"));
        // Custom-section buttons are built before the first navigation; if loading the vault
        // fails, the panel is simply left empty.
        RefreshCustomSectionNav();
        LockBtn.Content = NavLbl(Loc.T("🔒  Zamknúť"));
        // Cesta k súboru trezoru v stavovom riadku; celá cesta aj v tooltipe.
        StatusText.Text = $"{Loc.T("Vault odomknutý")} · {App.Vault.VaultFilePath}";
        StatusText.ToolTip = App.Vault.VaultFilePath;
        // Informatívny update-check; banner sa ukáže, až keď nová verzia existuje.
        UpdateBannerDownloadBtn.Content = Loc.T("↓  Stiahnuť");
        Navigate(NavNotes, new NotesPage());
        // The constructor does not wait for the network; the banner appears later, and only if a
        // newer version comes back.
        _ = CheckForUpdateAsync();

        // Preview events tunnel down from the window before any child control sees them, so every
        // click, wheel turn or key press counts as activity even when a child handles the input.
        PreviewMouseDown += (_, _) => App.Vault.ResetActivity();
        PreviewMouseWheel += (_, _) => App.Vault.ResetActivity();
        PreviewKeyDown += (_, _) => App.Vault.ResetActivity();
    }

    private async System.Threading.Tasks.Task CheckForUpdateAsync()
    {
        // The current version is the entry assembly's, falling back to 0.0.0 when there is no
        // entry assembly or version.
        var update = await SecureVault.Shared.Services.UpdateCheckService.CheckAsync(
            System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0));
        if (update is null) return;
        // Len https odkaz; bez tichého stiahnutia.
        if (!Uri.TryCreate(update.DownloadUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return;
        _updateDownloadUrl = update.DownloadUrl;
        UpdateBannerText.Text = $"{Loc.T("Dostupná je nová verzia")} {update.Version}";
        UpdateBanner.Visibility = Visibility.Visible;
    }

    private string? _updateDownloadUrl;

    private void OnUpdateBannerDownload(object s, RoutedEventArgs e)
    {
        try
        {
            // When no URL was stored, a fixed fallback page is opened instead. A failure to launch
            // is swallowed so the click does nothing.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_updateDownloadUrl ?? "https://braronor.com/#stiahnut")
            {
                // Spustí defaultný prehliadač (inštalátor sa NESPÚŠŤA sám).
                UseShellExecute = true,
            });
        }
        catch { }
    }

    private void OnUpdateBannerDismiss(object s, RoutedEventArgs e) => UpdateBanner.Visibility = Visibility.Collapsed;

    private Button? _activeNav;

    /// Nav label with ellipsis so long names ("Platobné karty...") don't overflow into the content.
    private static TextBlock NavLbl(string t) => new() { Text = t, TextTrimming = TextTrimming.CharacterEllipsis };

    /// Keep the rounded rim clip exactly in sync with the current root size.
    private void OnRootContentSizeChanged(object s, System.Windows.SizeChangedEventArgs e) =>
        RootContent.Clip = new RectangleGeometry(
            new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 13, 13);

    // ── Window drag / controls ─────────────────────
    private void OnDrag(object s, MouseButtonEventArgs e)
    {
        // A double click toggles maximize and does not start a drag.
        if (e.ButtonState != MouseButtonState.Pressed) return;
        if (e.ClickCount == 2) { ToggleMaximize(); return; }
        // Maximized window → un-maximize first and follow the cursor (anchored to the header).
        if (WindowState == WindowState.Maximized)
        {
            var cursor = PointToScreen(e.GetPosition(this));
            WindowState = WindowState.Normal;
            // This centers the restored window under the cursor and keeps the cursor 20 px below
            // its top edge. For example, cursor X 1500 with a restore width of 1000 gives Left
            // 1000.
            Left = cursor.X - RestoreBounds.Width / 2;
            Top = cursor.Y - 20;
        }
        // DragMove throws when the left button is no longer down, so the exception is ignored.
        try { DragMove(); } catch { }
    }
    private void OnMinimize(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMaximizeRestore(object s, RoutedEventArgs e) => ToggleMaximize();
    private void ToggleMaximize() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// Maximize: fill the whole screen (remove the 10px shell margin) and drop the rounding/border.
    private void OnWindowStateChanged(object? s, EventArgs e)
    {
        var max = WindowState == WindowState.Maximized;
        // The restored look is a 10 px margin, 14 px corners and a 1 px border; the maximized look
        // sets all three to zero.
        Shell.Margin = max ? new Thickness(0) : new Thickness(10);
        Shell.CornerRadius = max ? new CornerRadius(0) : new CornerRadius(14);
        Shell.BorderThickness = max ? new Thickness(0) : new Thickness(1);
        // The null check lets this handler run safely when MaxBtn has not been set yet.
        if (MaxBtn is not null) MaxBtn.Content = max ? "❐" : "□";
    }

    private void OnCloseApp(object s, RoutedEventArgs e)
    {
        Hide();                            // app stays in the tray; vault remains unlocked.
        TrayIconService.ShowBackgroundHint();
    }

    /// <summary>
    /// Any close that reaches this handler locks the vault; OnCloseApp avoids it by hiding the
    /// window instead.
    /// </summary>
    private void OnClosing(object? s, System.ComponentModel.CancelEventArgs e) => App.Vault.Lock();

    private void OnLock(object s, RoutedEventArgs e)
    {
        App.Vault.Lock();
        // The login window is shown before this one closes, so a window stays open across the
        // switch.
        new LoginWindow().Show();
        Close();
    }


    private void OnNav(object s, RoutedEventArgs e)
    {
        if (s is not Button b) return;
        var tag = b.Tag?.ToString();
        // A null id opens the editor for a new section.
        if (tag == "AddSection") { Navigate(b, new SectionEditorPage(null)); return; }
        // A GUID tag marks a custom-section button. If that section no longer exists in the vault,
        // the nav is rebuilt and the current page stays open.
        if (Guid.TryParse(tag, out var sectionId))
        {
            var sections = App.Vault.Load().CustomSections;
            if (sections.All(x => x.Id != sectionId)) { RefreshCustomSectionNav(); return; }
            Navigate(b, new CustomSectionPage(sectionId)); return;
        }
        // Any unknown or missing tag falls back to the notes page.
        Page page = tag switch
        {
            "Passwords" => new PasswordsPage(),
            "Health" => new PasswordHealthPage(),
            "Cards" => new CardsPage(),
            "Files" => new FilesPage(),
            "Settings" => new SettingsPage(),
            "Audit" => new AuditPage(),
            "Search" => new GlobalSearchPage(),
            "Favourites" => new FavouritesPage(),
            _ => new NotesPage()
        };
        Navigate(b, page);
    }

    /// Rebuild the dynamic "Your sections" nav beneath the built-in ones. Called on
    /// unlock, after a page adds/edits/removes a section, and after import.
    public void RefreshCustomSectionNav()
    {
        // The panel is cleared first, so a failed load leaves no stale buttons. Sections are
        // sorted by SortOrder, then by CreatedAt, so two sections that both have SortOrder 0
        // appear oldest first.
        CustomNavPanel.Children.Clear();
        System.Collections.Generic.List<SecureVault.Shared.Models.CustomSection> sections;
        try { sections = App.Vault.Load().CustomSections.OrderBy(x => x.SortOrder).ThenBy(x => x.CreatedAt).ToList(); }
        catch { return; }
        foreach (var sec in sections)
        {
            var btn = new Button
            {
                Content = NavLbl($"{sec.Icon}  {sec.Name}"),
                Style = (Style)FindResource("NavBtn"),
                Tag = sec.Id.ToString(),
                ToolTip = $"{sec.Icon}  {sec.Name}",
            };
            // Every custom button shares OnNav, which parses the GUID string stored in Tag.
            btn.Click += OnNav;

            // Right-click → edit / delete THIS section without opening it.
            var menu = new ContextMenu();
            var edit = new MenuItem { Header = Loc.T("Upraviť sekciu…") };
            // Each lambda captures its own sec and btn, because a foreach variable is fresh on
            // each iteration.
            edit.Click += (_, _) => Navigate(btn, new SectionEditorPage(sec.Id));
            var del = new MenuItem { Header = Loc.T("Zmazať sekciu…"), Foreground = (System.Windows.Media.Brush)FindResource("Red") };
            del.Click += async (_, _) => await DeleteSectionFromNav(sec.Id, sec.Name);
            menu.Items.Add(edit);
            menu.Items.Add(del);
            btn.ContextMenu = menu;

            CustomNavPanel.Children.Add(btn);
        }
    }

    private async System.Threading.Tasks.Task DeleteSectionFromNav(Guid sectionId, string name)
    {
        // The item count is read before asking, so the confirmation can state how many items will
        // go with the section.
        var count = App.Vault.Load().CustomItems.Count(i => i.SectionId == sectionId);
        if (!SecureVault.WPF.Services.ThemedDialog.Confirm(this,
                Loc.T("Zmazať sekciu „{0}“ aj s jej {1} položkami? Nedá sa vrátiť späť.", name, count),
                Loc.T("Zmazať sekciu"), null, true))
            return;

        await SecureVault.WPF.Pages.CustomItemOps.DeleteSectionAsync(sectionId);
        // After deletion the nav is rebuilt and notes is opened, whichever page was showing
        // before.
        CloseDeletedSection();
        Toast(Loc.T("Sekcia zmazaná"));
    }

    /// Open a custom section from the sidebar or a global-search hit. `selectItemId` (from a search
    /// hit) is passed straight into the page constructor.
    public void OpenCustomSection(Guid sectionId) => OpenCustomSection(sectionId, null);
    public void OpenCustomSection(Guid sectionId, Guid? selectItemId)
    {
        // Refreshing first means a section created moments ago already has a button to find. If no
        // button matches, notes is shown instead.
        RefreshCustomSectionNav();
        var btn = CustomNavPanel.Children.OfType<Button>().FirstOrDefault(b => b.Tag?.ToString() == sectionId.ToString());
        if (btn is not null) Navigate(btn, new CustomSectionPage(sectionId, selectItemId));
        else Navigate(NavNotes, new NotesPage());
    }

    /// Called by a page after it deleted its custom section,
    /// so the sidebar nav doesn't keep a dead entry and the content doesn't stay on the
    /// removed page.
    public void CloseDeletedSection()
    {
        RefreshCustomSectionNav();
        Navigate(NavNotes, new NotesPage());
    }

    private void Navigate(Button nav, Page page)
    {
        // Only one button carries the active style at a time, because the previous one is reset
        // here.
        if (_activeNav is not null) _activeNav.Style = (Style)FindResource("NavBtn");
        nav.Style = (Style)FindResource("NavBtnActive");
        _activeNav = nav; ContentFrame.Navigate(page);
        App.Vault.ResetActivity();
    }

    /// Success / error toast in the toast area.
    public void Toast(string msg, bool err = false)
    {
        ToastMsg.Text = msg;
        ToastIcon.Text = err ? "⚠" : "✓";
        ToastIcon.Foreground = err ? (System.Windows.Media.Brush)FindResource("Red") : (System.Windows.Media.Brush)FindResource("Green");
        // Each call builds a fresh storyboard on ToastRoot.Opacity. Its timeline fades in from 0
        // to 0.2 s, holds until 2.2 s, then fades out until 2.5 s.
        var sb = new Storyboard();
        void A(double from, double to, double begin, double dur)
        {
            var an = new DoubleAnimation(from, to, TimeSpan.FromSeconds(dur)) { BeginTime = TimeSpan.FromSeconds(begin) };
            Storyboard.SetTarget(an, ToastRoot); Storyboard.SetTargetProperty(an, new PropertyPath("Opacity"));
            sb.Children.Add(an);
        }
        A(0, 1, 0, 0.2); A(1, 1, 0.2, 2.0); A(1, 0, 2.2, 0.3);
        // A new Begin on the same property replaces a toast animation that is still running, so
        // the latest message gets the full timeline.
        sb.Begin();
    }
}
