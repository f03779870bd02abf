/*
 * Shows the vault's cards in two columns: a list on the left sorted by cardholder name, and on the
 * right a host that holds either an empty placeholder or a CardDetailView. Choosing a list item or
 * pressing the new-card button puts a fresh CardDetailView in the host and passes this page to it
 * for callbacks. OnDetailSaved and OnDetailDeleted reload the list from App.Vault, then reselect
 * an entry or go back to the placeholder.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using SecureVault.WPF.Views;

namespace SecureVault.WPF.Pages;

public class CardsPage : Page
{
    private ListBox _list = null!;
    private Border _rightHost = null!;
    private Panel _rightEmpty = null!;
    /// <summary>
    /// Id to select after the first load. LoadCards clears it when it is used, so later reloads do
    /// not select it again.
    /// </summary>
    private Guid? _pendingSelect;

    public CardsPage() : this(null) { }
    public CardsPage(Guid? selectId)
    {
        _pendingSelect = selectId;
        SetResourceReference(BackgroundProperty, "BgDark");
        // BuildUI must run before LoadCards, because LoadCards assigns to _list.
        BuildUI();
        LoadCards();
    }

    private void BuildUI()
    {
        _list = new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        _list.SetResourceReference(ListBox.ItemContainerStyleProperty, "ListItem");

        var tmpl = new DataTemplate();
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        var lblName = new FrameworkElementFactory(typeof(TextBlock));
        lblName.SetBinding(TextBlock.TextProperty, new Binding("CardholderName"));
        lblName.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        lblName.SetValue(TextBlock.FontSizeProperty, 13.0);
        var lblNum = new FrameworkElementFactory(typeof(TextBlock));
        // Each item's card number goes through CardNumberMaskConverter before it is displayed.
        lblNum.SetBinding(TextBlock.TextProperty, new Binding("CardNumber") { Converter = new CardNumberMaskConverter() });
        lblNum.SetValue(TextBlock.FontSizeProperty, 11.0);
        lblNum.SetResourceReference(TextBlock.ForegroundProperty, "TextSec");
        lblNum.SetValue(MarginProperty, new Thickness(0, 2, 0, 0));
        panel.AppendChild(lblName);
        panel.AppendChild(lblNum);
        tmpl.VisualTree = panel;
        _list.ItemTemplate = tmpl;
        // SelectionChanged also fires when the selection is cleared. The type check ignores a null
        // item, so clearing never opens a detail view.
        _list.SelectionChanged += (_, __) =>
        {
            if (_list.SelectedItem is CardEntry c) ShowDetail(c);
        };

        var btnNew = new Button
        {
            Content = Loc.T("+ Nová karta"),
            Height = 34,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
        };
        btnNew.SetResourceReference(FrameworkElement.StyleProperty, "BtnPrimary");
        btnNew.Click += (_, __) => NewCard();

        var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock { Text = Loc.T("Karty"), FontSize = 18, FontWeight = FontWeights.Bold,
                                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                                    TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(btnNew, 1);
        header.Children.Add(title);
        header.Children.Add(btnNew);

        var listBorder = new Border { Padding = new Thickness(6) };
        listBorder.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        listBorder.Child = new ScrollViewer { Content = _list };

        var left = new DockPanel { Margin = new Thickness(22, 18, 12, 18), LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top);
        left.Children.Add(header);
        left.Children.Add(listBorder);

        // Kept in a field so ShowEmpty can put this same placeholder back into the host.
        _rightEmpty = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        _rightEmpty.Children.Add(new TextBlock
        {
            Text = "💳",
            FontSize = 40,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Opacity = 0.5,
        });
        _rightEmpty.Children.Add(new TextBlock
        {
            Text = Loc.T("Vyber kartu alebo vytvor novú"),
            FontSize = 13,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextMuted"),
        });

        _rightHost = new Border { Margin = new Thickness(0, 18, 22, 18) };
        _rightHost.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        _rightHost.Child = _rightEmpty;

        var grid = new Grid();
        grid.SetResourceReference(Panel.BackgroundProperty, "BgDark");
        // The list column is a fixed 300 pixels wide, and the detail host takes all remaining
        // width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(left, 0);
        Grid.SetColumn(_rightHost, 1);
        grid.Children.Add(left);
        grid.Children.Add(_rightHost);
        Content = grid;
    }

    private void NewCard()
    {
        // Clearing the selection first fires SelectionChanged with null, which is ignored. The
        // detail view is then built with no entry.
        _list.SelectedItem = null;
        ShowDetail(null);
    }

    private void ShowDetail(CardEntry? c)
    {
        // Each call creates a new view that replaces whatever the host held before.
        _rightHost.Child = new CardDetailView(c, this);
    }

    public void ShowEmpty()
    {
        _list.SelectedItem = null;
        _rightHost.Child = _rightEmpty;
    }

    public void OnDetailSaved(Guid id)
    {
        LoadCards();
        // Looks the entry up by Id in the freshly assigned ItemsSource, because the list has just
        // been replaced.
        var e = (_list.ItemsSource as IEnumerable<CardEntry>)?.FirstOrDefault(x => x.Id == id);
        // Setting SelectedItem fires SelectionChanged, which opens the detail view for the saved
        // card. If no card has that id, the page shows the placeholder instead.
        if (e != null) { _list.SelectedItem = e; _list.ScrollIntoView(e); }
        else ShowEmpty();
        (Window.GetWindow(this) as MainWindow)?.Toast(Loc.T("Karta uložená"), false);
    }

    public void OnDetailDeleted()
    {
        LoadCards();
        // ShowEmpty also clears the selection, so no stale item stays highlighted.
        ShowEmpty();
    }

    public void LoadCards()
    {
        // If loading or sorting throws, the exception is swallowed, and the previous ItemsSource
        // stays in place.
        try
        {
            // Orders entries by CardholderName. For example, cards for "Novak" and "Adams" appear
            // as Adams, then Novak.
            var list = App.Vault.Load().Cards.OrderBy(c => c.CardholderName).ToList();
            _list.ItemsSource = list;
            if (_pendingSelect is { } pid)
            {
                _pendingSelect = null;
                var t = list.FirstOrDefault(x => x.Id == pid);
                // If no loaded card matches the pending id, nothing is selected, and the id is
                // still discarded.
                if (t != null) { _list.SelectedItem = t; _list.ScrollIntoView(t); }
            }
        }
        catch { }
    }
}
