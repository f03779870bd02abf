using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.Tests;

public class MergeTests
{
    [Fact]
    public void Merge_KeepsTheNewerCopy_DropsDeletions_AndUnionsTheRest()
    {
        var shared = Guid.NewGuid();
        var gone = new FileEntry { OriginalName = "gone.pdf" };
        var local = new VaultData
        {
            Version = 1,
            Passwords = { new PasswordEntry { Id = shared, Title = "old", UpdatedAt = DateTime.UtcNow.AddHours(-1) } },
            Files = { gone },
            Settings = { AutoLockMinutes = 10 },
            AuditLog = { new AuditLogEntry { Action = "A", Timestamp = new DateTime(2026, 1, 1) } },
        };
        var remote = new VaultData
        {
            Version = 2,
            Passwords = { new PasswordEntry { Id = shared, Title = "new" } },
            Notes = { new NoteEntry { Title = "remote only" } },
            Deletions = { new DeletionRecord { EntryId = gone.Id } },
            Settings = { AutoLockMinutes = 1 },
            AuditLog = { new AuditLogEntry { Action = "A", Timestamp = new DateTime(2026, 1, 1) }, new AuditLogEntry { Action = "B" } },
        };

        var merged = VaultMergeService.Merge(local, remote);

        Assert.Equal("new", Assert.Single(merged.Passwords).Title);
        Assert.Equal("remote only", Assert.Single(merged.Notes).Title);
        Assert.Empty(merged.Files);
        Assert.Equal(gone.Id, Assert.Single(merged.Deletions).EntryId);
        Assert.Equal(2, merged.Version);
        Assert.Equal(10, merged.Settings.AutoLockMinutes);
        Assert.Equal(new[] { "A", "B" }, merged.AuditLog.Select(a => a.Action));
    }

    [Fact]
    public void Merge_KeepsTheEarliestDeletionAndTheNewest500AuditEntries()
    {
        var id = Guid.NewGuid();
        var early = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        var local = new VaultData { Deletions = { new DeletionRecord { EntryId = id, DeletedAt = early.AddDays(1) } } };
        var remote = new VaultData { Deletions = { new DeletionRecord { EntryId = id, DeletedAt = early } } };
        for (var i = 0; i < 620; i++)
            (i % 2 == 0 ? local : remote).AuditLog.Add(new AuditLogEntry { Action = "E" + i, Timestamp = early.AddSeconds(i) });

        var merged = VaultMergeService.Merge(local, remote);

        Assert.Equal(early, Assert.Single(merged.Deletions).DeletedAt);
        Assert.Equal(500, merged.AuditLog.Count);
        Assert.Equal("E120", merged.AuditLog[0].Action);
    }

    [Fact]
    public void PruneOrphanedFieldValues_RemovesValuesOfDeletedFields()
    {
        var kept = new CustomFieldDef { Label = "Host" };
        var section = new CustomSection { Fields = { kept } };
        var orphanKey = Guid.NewGuid().ToString("N");
        var item = new CustomItem
        {
            SectionId = section.Id,
            Values = { [kept.Id.ToString("N").ToUpperInvariant()] = "a", [orphanKey] = "b" },
            History = { new CustomItemHistoryEntry { Values = { [orphanKey] = "c" } } },
        };
        var data = new VaultData { CustomSections = { section }, CustomItems = { item } };

        Assert.Equal(2, VaultMaintenance.PruneOrphanedFieldValues(data));
        Assert.Equal(new[] { "a" }, item.Values.Values);
        Assert.Empty(item.History[0].Values);
        Assert.Equal(0, VaultMaintenance.PruneOrphanedFieldValues(data));
    }
}
