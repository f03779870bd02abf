/*
 * Builds a new vault from two snapshots. Deletion records from both sides are unioned first, then
 * each entry list is merged and stripped of deleted ids. Audit logs are deduplicated and capped.
 * The higher version wins, and local settings are kept.
 */
using SecureVault.Shared.Models;

namespace SecureVault.Shared.Services;

/// <summary>
/// Deterministic merge of two vault snapshots for conflict resolution.
/// </summary>
public static partial class VaultMergeService
{
    public static VaultData Merge(VaultData local, VaultData remote)
    {
        var deleted = Union(local.Deletions, remote.Deletions);

        var notes = RemoveDeleted(MergeEntries(local.Notes, remote.Notes), deleted);
        var passwords = RemoveDeleted(MergeEntries(local.Passwords, remote.Passwords), deleted);
        var cards = RemoveDeleted(MergeEntries(local.Cards, remote.Cards), deleted);
        var files = RemoveDeleted(MergeEntries(local.Files, remote.Files), deleted);
        var sections = RemoveDeleted(MergeEntries(local.CustomSections, remote.CustomSections), deleted);
        var items = RemoveDeleted(MergeEntries(local.CustomItems, remote.CustomItems), deleted);
        var audit = MergeAuditLog(local.AuditLog, remote.AuditLog);

        return new VaultData
        {
            Version = Math.Max(local.Version, remote.Version),
            Notes = notes,
            Passwords = passwords,
            Cards = cards,
            Files = files,
            CustomSections = sections,
            CustomItems = items,
            AuditLog = audit,
            Settings = local.Settings, // prefer local settings
            Deletions = deleted,
        };
    }

    private static List<DeletionRecord> Union(List<DeletionRecord> a, List<DeletionRecord> b)
    {
        var dict = new Dictionary<Guid, DeletionRecord>();
        foreach (var d in a.Concat(b))
        {
            // When both sides deleted the same entry id, the earliest DeletedAt is kept. For
            // example, deletions at 10:00 and 10:05 yield the 10:00 record.
            if (!dict.TryGetValue(d.EntryId, out var existing) || d.DeletedAt < existing.DeletedAt)
                dict[d.EntryId] = d;
        }
        return dict.Values.OrderBy(d => d.DeletedAt).ToList();
    }

    private static List<AuditLogEntry> MergeAuditLog(List<AuditLogEntry> a, List<AuditLogEntry> b)
    {
        // Entries count as duplicates only when Timestamp, Action and Details all match. Concat
        // puts the first list's entries first, so its copy is the one kept.
        var merged = a.Concat(b)
            .GroupBy(a => (a.Timestamp, a.Action, a.Details))
            .Select(g => g.First())
            .OrderBy(a => a.Timestamp)
            .ToList();

        const int max = 500;
        // Because the list is sorted by time, this keeps the newest 500. For example, 620 merged
        // entries drop the oldest 120.
        return merged.Count > max ? merged.Skip(merged.Count - max).ToList() : merged;
    }
}
