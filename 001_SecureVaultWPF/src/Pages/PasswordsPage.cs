using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using SecureVault.WPF.Controls;
using SecureVault.WPF.Converters;
using SecureVault.WPF.Views;

namespace SecureVault.WPF.Pages;

/// <summary>
/// Two-column page like CardsPage: the saved logins on the left, filtered by the search box, and on
/// the right either a placeholder or a PasswordDetailView that reports back through OnDetailSaved,
/// OnDetailDeleted and ShowEmpty.
/// </summary>
public class PasswordsPage : Page
{
    private ListBox _list = null!;
    private PlaceholderTextBox _search = null!;
    private Border _rightHost = null!;
    private Panel _rightEmpty = null!;
    /// <summary>Id to select once, on the first load.</summary>
    private Guid? _pendingSelect;

    public PasswordsPage() : this(null) { }
    public PasswordsPage(Guid? selectId)
    {
        _pendingSelect = selectId;
        SetResourceReference(BackgroundProperty, "BgDark");
        BuildUI();
        LoadPasswords();
    }

    private void BuildUI()
    {
        _list = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        _list.SetResourceReference(ListBox.ItemContainerStyleProperty, "ListItem");

        // Row: strength dot, then title over username.
        var tmpl = new DataTemplate();
        var row = new FrameworkElementFactory(typeof(DockPanel));
        var dot = new FrameworkElementFactory(typeof(Ellipse));
        dot.SetValue(WidthProperty, 8.0);
        dot.SetValue(HeightProperty, 8.0);
        dot.SetValue(MarginProperty, new Thickness(0, 0, 10, 0));
        dot.SetValue(DockPanel.DockProperty, Dock.Left);
        dot.SetBinding(Shape.FillProperty, new Binding("Strength") { Converter = new StrengthToColor() });
        var text = new FrameworkElementFactory(typeof(StackPanel));
        var lblTitle = new FrameworkElementFactory(typeof(TextBlock));
        lblTitle.SetBinding(TextBlock.TextProperty, new Binding("Title"));
        lblTitle.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        lblTitle.SetValue(TextBlock.FontSizeProperty, 13.0);
        lblTitle.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        var lblUser = new FrameworkElementFactory(typeof(TextBlock));
        lblUser.SetBinding(TextBlock.TextProperty, new Binding("Username"));
        lblUser.SetValue(TextBlock.FontSizeProperty, 11.0);
        lblUser.SetValue(MarginProperty, new Thickness(0, 2, 0, 0));
        lblUser.SetResourceReference(TextBlock.ForegroundProperty, "TextSec");
        text.AppendChild(lblTitle);
        text.AppendChild(lblUser);
        row.AppendChild(dot);
        row.AppendChild(text);
        tmpl.VisualTree = row;
        _list.ItemTemplate = tmpl;
        _list.SelectionChanged += (_, __) => { if (_list.SelectedItem is PasswordEntry p) ShowDetail(p); };

        var btnNew = new Button { Content = Loc.T("+ Nové heslo"), Height = 34 };
        btnNew.SetResourceReference(FrameworkElement.StyleProperty, "BtnPrimary");
        btnNew.Click += (_, __) => { _list.SelectedItem = null; ShowDetail(null); };

        var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = Loc.T("Heslá"), FontSize = 18, FontWeight = FontWeights.Bold, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        Grid.SetColumn(btnNew, 1);
        header.Children.Add(btnNew);

        _search = new PlaceholderTextBox { PlaceholderText = Loc.T("🔍  Hľadaj heslá…"), Height = 36, Margin = new Thickness(0, 0, 0, 10) };
        _search.TextChanged += (_, __) => LoadPasswords();

        var listBorder = new Border { Padding = new Thickness(6) };
        listBorder.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        listBorder.Child = new ScrollViewer { Content = _list };

        var left = new DockPanel { Margin = new Thickness(22, 18, 12, 18), LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_search, Dock.Top);
        left.Children.Add(header);
        left.Children.Add(_search);
        left.Children.Add(listBorder);

        _rightEmpty = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        _rightEmpty.Children.Add(new TextBlock { Text = "🔑", FontSize = 40, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Opacity = 0.5 });
        var hint = new TextBlock { Text = Loc.T("Vyber heslo alebo vytvor nové"), FontSize = 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
        _rightEmpty.Children.Add(hint);

        _rightHost = new Border { Margin = new Thickness(0, 18, 22, 18), Child = _rightEmpty };
        _rightHost.SetResourceReference(FrameworkElement.StyleProperty, "Card");

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_rightHost, 1);
        grid.Children.Add(left);
        grid.Children.Add(_rightHost);
        Content = grid;
    }

    private void ShowDetail(PasswordEntry? p) => _rightHost.Child = new PasswordDetailView(p, this);

    public void ShowEmpty()
    {
        _list.SelectedItem = null;
        _rightHost.Child = _rightEmpty;
    }

    public void OnDetailSaved(Guid id)
    {
        LoadPasswords();
        var e = (_list.ItemsSource as IEnumerable<PasswordEntry>)?.FirstOrDefault(x => x.Id == id);
        if (e != null) { _list.SelectedItem = e; _list.ScrollIntoView(e); }
        else ShowEmpty();
        (Window.GetWindow(this) as MainWindow)?.Toast(Loc.T("Uložené"), false);
    }

    public void OnDetailDeleted()
    {
        LoadPasswords();
        ShowEmpty();
        (Window.GetWindow(this) as MainWindow)?.Toast(Loc.T("Zmazané"), false);
    }

    /// <summary>Title order; the search matches title, username and URL.</summary>
    public void LoadPasswords()
    {
        try
        {
            var q = _search.Text.Trim();
            var list = App.Vault.Load().Passwords
                .Where(p => q.Length == 0 || p.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || p.Username.Contains(q, StringComparison.OrdinalIgnoreCase) || p.Url.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            _list.ItemsSource = list;
            if (_pendingSelect is { } pid)
            {
                _pendingSelect = null;
                var t = list.FirstOrDefault(x => x.Id == pid);
                if (t != null) { _list.SelectedItem = t; _list.ScrollIntoView(t); }
            }
        }
        catch { }
    }
}
