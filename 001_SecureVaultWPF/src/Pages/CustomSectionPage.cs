using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using SecureVault.WPF.Controls;
using SecureVault.WPF.Services;
using SecureVault.WPF.Views;

namespace SecureVault.WPF.Pages;

/// <summary>
/// The items of one user-defined section: a searchable list on the left and a CustomItemEditor on
/// the right, with editing and deleting of the section itself in the header.
/// </summary>
public class CustomSectionPage : Page
{
    private readonly Guid _sectionId;
    private Guid? _pendingSelect;
    private ListBox _list = null!;
    private PlaceholderTextBox _search = null!;
    private Border _rightHost = null!;
    private Panel _rightEmpty = null!;

    public CustomSectionPage(Guid sectionId) : this(sectionId, null) { }
    public CustomSectionPage(Guid sectionId, Guid? selectItemId)
    {
        _sectionId = sectionId;
        _pendingSelect = selectItemId;
        SetResourceReference(BackgroundProperty, "BgDark");
        BuildUI();
        LoadItems();
    }

    internal CustomSection? Section => App.Vault.Load().CustomSections.FirstOrDefault(s => s.Id == _sectionId);

    private void BuildUI()
    {
        var sec = Section;
        _list = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        _list.SetResourceReference(ListBox.ItemContainerStyleProperty, "ListItem");
        var tmpl = new DataTemplate();
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        var lblTitle = new FrameworkElementFactory(typeof(TextBlock));
        lblTitle.SetBinding(TextBlock.TextProperty, new Binding("Title"));
        lblTitle.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        lblTitle.SetValue(TextBlock.FontSizeProperty, 13.0);
        var lblTags = new FrameworkElementFactory(typeof(TextBlock));
        lblTags.SetBinding(TextBlock.TextProperty, new Binding("Tags") { Converter = new TagsText() });
        lblTags.SetValue(TextBlock.FontSizeProperty, 11.0);
        lblTags.SetResourceReference(TextBlock.ForegroundProperty, "TextSec");
        panel.AppendChild(lblTitle);
        panel.AppendChild(lblTags);
        tmpl.VisualTree = panel;
        _list.ItemTemplate = tmpl;
        _list.SelectionChanged += (_, __) => { if (_list.SelectedItem is CustomItem it) ShowEditor(it); };

        var btnNew = new Button { Content = Loc.T("+ Nová položka"), Height = 34 };
        btnNew.SetResourceReference(StyleProperty, "BtnPrimary");
        btnNew.Click += (_, __) => { _list.SelectedItem = null; ShowEditor(null); };

        var title = new TextBlock { Text = sec == null ? "" : $"{sec.Icon}  {sec.Name}", FontSize = 18, FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var header = CustomUx.RowOf(title);
        header.Margin = new Thickness(0, 0, 0, 10);
        _search = new PlaceholderTextBox { PlaceholderText = Loc.T("🔍  Hľadať…"), Height = 36, Margin = new Thickness(0, 0, 0, 10) };
        _search.TextChanged += (_, __) => LoadItems();
        btnNew.Margin = new Thickness(0, 0, 0, 10);

        var listBorder = new Border { Padding = new Thickness(6), Child = new ScrollViewer { Content = _list } };
        listBorder.SetResourceReference(StyleProperty, "Card");
        var left = new DockPanel { Margin = new Thickness(22, 18, 12, 18) };
        foreach (var top in new FrameworkElement[] { header, btnNew, _search }) { DockPanel.SetDock(top, Dock.Top); left.Children.Add(top); }
        left.Children.Add(listBorder);

        _rightEmpty = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        _rightEmpty.Children.Add(new TextBlock { Text = sec?.Icon ?? "📂", FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0.5 });
        var hint = new TextBlock { Text = Loc.T("Vyber položku alebo vytvor novú"), FontSize = 13, Margin = new Thickness(0, 8, 0, 0) };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
        _rightEmpty.Children.Add(hint);
        _rightHost = new Border { Margin = new Thickness(0, 18, 22, 18), Child = _rightEmpty };
        _rightHost.SetResourceReference(StyleProperty, "Card");

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_rightHost, 1);
        grid.Children.Add(left);
        grid.Children.Add(_rightHost);
        Content = grid;
    }

    private void ShowEditor(CustomItem? it)
    {
        if (Section is { } sec) _rightHost.Child = new CustomItemEditor(sec, it, this);
    }

    public void ShowEmpty()
    {
        _list.SelectedItem = null;
        _rightHost.Child = _rightEmpty;
    }

    public void OnItemSaved(Guid id)
    {
        LoadItems();
        var it = (_list.ItemsSource as IEnumerable<CustomItem>)?.FirstOrDefault(x => x.Id == id);
        if (it != null) { _list.SelectedItem = it; _list.ScrollIntoView(it); }
        Toast(Loc.T("Uložené"));
    }

    public void OnItemDeleted()
    {
        LoadItems();
        ShowEmpty();
        Toast(Loc.T("Zmazané"));
    }

    /// <summary>Title order; the search matches title, notes, tags and field values.</summary>
    private void LoadItems()
    {
        try
        {
            var q = _search.Text.Trim();
            var items = App.Vault.Load().CustomItems.Where(i => i.SectionId == _sectionId)
                .Where(i => q.Length == 0 || i.Title.Contains(q, StringComparison.OrdinalIgnoreCase) || i.Notes.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || i.Tags.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase)) || i.Values.Values.Any(v => v.Contains(q, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            _list.ItemsSource = items;
            if (_pendingSelect is { } pid)
            {
                _pendingSelect = null;
                var t = items.FirstOrDefault(x => x.Id == pid);
                if (t != null) { _list.SelectedItem = t; _list.ScrollIntoView(t); }
            }
        }
        catch { }
    }

    internal void Toast(string m, bool err = false) => (Window.GetWindow(this) as MainWindow)?.Toast(m, err);

    /// <summary>Tags as "#a  #b" under the title.</summary>
    private sealed class TagsText : IValueConverter
    {
        public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c) =>
            v is IEnumerable<string> tags ? string.Join("  ", tags.Select(x => "#" + x)) : "";
        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
    }
}
