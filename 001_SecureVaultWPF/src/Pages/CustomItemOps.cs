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
