/*
 * Shows the vault's custom sections as tappable cards, with pull-to-refresh, an empty-state
 * message and a floating add button. The constructor builds the UI once. Data is reloaded every
 * time the page appears and on refresh, so sections created in the editor page show up when the
 * user returns. Tapping a card opens the list page for that section's Id. Load errors appear as an
 * alert rather than being thrown.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SecureVault.MAUI.Services;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI.Pages;

/// <summary>Zoznam vlastných sekcií + tlačidlo pridať + vstup do obsahu.</summary>
public class CustomSectionsHubPage : ContentPage
{
    /// <summary>
    /// Build sets both fields and Load uses them, so Build must run before the first Load; the
    /// constructor ensures this.
    /// </summary>
    CollectionView _cv; Label _empty;

    public CustomSectionsHubPage()
    {
        Title = Loc.T("Vlastné sekcie"); BackgroundColor = Theme.BgDark; Build();
    }

    void Build()
    {
        // The bottom margin of 90 leaves room for the button (60 tall plus a 24 margin = 84), so
        // the last card is not hidden behind it.
        _cv = new CollectionView { SelectionMode = SelectionMode.Single, Margin = new Thickness(16, 12, 16, 90) };
        _cv.ItemTemplate = new DataTemplate(() =>
        {
            var card = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) },
                StrokeThickness = 1, Stroke = Theme.BorderCol, BackgroundColor = Theme.BgCard,
                Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(14, 14),
            };
            var dot = new BoxView { WidthRequest = 10, HeightRequest = 10, CornerRadius = 5, VerticalOptions = LayoutOptions.Center };
            dot.SetBinding(BoxView.ColorProperty, new Binding("Color", converter: new StrToColor()));
            var ic = new Label { FontSize = 18, VerticalOptions = LayoutOptions.Center };
            ic.SetBinding(Label.TextProperty, "Icon");
            var nm = new Label { FontSize = 15, FontFamily = "InterSemiBold", TextColor = Theme.TextPri, LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center };
            nm.SetBinding(Label.TextProperty, "Name");
            var arrow = new Label { Text = "›", FontSize = 20, TextColor = Theme.TextMuted, VerticalOptions = LayoutOptions.Center };
            // The dot, icon and arrow columns size to their content, and the name takes the
            // remaining width, where long names truncate at the tail.
            var g = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } }, ColumnSpacing = 10 };
            g.Add(dot, 0, 0); g.Add(ic, 1, 0); g.Add(nm, 2, 0); g.Add(arrow, 3, 0);
            card.Content = g;
            return card;
        });
        _cv.SelectionChanged += async (_, e) =>
        {
            if (e.CurrentSelection.FirstOrDefault() is CustomSection sec)
            {
                // Clearing the selection lets the same card be tapped again. The handler then runs
                // with an empty selection, which the pattern check skips.
                _cv.SelectedItem = null;
                await Navigation.PushAsync(new CustomSectionListPage(sec.Id));
            }
        };

        _empty = new Label
        {
            Text = Loc.T("Zatiaľ žiadne vlastné sekcie. Vytvor si vlastnú záložku s vlastnými poľami — napr. Zákazníci, Servery, Licencie."), FontSize = 13,
            TextColor = Theme.TextMuted, HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(32), IsVisible = false
        };

        var refresh = new RefreshView { Content = _cv };
        // Load awaits only in its error path, so the new list is already assigned when the spinner
        // is turned off.
        refresh.Refreshing += (_, _) => { Load(); refresh.IsRefreshing = false; };

        var fab = new Button
        {
            Text = "+", BackgroundColor = Theme.Blue, TextColor = Colors.White, CornerRadius = 30, WidthRequest = 60, HeightRequest = 60, FontSize = 30,
            HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.End, Margin = new Thickness(0, 0, 24, 24), Shadow = Theme.CardShadow
        };
        fab.Clicked += async (_, _) => await Navigation.PushAsync(new SectionEditorPage());

        // With no rows or columns, all three children share one cell and later ones draw on top:
        // the empty label overlays the list and the button floats above both.
        var root = new Grid();
        root.Children.Add(refresh);
        root.Children.Add(_empty);
        root.Children.Add(fab);
        Content = root;
    }

    protected override void OnAppearing() { base.OnAppearing(); Load(); }

    async void Load()
    {
        try
        {
            // CreatedAt breaks ties, so two sections with SortOrder 0 are listed oldest first.
            var list = App.Vault.Load().CustomSections.OrderBy(s => s.SortOrder).ThenBy(s => s.CreatedAt).ToList();
            _cv.ItemsSource = list;
            _empty.IsVisible = list.Count == 0;
        }
        catch (System.Exception ex) { await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK"); }
    }
}
