using System.IO;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.WPF.Pages;

/// <summary>Vault changes of the custom-section pages: whole sections and their items.</summary>
internal static class CustomItemOps
{
    /// <summary>
    /// Removes an item, wipes its attached files (attachments and attachment fields) and records
    /// every deletion; the caller saves.
    /// </summary>
    public static void PurgeItem(VaultData data, Guid itemId)
    {
        var it = data.CustomItems.FirstOrDefault(i => i.Id == itemId);
        if (it == null) return;
        var fileIds = new List<Guid>(it.AttachmentIds);
        var sec = data.CustomSections.FirstOrDefault(s => s.Id == it.SectionId);
        if (sec != null) foreach (var f in sec.Fields.Where(f => f.Type == CustomFieldType.Attachment))
            if (it.Values.TryGetValue(f.Id.ToString("N"), out var v) && Guid.TryParseExact(v, "N", out var g)) fileIds.Add(g);
        foreach (var fid in fileIds.Distinct())
        {
            var f = data.Files.FirstOrDefault(x => x.Id == fid);
            if (f != null)
            {
                try { SecureDelete.Wipe(Path.Combine(App.Vault.FilesDirectory, f.StoredName)); } catch { }
                data.Files.RemoveAll(x => x.Id == fid);
            }
            data.Deletions.Add(new DeletionRecord { EntryId = fid });
        }
        data.CustomItems.RemoveAll(i => i.Id == itemId);
        data.Deletions.Add(new DeletionRecord { EntryId = itemId });
    }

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
        PurgeItem(data, itemId);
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
    public static async Task DeleteSectionAsync(Guid sectionId)
    {
        var data = App.Vault.Load();
        var sec = data.CustomSections.FirstOrDefault(x => x.Id == sectionId);
        if (sec == null) return;
        foreach (var it in data.CustomItems.Where(i => i.SectionId == sectionId).ToList()) PurgeItem(data, it.Id);
        data.CustomSections.RemoveAll(x => x.Id == sectionId);
        data.Deletions.Add(new DeletionRecord { EntryId = sectionId });
        App.Vault.Log(data, "CustomSectionDeleted", sec.Name);
        await App.Vault.SaveAsync(data);
    }
}
