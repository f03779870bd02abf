using System.IO;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.WPF.Pages;

/// <summary>Vault changes of the custom-section pages: whole sections and their items.</summary>
internal static class CustomItemOps
{
    /// <summary>
    /// Creates the item (null id) or updates it, keeping the last 30 earlier versions when the
    /// title, notes or values changed; logs and saves. Returns the item's id.
    /// </summary>
    public static async Task<Guid> SaveItemAsync(Guid sectionId, Guid? itemId, string title, string notes,
        List<string> tags, bool favourite, Dictionary<string, string> values)
    {
        var data = App.Vault.Load();
        var sectionName = data.CustomSections.FirstOrDefault(s => s.Id == sectionId)?.Name ?? "";
        var it = itemId is { } id ? data.CustomItems.FirstOrDefault(i => i.Id == id) : null;
        if (it == null)
        {
            it = new CustomItem { SectionId = sectionId };
            data.CustomItems.Add(it);
            App.Vault.Log(data, "CustomItemCreated", sectionName + ": " + title);
        }
        else
        {
            if (it.Title != title || it.Notes != notes || !it.Values.OrderBy(k => k.Key).SequenceEqual(values.OrderBy(k => k.Key)))
            {
                it.History.Add(new CustomItemHistoryEntry { Title = it.Title, Notes = it.Notes, Values = new Dictionary<string, string>(it.Values) });
                if (it.History.Count > 30) it.History.RemoveRange(0, it.History.Count - 30);
            }
            it.UpdatedAt = DateTime.UtcNow;
            App.Vault.Log(data, "CustomItemUpdated", sectionName + ": " + title);
        }
        it.Title = title; it.Notes = notes; it.Tags = tags; it.IsFavourite = favourite; it.Values = values;
        await App.Vault.SaveAsync(data);
        return it.Id;
    }

    public static async Task DeleteItemAsync(Guid itemId)
    {
        var data = App.Vault.Load();
        var title = data.CustomItems.FirstOrDefault(i => i.Id == itemId)?.Title ?? "";
        App.Vault.PurgeCustomItem(data, itemId);
        App.Vault.Log(data, "CustomItemDeleted", title);
        await App.Vault.SaveAsync(data);
    }

    /// <summary>Encrypts a file into the vault for an attachment field and saves its record.</summary>
    public static async Task<FileEntry> AddFileAsync(string path)
    {
        var info = new FileInfo(path);
        var stored = Guid.NewGuid().ToString("N") + ".svenc";
        await Task.Run(() => App.Vault.EncryptIntoVault(path, Path.Combine(App.Vault.FilesDirectory, stored)));
        var data = App.Vault.Load();
        var fe = new FileEntry { OriginalName = info.Name, StoredName = stored, SizeBytes = info.Length };
        data.Files.Add(fe);
        App.Vault.Log(data, "CustomFieldFileAdded", info.Name);
        await App.Vault.SaveAsync(data);
        return fe;
    }

    /// <summary>Wipes an attachment field's file and records the deletion.</summary>
    public static async Task RemoveFileAsync(Guid fileId)
    {
        var data = App.Vault.Load();
        var fe = data.Files.FirstOrDefault(f => f.Id == fileId);
        if (fe == null) return;
        try { SecureDelete.Wipe(Path.Combine(App.Vault.FilesDirectory, fe.StoredName)); } catch { }
        data.Files.RemoveAll(f => f.Id == fileId);
        data.Deletions.Add(new DeletionRecord { EntryId = fileId });
        App.Vault.Log(data, "CustomFieldFileDeleted", fe.OriginalName);
        await App.Vault.SaveAsync(data);
    }

    /// <summary>The section, its items and their files go in one save.</summary>
    public static Task DeleteSectionAsync(Guid sectionId) => App.Vault.DeleteCustomSectionAsync(sectionId);
}
