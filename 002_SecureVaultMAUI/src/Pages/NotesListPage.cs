/*
 * A note list page that reads notes from the vault, shows pinned notes first and then the most
 * recently updated, and narrows the list as the user types in the search box. The list reloads on
 * each search keystroke, on pull-to-refresh, each time the page appears and after a delete, and
 * always passes the current search text so the filter is kept. Tapping a note opens its detail
 * page, the round button opens the detail page with null, and swiping a note left offers delete.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace SecureVault.MAUI.Pages;

public class NotesListPage : ContentPage
{
    private CollectionView _cv;
    private Entry _search;

    public NotesListPage()
    {
        Title = Loc.T("Poznámky");
        BackgroundColor = Services.Theme.BgDark;
        Build();
    }

    private void Build()
    {
        _search = new Entry
        {
            Placeholder = Loc.T("🔍  Hľadaj…"),
            Keyboard    = Keyboard.Plain,
            PlaceholderColor = Services.Theme.TextMuted,
            TextColor   = Services.Theme.TextPri,

                HeightRequest   = 46
        };
        _search.TextChanged += (s, e) => Load(e.NewTextValue);

        // The bottom margin of 90 leaves room for the 60-pixel button plus its 24-pixel margin
        // (84), so the last card is not hidden under it.
        _cv = new CollectionView { SelectionMode = SelectionMode.Single, Margin = new Thickness(16, 0, 16, 90) };
        _cv.ItemTemplate = new DataTemplate(() =>
        {
            var border = new Border
            {
                Margin = new Thickness(0, 0, 0, 8),
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                StrokeThickness = 1,
                Stroke = Services.Theme.BorderCol,
                BackgroundColor = Services.Theme.BgCard,
                Padding = new Thickness(14, 12),
                Shadow = Services.Theme.CardShadow
            };

            var bar = new BoxView { WidthRequest = 3, CornerRadius = 2, VerticalOptions = LayoutOptions.Fill };
            bar.SetBinding(BoxView.ColorProperty, new Binding("Color", converter: new StrToColor()));

            var title = new Label
            {
                FontFamily = "InterSemiBold", FontSize = 15,
                TextColor = Services.Theme.TextPri, LineBreakMode = LineBreakMode.TailTruncation
            };
            title.SetBinding(Label.TextProperty, "Title");

            var prev = new Label
            {
                FontSize = 12, TextColor = Services.Theme.TextMuted,
                LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 2
            };
            prev.SetBinding(Label.TextProperty, "Content");

            var date = new Label { FontSize = 11, TextColor = Services.Theme.TextMuted };
            date.SetBinding(Label.TextProperty, "UpdatedAt", stringFormat: "{0:dd.MM.yyyy}");

            // The 6-wide first column holds the 3-wide colour bar, so the bar keeps a small gap
            // before the text column.
            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(6), new ColumnDefinition(GridLength.Star) } }
                .At(bar, 0, 0);
            border.Content = grid.At(
                new VerticalStackLayout
                {
                    Spacing = 3, Margin = new Thickness(10, 0, 0, 0),
                    Children = { title, prev, date }
                },
                1, 0);

            var swipe = new SwipeView { Content = border };
            var deleteItem = new SwipeItem
            {
                Text = Loc.T("Zmazať"), BackgroundColor = Services.Theme.Red
            };
            // The handler reads the swipe view's BindingContext at invoke time, because the
            // template is shared and the bound note changes as rows are recycled.
            deleteItem.Invoked += (_, _) =>
            {
                if (swipe.BindingContext is NoteEntry n) DeleteNote(n);
            };
            swipe.RightItems = new SwipeItems { deleteItem };
            return swipe;
        });

        _cv.SelectionChanged += async (_, e) =>
        {
            if (e.CurrentSelection.FirstOrDefault() is not NoteEntry n) return;
            // Clearing the selection lets the same note be tapped again. It also raises
            // SelectionChanged with an empty selection, which the check above returns from.
            _cv.SelectedItem = null;
            await Navigation.PushAsync(new NoteDetailPage(n));
        };

        var refresh = new RefreshView { Content = _cv };
        // The spinner is stopped right after Load returns, because Load only awaits when it shows
        // an error alert.
        refresh.Refreshing += (_, _) => { Load(_search.Text); refresh.IsRefreshing = false; };

        var fab = new Microsoft.Maui.Controls.Button
        {
            Text = "+", BackgroundColor = Services.Theme.Blue, TextColor = Colors.White,
            CornerRadius = 30, WidthRequest = 60, HeightRequest = 60, FontSize = 30,
            HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 24, 24),
            Shadow = Services.Theme.CardShadow
        };
        fab.Clicked += async (_, _) => await Navigation.PushAsync(new NoteDetailPage(null));

        var layout = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        }.At(Services.Ui.SearchField(_search), 0, 0);

        // The list and the button share one grid cell, so the button floats over the bottom-right
        // corner of the list.
        Content = layout.At(new Grid
        {
            Children = { refresh, fab }
        }, 0, 1);
    }

    /// <summary>
    /// Reloading here makes edits or new notes from the detail page show up when navigating back.
    /// </summary>
    protected override void OnAppearing() { base.OnAppearing(); Load(_search.Text); }

    /// <summary>
    /// The filter defaults to empty; OnAppearing passes the search box's text, so the list keeps
    /// its filter.
    /// </summary>
    private async void Load(string f = "")
    {
        try
        {
            // Pinned notes come first because true sorts above false when descending, and within
            // each group the newest UpdatedAt comes first.
            var notes = App.Vault.Load().Notes
                .OrderByDescending(n => n.IsPinned).ThenByDescending(n => n.UpdatedAt).ToList();
            // A blank or whitespace filter shows every note. Otherwise, the filter "tax" matches
            // the title "Taxes" because the comparison ignores case.
            _cv.ItemsSource = string.IsNullOrWhiteSpace(f) ? notes
                : notes.Where(n => n.Title.Contains(f, StringComparison.OrdinalIgnoreCase) ||
                                   n.Content.Contains(f, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        catch (Exception)
        {
            await DisplayAlert(Loc.T("Chyba"), Loc.T("Nepodarilo sa načítať poznámky z trezoru."), "OK");
        }
    }

    private async void DeleteNote(NoteEntry n)
    {
        if (!await DisplayAlert(Loc.T("Zmazať?"), Loc.T("Zmazať '{0}'?", n.Title), Loc.T("Zmazať"), Loc.T("Zrušiť"))) return;
        try
        {
            // The vault is loaded again instead of using the displayed list, so the save writes
            // the latest stored data.
            var data = App.Vault.Load();
            // Every note with the same Id is removed, and the removal is also recorded in
            // Deletions.
            data.Notes.RemoveAll(x => x.Id == n.Id);
            data.Deletions.Add(new DeletionRecord { EntryId = n.Id });
            App.Vault.Log(data, "NoteDeleted", n.Title);
            await App.Vault.SaveAsync(data);
            // The list is refreshed only after the save completes, and the current search text is
            // kept. On failure, the error message is shown and the list is left as it was.
            Load(_search.Text);
        }
        catch (Exception ex) { await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK"); }
    }
}
