/*
 * Shows the vault's encrypted files in a list and lets the user add, preview, export and delete
 * them. Files come from an open-file dialog or a drop onto the list's border. Each is encrypted
 * into the vault's files directory under a random stored name and recorded in the vault data,
 * which is saved and then reloaded into the list. Preview and export decrypt the stored file of
 * the selected entry off the UI thread, while delete wipes that file and removes its entry. Each
 * change loads the vault, edits it, logs, saves, then calls LoadFiles so the list and totals match
 * what was saved.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using SecureVault.Shared;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using SecureVault.WPF.Converters;
using SecureVault.WPF.Views;

namespace SecureVault.WPF.Pages
{
    public class FilesPage : Page
    {
        /// <summary>
        /// These three are assigned in BuildUI, so the null-forgiving values last only until the
        /// constructor has run.
        /// </summary>
        private ListView _list = null!;
        private TextBlock _stats = null!;
        private Border _dropZone = null!;

        public FilesPage()
        {
            SetResourceReference(Page.BackgroundProperty, "BgDark");
            // BuildUI must come before LoadFiles, which writes to _list and _stats; in the other
            // order the null reference would be caught by LoadFiles' empty catch and the page
            // would stay empty.
            BuildUI();
            LoadFiles();
        }

        private void BuildUI()
        {
            _stats = new TextBlock { FontSize = 11 };
            _stats.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");

            _list = new ListView { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            var gv = new GridView();
            gv.Columns.Add(new GridViewColumn { Header = Loc.T("Názov"), Width = 320, DisplayMemberBinding = new Binding("OriginalName") });
            // Each row's size goes through FileSizeConverter, while the total in the stats bar is
            // formatted by Fmt instead.
            gv.Columns.Add(new GridViewColumn { Header = Loc.T("Veľkosť"), Width = 100, DisplayMemberBinding = new Binding("SizeBytes") { Converter = new FileSizeConverter() } });
            gv.Columns.Add(new GridViewColumn { Header = Loc.T("Dátum"), Width = 130, DisplayMemberBinding = new Binding("AddedAt") { StringFormat = "{0:dd.MM.yyyy HH:mm}" } });
            _list.View = gv;

            var btnAdd    = Btn(Loc.T("+ Pridať súbory"), "BtnPrimary");  btnAdd.Click += OnAdd;
            var btnPreview= Btn(Loc.T("👁 Náhľad"), "BtnGhost"); btnPreview.Click += OnPreview; btnPreview.Margin = new Thickness(8, 0, 0, 0);
            var btnExport = Btn(Loc.T("📤 Exportovať"), "BtnGhost"); btnExport.Click += OnExport; btnExport.Margin = new Thickness(8, 0, 0, 0);
            var btnDelete = Btn(Loc.T("🗑 Zmazať"), "BtnDanger");  btnDelete.Click += OnDelete; btnDelete.Margin = new Thickness(8, 0, 0, 0);

            var btns = new StackPanel { Orientation = Orientation.Horizontal };
            btns.Children.Add(btnAdd); btns.Children.Add(btnPreview); btns.Children.Add(btnExport); btns.Children.Add(btnDelete);

            var headerRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var title = new TextBlock { Text = Loc.T("Šifrované súbory"), FontSize = 18, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            // The title takes the star column and the buttons the auto column, so a narrow window
            // trims the title with an ellipsis rather than pushing the buttons out of view.
            Grid.SetColumn(btns, 1);
            headerRow.Children.Add(title); headerRow.Children.Add(btns);

            var algoBadge = new TextBlock { Text = "AES-256 + HMAC-SHA256", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right };
            algoBadge.SetResourceReference(TextBlock.ForegroundProperty, "Green");
            var statsBar = new Border { Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 0, 10) };
            statsBar.SetResourceReference(FrameworkElement.StyleProperty, "Card");
            // Both text blocks share the grid's single cell; the badge is right-aligned and the
            // stats text sits at the left by default, so they overlay without a column split.
            var statsGrid = new Grid();
            statsGrid.Children.Add(_stats);
            statsGrid.Children.Add(algoBadge);
            statsBar.Child = statsGrid;

            _dropZone = new Border { AllowDrop = true };
            _dropZone.SetResourceReference(FrameworkElement.StyleProperty, "Card");
            _dropZone.Drop += OnDrop;
            // Setting Copy and marking the event handled lets the zone accept dropped files and
            // show a copy cursor.
            _dropZone.DragOver += (_, e) => { e.Effects = DragDropEffects.Copy; e.Handled = true; };
            _dropZone.DragEnter += (_, _) => 
            {
                // FindResource returns a fixed brush here, so DragLeave and OnDrop restore the
                // dynamic "Border" reference, letting theme changes apply to the border again.
                _dropZone.BorderBrush = (Brush)Application.Current.FindResource("Blue");
            };
            _dropZone.DragLeave += (_, _) =>
            {
                _dropZone.SetResourceReference(Border.BorderBrushProperty, "Border");
            };
            _dropZone.Child = _list;

            Content = new StackPanel
            {
                Margin = new Thickness(22, 18, 22, 18),
                Children = { headerRow, statsBar, _dropZone }
            };
        }

        public void LoadFiles()
        {
            // Any failure while loading leaves the list and the stats text as they were.
            try
            {
                var data = App.Vault.Load();
                // Newest entries come first.
                var files = data.Files.OrderByDescending(x => x.AddedAt).ToList();
                _list.ItemsSource = files;
                // The total is summed as a long, e.g. sizes 1536 and 512 give 2048, which Fmt
                // shows as "2.0 KB".
                long total = files.Sum(x => x.SizeBytes);
                _stats.Text = Loc.T("{0} súborov · {1} celkovo", files.Count, Fmt(total));
            }
            catch { }
        }

        private void OnAdd(object s, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = true,
                Filter = Loc.T("Všetky súbory (*.*)|*.*"),
            };
            // ShowDialog returns a nullable bool, so both cancel (false) and no result (null) end
            // the handler.
            if (dlg.ShowDialog() != true) return;
            EncFiles(dlg.FileNames);
        }

        private void OnDrop(object s, DragEventArgs e)
        {
            _dropZone.SetResourceReference(Border.BorderBrushProperty, "Border");
            // Drags that carry no file paths are ignored, with only the border reset.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            EncFiles((string[])e.Data.GetData(DataFormats.FileDrop));
        }

        private async void EncFiles(string[] paths)
        {
            // The new entries are collected while the files encrypt and added to the vault as it
            // stands after the loop, so changes made meanwhile are kept; one save holds them all.
            var added = new List<FileEntry>();
            // ok rises only after a file's entry has been added, so it always equals added.Count
            // and feeds both the log detail and the toast.
            int ok = 0;
            foreach (var src in paths)
            {
                try
                {
                    var info = new System.IO.FileInfo(src);
                    // The "N" format gives 32 hex digits without hyphens, so the stored name
                    // carries nothing of the original name, which lives only in the entry.
                    string stored = Guid.NewGuid().ToString("N") + ".svenc";
                    var dest = System.IO.Path.Combine(App.Vault.FilesDirectory, stored);
                    // Encryption runs off the UI thread; the entry is added only after the
                    // encrypted file is written, so a failed file leaves no listing.
                    await Task.Run(() => App.Vault.EncryptIntoVault(src, dest));
                    added.Add(new FileEntry { OriginalName = info.Name, StoredName = stored, SizeBytes = info.Length });
                    ok++;
                }
                catch { }
            }
            // This block runs even when every file failed; then an empty list is added, a count of
            // 0 is logged and saved, and the toast reports 0.
            try
            {
                var data = App.Vault.Load();
                data.Files.AddRange(added);
                App.Vault.Log(data, "FilesEncrypted", $"{ok}");
                await App.Vault.SaveAsync(data);
                LoadFiles();
                Toast(Loc.T("Zašifrovaných {0} súborov", ok));
            }
            catch (System.Exception ex) { Toast(Services.ErrorMessages.Friendly(ex, "FileAdd"), true); }
        }

        private async void OnPreview(object s, RoutedEventArgs e)
        {
            // Preview, export and delete all need a selected FileEntry; with none they show an
            // error toast and stop.
            if (_list.SelectedItem is not FileEntry entry) { Toast(Loc.T("Vyber súbor."), true); return; }
            var ext = System.IO.Path.GetExtension(entry.OriginalName).ToLowerInvariant();
            // The extension is checked against the preview window's lists before anything is
            // decrypted, so unsupported types are never decrypted here.
            if (!FilePreviewWindow.ImageExtensions.Contains(ext) && !FilePreviewWindow.TextExtensions.Contains(ext))
            {
                Toast(Loc.T("Náhľad nie je pre tento typ súboru podporovaný — použi Exportovať."), true);
                return;
            }
            try
            {
                var bytes = await Task.Run(() => App.Vault.DecryptFromVaultToBytes(System.IO.Path.Combine(App.Vault.FilesDirectory, entry.StoredName)));
                // Owning the dialog ties it to the page's window, so it stays above that window
                // while open.
                var win = new FilePreviewWindow(entry.OriginalName, bytes) { Owner = Window.GetWindow(this) };
                win.ShowDialog();
            }
            catch (System.Exception ex) { Toast(Services.ErrorMessages.Friendly(ex, "FilePreview"), true); }
        }

        private async void OnExport(object s, RoutedEventArgs e)
        {
            if (_list.SelectedItem is not FileEntry entry) { Toast(Loc.T("Vyber súbor."), true); return; }
            // The save dialog is prefilled with the original name because the stored name is a
            // random GUID.
            var dlg = new Microsoft.Win32.SaveFileDialog { FileName = entry.OriginalName };
            if (dlg.ShowDialog() != true) return;
            try
            {
                await Task.Run(() => App.Vault.DecryptFromVault(System.IO.Path.Combine(App.Vault.FilesDirectory, entry.StoredName), dlg.FileName));
                Toast(Loc.T("Exportované: {0}", entry.OriginalName));
            }
            catch (System.Exception ex) { Toast(Services.ErrorMessages.Friendly(ex, "FileExport"), true); }
        }

        private async void OnDelete(object s, RoutedEventArgs e)
        {
            if (_list.SelectedItem is not FileEntry entry) { Toast(Loc.T("Vyber súbor."), true); return; }
            // Confirm returning false means the user declined, and nothing is wiped.
            if (!Services.ThemedDialog.Confirm(Window.GetWindow(this),
                Loc.T("Zmazať súbor „{0}“? Nedá sa vrátiť späť.", entry.OriginalName),
                Loc.T("Zmazať"), null, true)) return;
            try
            {
                // The stored file is wiped before the vault data is changed.
                SecureDelete.Wipe(System.IO.Path.Combine(App.Vault.FilesDirectory, entry.StoredName));
                var data = App.Vault.Load();
                // Entries are matched by Id, because the freshly loaded list need not hold the
                // same object as the selected item.
                data.Files.RemoveAll(f => f.Id == entry.Id);
                // A deletion record with the entry's Id is stored alongside the removal.
                data.Deletions.Add(new DeletionRecord { EntryId = entry.Id });
                App.Vault.Log(data, "FileDeleted", entry.OriginalName);
                await App.Vault.SaveAsync(data);
                LoadFiles();
                Toast(Loc.T("Bezpečne vymazané"));
            }
            catch (System.Exception ex) { Toast(Services.ErrorMessages.Friendly(ex, "FileDelete"), true); }
        }

        private static Button Btn(string t, string style)
        {
            var b = new Button { Content = t, Height = 34 };
            b.SetResourceReference(FrameworkElement.StyleProperty, style);
            return b;
        }
        /// <summary>
        /// Thresholds are powers of 1024, e.g. 1536 gives "1.5 KB" and 1073741824 gives "1.00 GB";
        /// only GB uses two decimals.
        /// </summary>
        private static string Fmt(long b) => b < 1024 ? $"{b} B" : b < 1048576 ? $"{b / 1024.0:F1} KB" : b < 1073741824 ? $"{b / 1048576.0:F1} MB" : $"{b / 1073741824.0:F2} GB";
        /// <summary>
        /// If the page is not hosted in a MainWindow, the null-conditional call means no toast is
        /// shown.
        /// </summary>
        private void Toast(string m, bool err = false) => (Window.GetWindow(this) as SecureVault.WPF.Views.MainWindow)?.Toast(m, err);
    }
}
