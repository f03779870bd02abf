/*
 * Shows the vault's payment cards as a list sorted by cardholder name, refreshed each time the
 * page appears or is pulled down. Tapping a card opens CardDetailPage for it, and the floating
 * plus button opens the same page with null for a new card. Swiping an item reveals a delete
 * action: after confirmation it loads the vault data, removes the card by Id, adds a deletion
 * record and a log entry, saves, and reloads the list.
 */
using System;
using System.Linq;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using SecureVault.MAUI.Services;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI.Pages;

public class CardsListPage : ContentPage
{
    /// <summary>
    /// Created in Build and shared by the selection handler and Reload, which replaces its
    /// ItemsSource on each call.
    /// </summary>
    private CollectionView _cv;
    public CardsListPage()
    {
        Title            = Loc.T("Platobné karty");
        BackgroundColor  = Theme.BgDark;
        Build();
    }

    private void Build()
    {
        // The 90 bottom margin keeps the last card clear of the 60-high button placed 24 above the
        // bottom edge (60 + 24 = 84).
        _cv = new CollectionView { SelectionMode = SelectionMode.Single, Margin = new Thickness(16, 8, 16, 90) };
        _cv.ItemTemplate = new DataTemplate(() =>
        {
            var cardName = new Label { FontFamily = "InterSemiBold", FontSize = 15, TextColor = Theme.TextPri, LineBreakMode = LineBreakMode.TailTruncation };
            cardName.SetBinding(Label.TextProperty, "CardholderName");
            var cardNum = new Label { FontSize = 13, TextColor = Theme.TextMuted };
            cardNum.SetBinding(Label.TextProperty, new Binding("CardNumber", converter: new CardMaskConv()));
            var cardType = new Label { FontSize = 11, TextColor = Theme.Blue };
            cardType.SetBinding(Label.TextProperty, "CardType");

            var card = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                StrokeThickness = 1, Stroke = Theme.BorderCol,
                BackgroundColor = Theme.BgCard, Shadow = Theme.CardShadow,
                Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(14, 12),
                Content = new VerticalStackLayout { Spacing = 3, Children = { cardName, cardNum, cardType } },
            };

            var swipe = new SwipeView { Content = card };
            var del = new SwipeItem { Text = Loc.T("Zmazať"), BackgroundColor = Theme.Red };
            // The SwipeView's BindingContext is the item the template was built for, so the
            // pattern check hands the matching CardEntry to DeleteCard.
            del.Invoked += (_, _) => { if (swipe.BindingContext is CardEntry c) DeleteCard(c); };
            swipe.RightItems = new SwipeItems { del };
            return swipe;
        });
        _cv.SelectionChanged += async (_, e) =>
        {
            if (e.CurrentSelection.FirstOrDefault() is CardEntry c)
            {
                // Clearing the selection lets the same card be tapped again; the SelectionChanged
                // event this raises has an empty selection, which the pattern check above ignores.
                _cv.SelectedItem = null;
                await Navigation.PushAsync(new CardDetailPage(c));
            }
        };

        var refresh = new RefreshView { Content = _cv };
        // Reload returns at its first await, so the spinner is stopped right away even if an error
        // alert is still open.
        refresh.Refreshing += (_, _) => { Reload(); refresh.IsRefreshing = false; };

        var fab = new Microsoft.Maui.Controls.Button
        {
            Text = "+", BackgroundColor = Theme.Blue, TextColor = Colors.White,
            CornerRadius = 30, WidthRequest = 60, HeightRequest = 60, FontSize = 30,
            HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 24, 24), Shadow = Theme.CardShadow,
        };
        fab.Clicked += async (_, _) => await Navigation.PushAsync(new CardDetailPage(null));

        Content = new Grid { Children = { refresh, fab } };
    }

    /// <summary>
    /// Also runs when returning from CardDetailPage, so added or edited cards show up.
    /// </summary>
    protected override void OnAppearing() { base.OnAppearing(); Reload(); }

    private async void Reload()
    {
        try
        {
            _cv.ItemsSource = App.Vault.Load().Cards.OrderBy(c => c.CardholderName).ToList();
        }
        catch (Exception) { await DisplayAlert(Loc.T("Chyba"), Loc.T("Nepodarilo sa načítať karty z trezoru."), "OK"); }
    }

    private async void DeleteCard(CardEntry c)
    {
        // Cancelling returns before the vault is touched.
        if (!await DisplayAlert(Loc.T("Zmazať?"), Loc.T("Zmazať kartu?"), Loc.T("Zmazať"), Loc.T("Zrušiť"))) return;
        try
        {
            var data = App.Vault.Load();
            data.Cards.RemoveAll(x => x.Id == c.Id);
            // The deletion record is added even when RemoveAll matched no card.
            data.Deletions.Add(new DeletionRecord { EntryId = c.Id });
            App.Vault.Log(data, "CardDeleted", c.CardholderName);
            // Saving before Reload matters because Reload calls Load again and shows whatever that
            // returns.
            await App.Vault.SaveAsync(data);
            Reload();
        }
        catch (Exception ex) { await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK"); }
    }
}
