/*
 * Shows the vault's password entries as a searchable list with swipe-to-delete and a floating add
 * button. The constructor calls Build once to create the controls. Load then re-reads the vault
 * and rebinds the list when the page appears, on each search keystroke, on pull-to-refresh and
 * after a delete. Tapping a row opens PasswordDetailPage with that entry, and the add button opens
 * it with null. DeletePassword asks for confirmation, then removes the entry, records the
 * deletion, logs it and saves before reloading.
 */
using SecureVault.MAUI.Services;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI.Pages;

public class PasswordsListPage : ContentPage
{
    /// <summary>
    /// Shared between Build and Load; Load reads _search.Text so the current filter survives
    /// refreshes, reappearing and deletes.
    /// </summary>
    CollectionView _cv;
    Entry _search;
    public PasswordsListPage()
    {
        Title = Loc.T("Heslá");
        BackgroundColor = Theme.BgDark;
        Build();
    }

    void Build()
    {
        _search = new Entry { Placeholder = Loc.T("🔍  Hľadaj heslá…"), Keyboard = Keyboard.Plain, PlaceholderColor = Theme.TextMuted, TextColor = Theme.TextPri, HeightRequest=46 };
        // Each keystroke re-reads the whole vault rather than filtering a cached list.
        _search.TextChanged += (_, e) => Load(e.NewTextValue);

        _cv = new CollectionView { SelectionMode = SelectionMode.Single, Margin = new Thickness(16, 0, 16, 90) };
        _cv.ItemTemplate = new DataTemplate(() =>
        {
            var title = new Label { FontFamily = "InterSemiBold", FontSize = 15, TextColor = Theme.TextPri, LineBreakMode = LineBreakMode.TailTruncation };
            title.SetBinding(Label.TextProperty, "Title");
            var user = new Label { FontSize = 12, TextColor = Theme.TextMuted, LineBreakMode = LineBreakMode.TailTruncation };
            user.SetBinding(Label.TextProperty, "Username");
            var url = new Label { FontSize = 11, TextColor = Theme.Blue, LineBreakMode = LineBreakMode.TailTruncation };
            url.SetBinding(Label.TextProperty, "Url");
            // Strength dot
            var dot = new BoxView { WidthRequest=8, HeightRequest=8, CornerRadius=4, VerticalOptions=LayoutOptions.Center };
            dot.SetBinding(BoxView.ColorProperty,new Binding("Strength",converter:new StrengthToColor()));

            // The text stack fills the star column; the strength dot is added to the auto column
            // after construction by casting Content back to Grid.
            var card = new Border
            {
                Content = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } }
                    .At(new VerticalStackLayout { Spacing = 2, Children = { title, user, url } }, 0, 0),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 }, StrokeThickness = 1,
                Stroke = Theme.BorderCol, BackgroundColor = Theme.BgCard, Margin = new Thickness(0,0,0,8),
                Shadow = Theme.CardShadow,
                Padding = new Thickness(14, 12)
            };
            ((Grid)card.Content).At(dot, 1, 0);

            var swipe = new SwipeView
            {
                Content = card,
                RightItems = new SwipeItems { new SwipeItem { Text = Loc.T("Zmazať"), BackgroundColor = Theme.Red } }
            };
            ((SwipeItem)swipe.RightItems[0]).Invoked += (_, __) =>
            {
                // Template instances are reused, so the entry is taken from the swipe's
                // BindingContext at the moment of invocation; anything else is ignored.
                if (swipe.BindingContext is PasswordEntry p) DeletePassword(p);
            };
            return swipe;
        });

        _cv.SelectionChanged += async (_, e) =>
        {
            if (e.CurrentSelection.FirstOrDefault() is PasswordEntry p)
            {
                // Clearing the selection lets the same row be tapped again. The SelectionChanged
                // event this raises has an empty selection, which the pattern check above skips.
                _cv.SelectedItem = null;
                await Navigation.PushAsync(new PasswordDetailPage(p));
            }
        };

        var refresh = new RefreshView { Content = _cv };
        // The body of Load's try block runs synchronously, so the list is rebound before the
        // spinner is cleared.
        refresh.Refreshing += (_, __) => { Load(_search.Text); refresh.IsRefreshing = false; };
        // FAB
        var fab = new Button {
            Text="+", BackgroundColor=Theme.Blue, TextColor=Colors.White, CornerRadius=30,
            WidthRequest=60, HeightRequest=60, FontSize=30,
            HorizontalOptions=LayoutOptions.End, VerticalOptions=LayoutOptions.End,
            Margin=new Thickness(0,0,24,24), Shadow=Theme.CardShadow
        };
        fab.Clicked += async (_, __) => await Navigation.PushAsync(new PasswordDetailPage(null));

        var grid = new Grid { RowDefinitions = new RowDefinitionCollection {
            new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star)
        }};
        grid.At(Ui.SearchField(_search), 0, 0);
        // Both children share one cell, so the button overlays the list, pinned bottom-right by
        // its End alignments.
        var wrap = new Grid();
        wrap.Children.Add(refresh);
        wrap.Children.Add(fab);
        grid.At(wrap, 0, 1);
        Content = grid;
    }

    /// <summary>
    /// Reloading here picks up changes saved on the detail page.
    /// </summary>
    protected override void OnAppearing() { base.OnAppearing(); Load(_search.Text); }

    /// <summary>
    /// Sorts by Title, then keeps entries whose Title or Username contains the filter, ignoring
    /// case; Url is not searched. For example, "gm" keeps a Title of "Gmail". An empty or
    /// whitespace filter shows everything. A null Title or Username throws inside Contains and ends
    /// in the error alert.
    /// </summary>
    async void Load(string f = "")
    {
        try
        {
            var v = App.Vault.Load();
            var list = v.Passwords.OrderBy(p => p.Title).ToList();
            _cv.ItemsSource = string.IsNullOrWhiteSpace(f) ? list
                : list.Where(p => p.Title.Contains(f, StringComparison.OrdinalIgnoreCase)
                               || p.Username.Contains(f, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        catch (Exception) { await DisplayAlert(Loc.T("Chyba"), Loc.T("Nepodarilo sa načítať heslá z trezoru."), "OK"); }
    }

    async void DeletePassword(PasswordEntry p)
    {
        // Cancelling the dialog leaves the vault untouched.
        if (!await DisplayAlert(Loc.T("Zmazať?"), Loc.T("Zmazať '{0}'?", p.Title), Loc.T("Zmazať"), Loc.T("Zrušiť"))) return;
        try
        {
            var v = App.Vault.Load();
            // Removal matches by Id, and the DeletionRecord keeps that Id. The entry is logged and
            // saved before the list is reloaded, so the view reflects what was saved; any failure
            // shows its message.
            v.Passwords.RemoveAll(x => x.Id == p.Id);
            v.Deletions.Add(new DeletionRecord { EntryId = p.Id });
            App.Vault.Log(v, "PasswordDeleted", p.Title);
            await App.Vault.SaveAsync(v);
            Load(_search.Text);
        }
        catch (Exception ex) { await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK"); }
    }
}
