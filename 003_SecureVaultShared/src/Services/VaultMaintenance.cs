/*
 * Deletes field values on custom items whose keys no longer name a field of the item's section. It
 * checks both the current values and every history snapshot, and returns how many entries were
 * removed. Because only stale keys are removed, a second run finds nothing more to remove.
 */
using SecureVault.Shared.Models;

namespace SecureVault.Shared.Services;

/// <summary>
/// Pure, platform-free vault maintenance helpers.
///
/// <see cref="PruneOrphanedFieldValues"/> removes ghost field-value
/// entries left behind when a field is deleted from a custom
/// section — pure data logic with no IO, so it lives here rather
/// than in the Maui or Android-specific services.
/// </summary>
public static class VaultMaintenance
{
    /// <summary>Remove ghost field-value entries left behind when a field is deleted
    /// from a custom section while items in that section still had values keyed by
    /// the removed field.
    ///
    /// Operates on current <see cref="CustomItem.Values"/> and every history snapshot
    /// (current ∪ all history = full picture of field keys). Returns the count of
    /// entries pruned. Idempotent — running twice is a no-op.</summary>
    public static int PruneOrphanedFieldValues(VaultData data)
    {
        if (data.CustomItems.Count == 0) return 0;

        // Map sectionId → set of valid field-id strings (N-format lowercase).
        var validFieldIdsBySection = new Dictionary<Guid, HashSet<string>>();
        // Field ids are formatted as 32 hex digits with no hyphens, and compared ignoring case, so
        // an uppercase key for a live field is kept.
        foreach (var s in data.CustomSections)
            validFieldIdsBySection[s.Id] = s.Fields.Select(f => f.Id.ToString("N")).ToHashSet(StringComparer.OrdinalIgnoreCase);

        int PruneDict(Dictionary<string, string> dict, HashSet<string> valid)
        {
            if (dict is null || dict.Count == 0) return 0;
            // The stale keys are copied to a list first, because removing from a dictionary while
            // enumerating its keys would throw.
            var orphaned = dict.Keys.Where(k => !valid.Contains(k)).ToList();
            foreach (var k in orphaned) dict.Remove(k);
            return orphaned.Count;
        }

        int pruned = 0;
        foreach (var item in data.CustomItems)
        {
            // Items whose section id is not found among the sections are skipped untouched, so
            // their values are not treated as orphaned.
            if (!validFieldIdsBySection.TryGetValue(item.SectionId, out var valid)) continue;
            // Prune current values.
            pruned += PruneDict(item.Values, valid);
            // Prune history snapshots keyed by the same field-id space.
            foreach (var hist in item.History)
                pruned += PruneDict(hist.Values, valid);
        }
        return pruned;
    }
}
