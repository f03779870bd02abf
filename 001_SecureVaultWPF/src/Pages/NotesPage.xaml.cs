/*
 * Lists the vault's notes and edits one note at a time. LoadList reads the vault, puts pinned
 * notes first and then the newest, and can filter by text. Picking a list item calls Fill, which
 * copies the note into the editor and into the page state (_current, _color, _pinned, _favourite).
 * The pin, favourite and colour controls change only that state until OnSave writes it into a
 * freshly loaded vault copy, logs the change, saves and reloads the list. A null _current means
 * the editor holds a new note, and ClearEditor returns to that mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.WPF.Pages;

/// <summary>
/// Správa poznámok vo farebných kartách s pripínaním a farbami.
/// </summary>
public partial class NotesPage : System.Windows.Controls.Page
{
    /// <summary>
    /// The first entry is the default colour. Each string is both the key in _chipBorders and the
    /// value stored in a note's Color.
    /// </summary>
    private static readonly string[] ChipColors =
        { "#4F8EF7", "#34D399", "#F87171", "#A78BFA", "#FB923C", "#8892A4" };

    /// <summary>
    /// Null while editing an unsaved note. Otherwise it holds a note from an earlier Load, and save
    /// and delete use only its Id to find the current copy.
    /// </summary>
    private NoteEntry? _current;
    private string _color = ChipColors[0];
    private bool _pinned;
    private bool _favourite;
    /// <summary>
    /// Maps each palette hex string to its chip, so SelectColor can restyle them.
    /// </summary>
    private readonly Dictionary<string, Border> _chipBorders = new();

    public NotesPage()
    {
        InitializeComponent();
        PageTitle.Text = Loc.T("Poznámky");
        NewBtn.Content = Loc.T("+ Nová");
        Search.PlaceholderText = Loc.T("🔍  Hľadaj…");
        TitleBox.PlaceholderText = Loc.T("Názov poznámky…");
        ContentBox.PlaceholderText = Loc.T("Začni písať…");
        ColorLabel.Text = Loc.T("Farba:");
        DelBtn.Content = Loc.T("Zmazať");
        SaveBtn.Content = Loc.T("💾  Uložiť");
        PinBtn.ToolTip = Loc.T("Pripnúť");
        FavBtn.ToolTip = Loc.T("Obľúbené");
        // Chips are built before ClearEditor runs, so its SelectColor call finds borders to
        // highlight.
        BuildChips();
        ContentBox.ContentChanged += (_, _) => UpdateWordCount();
        LoadList();
        ClearEditor();
    }

    private void BuildChips()
    {
        foreach (var c in ChipColors)
        {
            var chip = new System.Windows.Controls.Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new System.Windows.CornerRadius(13),
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c)),
                Margin = new System.Windows.Thickness(0, 0, 10, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new System.Windows.Thickness(2),
            };
            chip.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "BorderLight");
            chip.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c),
                BlurRadius = 10,
                ShadowDepth = 0,
                Opacity = 0.55,
            };
            // Each chip's handler captures its own colour string, because the foreach variable is
            // fresh on every iteration.
            chip.MouseLeftButtonDown += (_, _) => SelectColor(c);
            _chipBorders[c] = chip;
            Chips.Items.Add(chip);
        }
        SelectColor(_color);
    }

    private void SelectColor(string hex)
    {
        _color = hex;
        // A stored colour that is not in the palette highlights no chip, but _color still keeps
        // it, so saving does not change it.
        foreach (var (k, border) in _chipBorders)
        {
            if (k == hex)
            {
                border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "TextPri");
                // The scale centre (13,13) is half of the 26-pixel chip size, so the selected chip
                // grows around its middle.
                border.RenderTransform = new System.Windows.Media.ScaleTransform(1.12, 1.12, 13, 13);
            }
            else
            {
                border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "BorderLight");
                border.RenderTransform = null;
            }
        }
    }

    private void LoadList(string filter = "")
    {
        // On any exception the list keeps its previous items.
        try
        {
            // Descending on a bool puts true first. Pinned notes lead, and each group runs newest
            // UpdatedAt first.
            var notes = App.Vault.Load().Notes
                .OrderByDescending(n => n.IsPinned)
                .ThenByDescending(n => n.UpdatedAt)
                .ToList();
            // The match is a case-insensitive substring test on Title or Content. Content holds
            // the XAML string from GetContentXaml, so the search runs over that string.
            List.ItemsSource = string.IsNullOrWhiteSpace(filter)
                ? notes
                : notes.Where(n => n.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                   || n.Content.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        catch { }
    }

    private void ClearEditor()
    {
        _current = null;
        TitleBox.Text = "";
        ContentBox.Clear();
        _pinned = false;
        _favourite = false;
        SelectColor(ChipColors[0]);
        PinBtn.Content = "📍";
        FavBtn.Content = "☆";
        DelBtn.Visibility = System.Windows.Visibility.Collapsed;
        UpdateWordCount();
    }

    private void Fill(NoteEntry n)
    {
        _current = n;
        TitleBox.Text = n.Title;
        ContentBox.SetContent(n.Content);
        _pinned = n.IsPinned;
        _favourite = n.IsFavourite;
        // A note with an empty Color falls back to the first palette colour.
        SelectColor(string.IsNullOrEmpty(n.Color) ? ChipColors[0] : n.Color);
        PinBtn.Content = _pinned ? "📌" : "📍";
        FavBtn.Content = _favourite ? "★" : "☆";
        DelBtn.Visibility = System.Windows.Visibility.Visible;
        UpdateWordCount();
    }

    /// <summary>Prepočíta slová a znaky priebežne — editor pre poznámky.</summary>
    private void UpdateWordCount()
    {
        var text = ContentBox.PlainText;
        // Runs of separators count once. For example, "a  b\n" gives 2 words and 5 characters.
        var words = text.Split(new[] { ' ', '\n', '\r', '\t' },
            StringSplitOptions.RemoveEmptyEntries).Length;
        // Empty text shows nothing rather than a zero count.
        WordCount.Text = text.Length == 0 ? "" : Loc.T("{0} slov · {1} znakov", words, text.Length);
    }

    private void OnNew(object sender, System.Windows.RoutedEventArgs e)
    {
        // Clearing the selection fires OnSelected, but its type check fails on null, so Fill is
        // not called.
        List.SelectedItem = null;
        ClearEditor();
        TitleBox.Focus();
    }

    private void OnSearch(object sender, TextChangedEventArgs e) => LoadList(Search.Text);

    private void OnSelected(object sender, SelectionChangedEventArgs e)
    {
        if (List.SelectedItem is NoteEntry n) Fill(n);
    }

    private void OnPin(object sender, System.Windows.RoutedEventArgs e)
    {
        // This only flips page state. The note changes when OnSave runs.
        _pinned = !_pinned;
        PinBtn.Content = _pinned ? "📌" : "📍";
    }

    private void OnFav(object sender, System.Windows.RoutedEventArgs e)
    {
        _favourite = !_favourite;
        FavBtn.Content = _favourite ? "★" : "☆";
    }

    private async void OnSave(object sender, System.Windows.RoutedEventArgs e)
    {
        // A title made only of whitespace is rejected with an error toast and nothing is saved.
        var title = TitleBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(title))
        {
            Toast(Loc.T("Zadaj názov."), true);
            return;
        }
        // Edits go into this fresh copy, not into the _current object, which may be stale.
        var data = App.Vault.Load();

        Guid savedId;
        if (_current is null)
        {
            var note = new NoteEntry
            {
                Title = title, Content = ContentBox.GetContentXaml(), Color = _color,
                IsPinned = _pinned, IsFavourite = _favourite
            };
            data.Notes.Add(note);
            App.Vault.Log(data, "NoteCreated", title);
            savedId = note.Id;
        }
        else
        {
            // If the note is no longer in the vault, nothing is updated, but the save and the
            // reselection still run.
            var note = data.Notes.FirstOrDefault(n => n.Id == _current.Id);
            if (note != null)
            {
                note.Title = title;
                note.Content = ContentBox.GetContentXaml();
                note.Color = _color;
                note.IsPinned = _pinned;
                note.IsFavourite = _favourite;
                // Updating UpdatedAt moves the note to the top of its pinned or unpinned group.
                note.UpdatedAt = DateTime.UtcNow;
                App.Vault.Log(data, "NoteUpdated", title);
            }
            savedId = _current.Id;
        }

        await App.Vault.SaveAsync(data);
        // Obnov zoznam a znova vyber uloženú poznámku.
        LoadList(Search.Text);
        // After reloading, the saved note is found again by Id, because the list now holds new
        // objects. If the search filter hides it, the editor keeps its contents and stays bound
        // to the saved note, so the next save updates it.
        if (List.ItemsSource is IEnumerable<NoteEntry> notes)
        {
            var saved = notes.FirstOrDefault(n => n.Id == savedId);
            if (saved != null)
            {
                // Fill is also called directly, so the editor is refreshed from the reloaded
                // object whatever the selection event does.
                List.SelectedItem = saved;
                Fill(saved);
            }
            else _current = data.Notes.FirstOrDefault(n => n.Id == savedId);
        }
        Toast(Loc.T("Poznámka uložená"));
    }

    private async void OnDelete(object sender, System.Windows.RoutedEventArgs e)
    {
        // An unsaved note has nothing to delete, and the Delete button is collapsed in that mode.
        if (_current is null) return;
        if (!Services.ThemedDialog.Confirm(System.Windows.Window.GetWindow(this),
                Loc.T("Zmazať poznámku „{0}“? Nedá sa vrátiť späť.", _current.Title),
                Loc.T("Zmazať"), null, danger: true)) return;
        var data = App.Vault.Load();
        // RemoveAll by Id is harmless when no note matches.
        data.Notes.RemoveAll(n => n.Id == _current.Id);
        // Besides removing the note, the deletion is recorded by its Id in data.Deletions.
        data.Deletions.Add(new DeletionRecord { EntryId = _current.Id });
        App.Vault.Log(data, "NoteDeleted", _current.Title);
        await App.Vault.SaveAsync(data);
        // The selection is cleared before the reload so the old item is not held across the new
        // ItemsSource.
        List.SelectedItem = null;
        LoadList(Search.Text);
        ClearEditor();
    }

    /// <summary>
    /// If the page is not hosted in a MainWindow, the message is dropped.
    /// </summary>
    private void Toast(string m, bool err = false) =>
        (System.Windows.Window.GetWindow(this) as Views.MainWindow)?.Toast(m, err);
}
