/*
 * Lists the files encrypted into the vault, newest first, under a line with their count and total
 * size, and lets the user add, preview, export or delete them. Vault data is re-read on every
 * appearance and pull-to-refresh. Tapping an item opens an action sheet, and swiping offers delete
 * alone. Adding and deleting follow the same order: change the stored file, load the vault data,
 * edit its lists, log, save, then reload the list. Encryption and decryption run on Task.Run, and
 * their errors are shown in an alert.
 */
using System.Linq;
using SecureVault.MAUI.Services;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI.Pages;

public class FilesListPage : ContentPage
{
    CollectionView _cv; Label _stats;
    public FilesListPage()
    { Title = Loc.T("Šifrované súbory"); BackgroundColor = Theme.BgDark; Build(); }

    void Build()
    {
        _stats = new Label { FontSize=12, TextColor=Theme.TextMuted, Margin=new Thickness(16,8,16,0) };

        _cv = new CollectionView { SelectionMode=SelectionMode.Single, Margin=new Thickness(16,8,16,90) };
        _cv.ItemTemplate = new DataTemplate(() =>
        {
            var card = new Border { StrokeShape=new Microsoft.Maui.Controls.Shapes.RoundRectangle{CornerRadius=12}, StrokeThickness=1,
                Stroke=Theme.BorderCol, BackgroundColor=Theme.BgCard, Padding=new Thickness(14,12),
                Margin=new Thickness(0,0,0,8), Shadow=Theme.CardShadow };
            var nameLbl = new Label { FontFamily="InterSemiBold", FontSize=14, TextColor=Theme.TextPri, LineBreakMode=LineBreakMode.TailTruncation };
            nameLbl.SetBinding(Label.TextProperty, "OriginalName");
            var sizeLbl = new Label { FontSize=12, TextColor=Theme.TextMuted };
            sizeLbl.SetBinding(Label.TextProperty, new Binding("SizeBytes", converter: new FileSizeConv()));
            card.Content = new VerticalStackLayout { Spacing=2, Children={ nameLbl, sizeLbl } };

            var swipe = new SwipeView { Content=card };
            var del = new SwipeItem { Text=Loc.T("Zmazať"), BackgroundColor=Theme.Red };
            // The swipe view's binding context is the FileEntry for this row; DeleteFile still
            // asks for confirmation before wiping anything.
            del.Invoked += async (_,_) => { if(swipe.BindingContext is FileEntry f1) await DeleteFile(f1); };
            swipe.RightItems = new SwipeItems { del };
            return swipe;
        });

        _cv.SelectionChanged += async (_, e) =>
        {
            var sel = e.CurrentSelection.FirstOrDefault();
            if (sel is not FileEntry entry) return;
            // Clearing the selection lets the same item be tapped again; it raises
            // SelectionChanged once more with an empty selection, which the check above ignores.
            _cv.SelectedItem = null;
            string previewLbl = Loc.T("👁 Náhľad"), exportLbl = Loc.T("Exportovať"), deleteLbl = Loc.T("Zmazať");
            // The result is matched against the localized labels, so they must stay distinct;
            // cancel or dismissal matches none of them and does nothing.
            var choice = await DisplayActionSheet(entry.OriginalName, Loc.T("Zrušiť"), deleteLbl, previewLbl, exportLbl);
            if (choice == previewLbl) await PreviewFile(entry);
            else if (choice == exportLbl) await ExportFile(entry);
            else if (choice == deleteLbl) await DeleteFile(entry);
        };

        var refresh = new RefreshView { Content=_cv };
        // Reload finishes its load before its first await, so the list is already updated when the
        // spinner is turned off.
        refresh.Refreshing += (_,_) => { Reload(); refresh.IsRefreshing=false; };

        var addBtn = new Button { Text=Loc.T("+ Pridať súbory"), BackgroundColor=Theme.Blue, TextColor=Colors.White,
            CornerRadius=10, HeightRequest=50, Margin=new Thickness(16), VerticalOptions=LayoutOptions.End,
            Shadow=Theme.CardShadow };
        addBtn.Clicked += async (_,_) => await PickAndEncrypt();

        var grid = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) }
        };
        Content = grid.At(_stats, 0, 0).At(refresh, 0, 1).At(addBtn, 0, 2);
    }

    protected override void OnAppearing() { base.OnAppearing(); Reload(); }

    /// <summary>
    /// Each call reads the vault again rather than reusing the current list, so changes made
    /// elsewhere show up too.
    /// </summary>
    async void Reload()
    {
        try
        {
            // ToList takes a snapshot, so later edits to the vault data don't change what is
            // displayed until the next reload.
            var files = App.Vault.Load().Files.OrderByDescending(x=>x.AddedAt).ToList();
            _cv.ItemsSource = files;
            _stats.Text = Loc.T("{0} súborov · {1} celkovo", files.Count, Fmt(files.Sum(x=>x.SizeBytes)));
        }
        catch (Exception)
        {
            await DisplayAlert(Loc.T("Chyba"), Loc.T("Nepodarilo sa načítať súbory z trezoru."), "OK");
        }
    }

    /// <summary>
    /// Uses 1024-based units. For example, 1536 gives "1.5 KB", and 5,000,000 gives 5000000/1048576
    /// ≈ 4.77, shown as "4.8 MB".
    /// </summary>
    static string Fmt(long b) => b < 1024 ? $"{b} B" : b < 1048576 ? $"{b/1024.0:F1} KB" : b < 1073741824 ? $"{b/1048576.0:F1} MB" : $"{b/1073741824.0:F2} GB";

    async Task PickAndEncrypt()
    {
        var r = await FilePicker.Default.PickAsync();
        if (r == null) return;
        try
        {
            var info   = new FileInfo(r.FullPath);
            // A random 32-hex-digit name keeps stored files from colliding and from revealing the
            // original name, which lives only in the FileEntry.
            var stored = System.Guid.NewGuid().ToString("N") + ".svenc";
            var dest   = Path.Combine(App.Vault.FilesDirectory, stored);
            // Encryption comes before any metadata change, so if it throws, no entry is added to
            // the list.
            await Task.Run(() => App.Vault.EncryptIntoVault(r.FullPath, dest));
            var vd = App.Vault.Load();
            vd.Files.Add(new FileEntry { OriginalName=info.Name, StoredName=stored, SizeBytes=info.Length });
            App.Vault.Log(vd, "FileEncrypted", info.Name);
            await App.Vault.SaveAsync(vd);
            Reload();
            await DisplayAlert("", Loc.T("Zašifrované: {0}", info.Name), "OK");
        }
        catch (Exception ex) { await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK"); }
    }

    async Task ExportFile(FileEntry e)
    {
        // Exports are decrypted under the original name in a cache subfolder, and the share sheet
        // is given that plaintext copy.
        var dir = Path.Combine(FileSystem.CacheDirectory, "exports");
        Directory.CreateDirectory(dir);
        var src = Path.Combine(App.Vault.FilesDirectory, e.StoredName);
        var dst = Path.Combine(dir, e.OriginalName);
        try
        {
            // Any earlier export with the same name is wiped first so the new decryption writes a
            // fresh file.
            if (File.Exists(dst)) SecureDelete.Wipe(dst);
            await Task.Run(() => App.Vault.DecryptFromVault(src, dst));
            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(
                new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFileRequest(e.OriginalName,
                new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFile(dst)));
        }
        catch (Exception ex) { await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK"); }
    }

    async Task DeleteFile(FileEntry e)
    {
        // Declining returns before the stored file or the vault data is touched.
        if (!await DisplayAlert(Loc.T("Zmazať?"), Loc.T("Zmazať '{0}'?", e.OriginalName), Loc.T("Zmazať"), Loc.T("Zrušiť"))) return;
        SecureDelete.Wipe(Path.Combine(App.Vault.FilesDirectory, e.StoredName));
        var vd = App.Vault.Load();
        // Removes by Id rather than by reference, because the vault data was just reloaded; no
        // match is harmless.
        vd.Files.RemoveAll(f=>f.Id==e.Id);
        // The deletion is also recorded by entry Id in the vault data, next to the log entry
        // below.
        vd.Deletions.Add(new DeletionRecord { EntryId=e.Id });
        App.Vault.Log(vd, "FileDeleted", e.OriginalName);
        await App.Vault.SaveAsync(vd);
        Reload();
    }

    async Task PreviewFile(FileEntry entry)
    {
        // Lowercasing lets ".JPG" match. A name without an extension yields an empty string and
        // gets the unsupported-type toast.
        var ext = Path.GetExtension(entry.OriginalName).ToLowerInvariant();
        bool isImage = FilePreviewPage.ImageExtensions.Contains(ext);
        bool isText  = FilePreviewPage.TextExtensions.Contains(ext);
        if (!isImage && !isText)
        {
            await Toasty.Show(Loc.T("Náhľad nie je pre tento typ súboru podporovaný — použi Exportovať."));
            return;
        }
        try
        {
            // The whole file is decrypted into memory for the preview page, and no plaintext is
            // written to disk.
            byte[] data = await Task.Run(() =>
                App.Vault.DecryptFromVaultToBytes(Path.Combine(App.Vault.FilesDirectory, entry.StoredName)));
            await Navigation.PushAsync(new FilePreviewPage(entry.OriginalName, data));
        }
        catch (Exception ex) { await DisplayAlert(Loc.T("Chyba"), ex.Message, "OK"); }
    }
}
