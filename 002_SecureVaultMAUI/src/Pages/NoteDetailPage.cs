/*
 * Shows one note for creating or editing, with a title box, a body editor, a row of colour
 * swatches and a live word and character counter. A null note puts the page in create mode;
 * otherwise the fields start filled and a delete button appears. Colour and pin choices stay in
 * fields until save. Save and delete each load the vault data, change its Notes list, log the
 * action, persist with SaveAsync, show a toast and pop the page.
 */
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI.Pages;

public class NoteDetailPage : ContentPage
{
    /// <summary>
    /// Null means a new note. Otherwise its Id is how save and delete find the stored entry.
    /// </summary>
    private readonly NoteEntry? _note;
    private Entry _titleEntry;
    private Editor _editor;
    private string _color = "#4F8EF7";
    /// <summary>
    /// Toggled only in memory by OnPin and written to the vault only when OnSave runs.
    /// </summary>
    private bool _pinned;

    public NoteDetailPage(NoteEntry? note)
    {
        _note = note;
        Title = note == null ? Loc.T("Nová poznámka") : note.Title;
        BackgroundColor = SecureVault.MAUI.Services.Theme.BgDark;

        ToolbarItems.Add(new ToolbarItem("📌", null, OnPin));
        ToolbarItems.Add(new ToolbarItem(Loc.T("Uložiť"), null, OnSave));
        // Only an existing note can be deleted, and OnDelete repeats the null check.
        if (note != null) ToolbarItems.Add(new ToolbarItem("🗑", null, OnDelete));

        _titleEntry = new Entry
        {
            Placeholder = Loc.T("Názov poznámky…"),
            Text = note?.Title,
            FontFamily = "InterSemiBold",
            FontSize = 18,
            BackgroundColor = Colors.Transparent,
            TextColor = SecureVault.MAUI.Services.Theme.TextPri,
            PlaceholderColor = SecureVault.MAUI.Services.Theme.TextMuted,
            HeightRequest = 52
        };

        _editor = new Editor
        {
            Placeholder = Loc.T("Začni písať…"),
            Text = note?.Content,
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 300,
            BackgroundColor = Colors.Transparent,
            TextColor = SecureVault.MAUI.Services.Theme.TextPri,
            PlaceholderColor = SecureVault.MAUI.Services.Theme.TextMuted
        };

        // Runs after the field defaults, so an edited note keeps its stored colour and pin state
        // unless the user changes them.
        if (note != null) { _color = note.Color; _pinned = note.IsPinned; }

        var colorRow = new HorizontalStackLayout { Spacing = 8 };
        // Each swatch's tap closure captures its own c, so tapping a swatch sets _color to that
        // swatch's value.
        foreach (var c in new[] { "#4F8EF7", "#34D399", "#F87171", "#A78BFA", "#FB923C", "#8892A4" })
        {
            colorRow.Children.Add(new BoxView
            {
                Color = Color.FromArgb(c),
                WidthRequest = 24, HeightRequest = 24,
                CornerRadius = 12,
                GestureRecognizers = { new TapGestureRecognizer { Command = new Command(() => _color = c) } }
            });
        }

        var wordCount = new Label { FontSize = 11, TextColor = SecureVault.MAUI.Services.Theme.TextMuted, HorizontalOptions = LayoutOptions.End };

        // The handler is attached after Text was set, so the counter stays empty until the first
        // edit.
        _editor.TextChanged += (_, _) =>
        {
            // Splits only on spaces and line breaks, so tabs do not separate words; "a  b\nc"
            // counts 3 words and 6 characters.
            var words = (_editor.Text ?? "").Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;
            wordCount.Text = $"{words} slov · {_editor.Text?.Length ?? 0} znakov";
        };

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 12), Spacing = 0,
                Children =
                {
                    Wrap(_titleEntry),
                    new VerticalStackLayout { Margin = new Thickness(0, 8, 0, 12), Children = { colorRow } },
                    Wrap(_editor),
                    wordCount
                }
            }
        };
    }

    private async void OnSave()
    {
        var title = _titleEntry.Text?.Trim() ?? "";
        // A whitespace-only title is rejected before the vault is loaded, so nothing is written.
        if (string.IsNullOrWhiteSpace(title))
        {
            await DisplayAlert("", Loc.T("Zadaj názov."), "OK"); return;
        }
        // Works on freshly loaded data rather than _note, so the changes land on the stored entry
        // matched by Id.
        var d = App.Vault.Load();
        if (_note == null)
        {
            d.Notes.Add(new NoteEntry { Title = title, Content = _editor.Text ?? "", Color = _color, IsPinned = _pinned });
            App.Vault.Log(d, "NoteCreated", title);
        }
        else
        {
            var existing = d.Notes.FirstOrDefault(n => n.Id == _note.Id);
            // If the stored entry is gone, nothing is updated or logged, but the save, toast and
            // pop still run.
            if (existing != null)
            {
                existing.Title = title;
                existing.Content = _editor.Text ?? "";
                existing.Color = _color;
                existing.IsPinned = _pinned;
                existing.UpdatedAt = DateTime.UtcNow;
                App.Vault.Log(d, "NoteUpdated", title);
            }
        }
        await App.Vault.SaveAsync(d);
        await Toasty.Show(Loc.T("Uložené"));
        await Navigation.PopAsync();
    }

    private async void OnDelete()
    {
        if (_note == null) return;
        if (!await DisplayAlert(Loc.T("Zmazať?"), Loc.T("Zmazať '{0}'?", _note.Title), Loc.T("Zmazať"), Loc.T("Zrušiť"))) return;
        var d = App.Vault.Load();
        // Removes every entry with this Id, and the deletion record is added even if none matched.
        d.Notes.RemoveAll(n => n.Id == _note.Id);
        d.Deletions.Add(new DeletionRecord { EntryId = _note.Id });
        App.Vault.Log(d, "NoteDeleted", _note.Title);
        await App.Vault.SaveAsync(d);
        await Toasty.Show(Loc.T("Zmazané"));
        await Navigation.PopAsync();
    }

    private void OnPin()
    {
        _pinned = !_pinned;
        // The alert is not awaited, because the toggle has already taken effect.
        DisplayAlert("", _pinned ? Loc.T("📌 Pripnuté") : Loc.T("Odopnuté"), "OK");
    }

    static Border Wrap(View v) => SecureVault.MAUI.Services.Ui.Field(v, 10);
}
