using SecureVault.Shared.Models;

namespace SecureVault.Shared.Services;

public static partial class VaultMergeService
{
    /// <summary>
    /// One entry per Id: the copy with the later UpdatedAt wins, the local one on a tie. Local order
    /// is kept and entries only the remote side has follow it.
    /// </summary>
    private static List<T> MergeEntries<T>(List<T> local, List<T> remote) where T : IVaultEntry
    {
        var merged = local.ToList();
        var index = merged.Select((e, i) => (e.Id, i)).ToDictionary(x => x.Id, x => x.i);
        foreach (var r in remote)
        {
            if (!index.TryGetValue(r.Id, out var i)) { index[r.Id] = merged.Count; merged.Add(r); }
            else if (r.UpdatedAt > merged[i].UpdatedAt) merged[i] = r;
        }
        return merged;
    }

    private static List<T> RemoveDeleted<T>(List<T> entries, List<DeletionRecord> deleted) where T : IVaultEntry
    {
        var ids = deleted.Select(d => d.EntryId).ToHashSet();
        return entries.Where(e => !ids.Contains(e.Id)).ToList();
    }
}
