/*
 * Lets the user create or edit one payment card in the vault while a styled card preview updates
 * live. The constructor builds every control, copies an existing card's values into them and
 * renders the preview once. Edits to name, number, expiry or type re-render the preview through
 * the handlers attached in Build. Save and Delete each reload the vault data, change the card
 * matched by Id, add a log record, save and pop the page. No vault data is kept between actions,
 * so each one works on a fresh load.
 */
using SecureVault.MAUI.Services;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
namespace SecureVault.MAUI.Pages;

public class CardDetailPage : ContentPage
{
    /// <summary>
    /// Null means the page adds a new card. Otherwise its Id locates the stored copy on save and
    /// delete, since the stored copy may be a different object.
    /// </summary>
    private readonly CardEntry? _card;
    private Entry _name, _num, _month, _year, _notes, _cvv;
    private Picker _type;
    private Border _preview;
    private Label _prevNum, _prevName, _prevExpiry, _prevType;
    /// <summary>
    /// The picker's indexes map onto these untranslated keys. The stored CardType is the key, while
    /// the picker shows Loc.T of it, so the item order must match this array.
    /// </summary>
    private static readonly string[] CardTypeKeys = { "Visa", "Mastercard", "Amex", "Iná" };

    public CardDetailPage(CardEntry? card)
    {
        _card = card;
        Title = card is null ? Loc.T("Nová karta") : card.CardholderName;
        BackgroundColor = Theme.BgDark;
        ToolbarItems.Add(new ToolbarItem(Loc.T("Uložiť"), null, OnSave));
        // The delete button appears only when editing, and OnDelete also guards against a null
        // card.
        if (card is not null) ToolbarItems.Add(new ToolbarItem("🗑", null, OnDelete));
        Build();
        // Build has already attached the TextChanged handlers, so Fill's assignments re-render the
        // preview too. The explicit UpdatePrev call covers a new card, where no text changes.
        if (card is not null) Fill(card);
        UpdatePrev();
    }

    private void Build()
    {
        _name = MkE(Loc.T("Meno držiteľa"));
        _num = MkE("1234 5678 9012 3456");
        _month = MkE("MM");
        _year = MkE(Loc.T("RRRR"));
        _notes = MkE(Loc.T("Poznámky"));
        _cvv = new Entry { Placeholder = "CVV", IsPassword = true, MaxLength = 4, BackgroundColor = Colors.Transparent,
                           TextColor = Theme.TextPri, PlaceholderColor = Theme.TextMuted, HeightRequest = 48, WidthRequest = 100 };
        _type = new Picker { Title = "Typ", BackgroundColor = Colors.Transparent, TextColor = Theme.TextPri };
        foreach (var t in CardTypeKeys) _type.Items.Add(Loc.T(t));
        // Index 0 makes "Visa" the default for new cards and for stored types that Fill cannot
        // match.
        _type.SelectedIndex = 0;

        // CVV and notes are left out because the preview does not show them.
        foreach (var e in new[] { _name, _num, _month, _year })
            e.TextChanged += (_, _) => UpdatePrev();
        _type.SelectedIndexChanged += (_, _) => UpdatePrev();

        _preview = new Border { HeightRequest = 160,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            StrokeThickness = 0, Margin = new Thickness(0, 0, 0, 16) };
        _prevName = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = Colors.White, VerticalOptions = LayoutOptions.End, Text = "VAŠE MENO" };
        _prevNum = new Label { FontSize = 18, TextColor = Colors.White, VerticalOptions = LayoutOptions.Center, Text = "•••• •••• •••• ••••" };
        _prevExpiry = new Label { FontSize = 13, TextColor = Colors.White, VerticalOptions = LayoutOptions.End, HorizontalOptions = LayoutOptions.End };
        _prevType = new Label { FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Colors.White,
                                VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.End };
        var chip = new BoxView { Color = Color.FromRgb(201, 168, 66), WidthRequest = 40, HeightRequest = 28,
                                 CornerRadius = 5, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start };
        _preview.Content = new Grid { Padding = new Thickness(22, 16), Children = { chip, _prevType, _prevNum, _prevName, _prevExpiry } };

        var copyBtn = new Button
        {
            Text = Loc.T("📋 Číslo"), BackgroundColor = Theme.BgElevated, TextColor = Theme.Blue,
            CornerRadius = 10, HeightRequest = 44, Margin = new Thickness(0, 0, 0, 8)
        };
        copyBtn.Clicked += async (_, _) =>
        {
            // An empty number returns silently, with no alert.
            if (string.IsNullOrEmpty(_num.Text)) return;
            // Spaces are stripped, so "4111 1111 1111 1111" is copied as sixteen digits. The
            // vault's ClipboardClearSec setting is passed along with it.
            await ClipboardGuard.CopyAsync(_num.Text.Replace(" ", ""),
                App.Vault.Load().Settings.ClipboardClearSec);
            await DisplayAlert("", Loc.T("Číslo skopírované"), "OK");
        };

        Content = new ScrollView { Content = new VerticalStackLayout
        {
            Padding = new Thickness(16, 12), Spacing = 0,
            Children =
            {
                _preview,
                Lbl(Loc.T("MENO DRŽITEĽA")), Wrap(_name),
                Lbl(Loc.T("TYP KARTY")), Wrap(_type),
                Lbl(Loc.T("ČÍSLO KARTY")), Wrap(_num),
                Lbl(Loc.T("PLATNOSŤ")),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star)),
                    ColumnSpacing = 8,
                    Margin = new Thickness(0, 0, 0, 10),
                }.At(Ui.Field(_month, 0), 0, 0)
                    .At(new Label { Text = "/", VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Center, TextColor = Theme.TextSec }, 1, 0)
                    .At(Ui.Field(_year, 0), 2, 0),
                Lbl("CVV"), Wrap(_cvv),
                Lbl(Loc.T("POZNÁMKY")), Wrap(_notes),
                copyBtn,
            },
        }};
    }

    private void Fill(CardEntry c)
    {
        _name.Text = c.CardholderName;
        _num.Text = c.CardNumber;
        _month.Text = c.ExpiryMonth;
        _year.Text = c.ExpiryYear;
        _cvv.Text = c.Cvv;
        _notes.Text = c.Notes;
        // An unknown or missing stored type gives -1, so the picker keeps its current selection.
        int idx = Array.IndexOf(CardTypeKeys, c.CardType);
        if (idx >= 0) _type.SelectedIndex = idx;
    }

    private void UpdatePrev()
    {
        _prevName.Text = string.IsNullOrWhiteSpace(_name.Text) ? Loc.T("VAŠE MENO") : _name.Text.ToUpperInvariant();
        var mo = _month.Text ?? ""; var yr = _year.Text ?? "";
        // Month "3" shows as "•3", and a longer month is not cut. Year "2027" shows "27", while a
        // one-character year shows "••".
        _prevExpiry.Text = $"{mo.PadLeft(2, '•')}/{(yr.Length >= 2 ? yr[^2..] : "••")}";
        var raw = _num.Text?.Replace(" ", "") ?? "";
        // Digits appear only when exactly 16 characters remain after removing spaces.
        // "4111111111111111" becomes "4111 1111 1111 1111", but a 15-character number shows only
        // bullets. The characters themselves are not checked.
        _prevNum.Text = raw.Length == 16 ? string.Join(" ", Enumerable.Range(0, 4).Select(i => raw.Substring(i * 4, 4))) : "•••• •••• •••• ••••";
        // The untranslated key picks the colours, and the badge shows the translated picker item.
        var type = _type.SelectedIndex >= 0 ? CardTypeKeys[_type.SelectedIndex] : "Visa";
        _prevType.Text = _type.SelectedIndex >= 0 ? _type.Items[_type.SelectedIndex] : "";
        // The default arm also covers "Visa", so an unknown key gets its colours.
        var (c1, c2) = type switch
        {
            "Mastercard" => (Color.FromRgb(192, 32, 32), Color.FromRgb(106, 16, 16)),
            "Amex"       => (Color.FromRgb(0, 106, 191), Color.FromRgb(0, 56, 112)),
            "Iná"        => (Color.FromRgb(42, 50, 80), Color.FromRgb(20, 24, 40)),
            _            => (Color.FromRgb(23, 30, 98), Color.FromRgb(10, 16, 56)),
        };
        // The gradient runs diagonally from the top-left (c1) to the bottom-right (c2).
        _preview.Background = new LinearGradientBrush(
            new GradientStopCollection { new GradientStop { Color = c1, Offset = 0 }, new GradientStop { Color = c2, Offset = 1 } },
            new Point(0, 0), new Point(1, 1));
    }

    private async void OnSave()
    {
        // The holder name is the only required field.
        if (string.IsNullOrWhiteSpace(_name.Text))
        { await DisplayAlert("", Loc.T("Zadaj meno."), "OK"); return; }
        var data = App.Vault.Load();
        var type = _type.SelectedIndex >= 0 ? CardTypeKeys[_type.SelectedIndex] : "Visa";
        // Only the ends are trimmed, so inner spaces stay in the stored number. Month and year are
        // stored exactly as typed.
        var num = _num.Text?.Trim() ?? "";
        var notes = _notes.Text?.Trim() ?? "";
        if (_card is null)
        {
            data.Cards.Add(new CardEntry { CardholderName = _name.Text.Trim(), CardNumber = num,
                ExpiryMonth = _month.Text, ExpiryYear = _year.Text, Cvv = _cvv.Text ?? "", CardType = type, Notes = notes });
            App.Vault.Log(data, "CardAdded", _name.Text);
        }
        else
        {
            // If the stored card is gone, nothing is changed or logged, yet the data is still
            // saved and the page closes.
            var sc = data.Cards.FirstOrDefault(c => c.Id == _card.Id);
            if (sc is not null)
            {
                sc.CardholderName = _name.Text.Trim(); sc.CardNumber = num;
                sc.ExpiryMonth = _month.Text; sc.ExpiryYear = _year.Text;
                sc.Cvv = _cvv.Text ?? ""; sc.CardType = type; sc.Notes = notes;
                // UpdatedAt is set only on edits, in UTC.
                sc.UpdatedAt = DateTime.UtcNow;
                App.Vault.Log(data, "CardUpdated", sc.CardholderName);
            }
        }
        await App.Vault.SaveAsync(data);
        await Toasty.Show(Loc.T("Uložené"));
        await Navigation.PopAsync();
    }

    private async void OnDelete()
    {
        if (_card is null) return;
        if (!await DisplayAlert(Loc.T("Zmazať?"), Loc.T("Zmazať kartu?"), Loc.T("Zmazať"), Loc.T("Zrušiť"))) return;
        var data = App.Vault.Load();
        // RemoveAll removes every card with this Id. A DeletionRecord is then added for the same
        // Id, even if nothing matched.
        data.Cards.RemoveAll(c => c.Id == _card.Id);
        data.Deletions.Add(new DeletionRecord { EntryId = _card.Id });
        App.Vault.Log(data, "CardDeleted", _card.CardholderName);
        await App.Vault.SaveAsync(data);
        await Toasty.Show(Loc.T("Zmazané"));
        await Navigation.PopAsync();
    }

    /// <summary>
    /// Shared style for the plain text fields. The CVV entry is built separately because it is
    /// masked and capped at 4 characters.
    /// </summary>
    private static Entry MkE(string ph) => new Entry
    {
        Placeholder = ph, BackgroundColor = Colors.Transparent,
        TextColor = Theme.TextPri, PlaceholderColor = Theme.TextMuted, HeightRequest = 48,
    };
    private static Label Lbl(string t) => Ui.FieldLabel(t);
    /// <summary>
    /// Wraps a control in the shared field border, passing 6 where the expiry fields pass 0.
    /// </summary>
    private static Border Wrap(View v) => Ui.Field(v, 6);
}
