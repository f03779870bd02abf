using System.Reflection;
using System.Security.Cryptography;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.Tests;

public class VaultStorageTests
{
    [Fact]
    public void CreateUnlockAndLock_WrongPasswordsTripTheLockout()
    {
        using var dir = new TempDir();
        var vault = new VaultStorageService(dir.Path);
        Assert.False(vault.VaultExists);

        vault.Unlock("master-pass-1");
        Assert.True(vault.VaultExists);
        Assert.Contains(vault.Load().AuditLog, a => a.Action == "VaultCreated");
        vault.Lock();
        Assert.False(vault.IsUnlocked);
        Assert.Throws<InvalidOperationException>(() => vault.Load());

        var again = new VaultStorageService(vault.VaultFilePath);
        for (var i = 0; i < 3; i++)
            Assert.ThrowsAny<CryptographicException>(() => again.Unlock("wrong"));
        Assert.False(again.IsUnlocked);

        // The fourth attempt never reaches decryption, even with the right password.
        var ex = Assert.Throws<VaultLockedOutException>(() => again.Unlock("master-pass-1"));
        Assert.InRange(ex.RemainingTime, TimeSpan.FromSeconds(25), TimeSpan.FromSeconds(30));
        Assert.False(again.IsUnlocked);
    }

    [Fact]
    public void Lockout_RulesOfTheCounterFile()
    {
        using var dir = new TempDir();
        var vault = new VaultStorageService(dir.Path);
        Assert.Null(vault.GetLockoutRemaining());

        // A garbled counter file counts as the longest lockout, from when it was written.
        File.WriteAllText(dir.File("lockout.json"), "{not json");
        Assert.InRange(vault.GetLockoutRemaining()!.Value, TimeSpan.FromMinutes(14), TimeSpan.FromMinutes(15));
        File.SetLastWriteTimeUtc(dir.File("lockout.json"), DateTime.UtcNow.AddMinutes(-16));
        Assert.Null(vault.GetLockoutRemaining());

        // Two failures are free; a third long ago has expired.
        File.WriteAllText(dir.File("lockout.json"), "{\"FailedAttempts\":2,\"LastFailedUtc\":\"" + DateTime.UtcNow.ToString("O") + "\"}");
        Assert.Null(vault.GetLockoutRemaining());
        File.WriteAllText(dir.File("lockout.json"), "{\"FailedAttempts\":4,\"LastFailedUtc\":\"" + DateTime.UtcNow.AddMinutes(-2).ToString("O") + "\"}");
        Assert.Null(vault.GetLockoutRemaining());

        Assert.EndsWith("2 min.", VaultLockedOutException.FormatMessage(TimeSpan.FromSeconds(61)));
        Assert.EndsWith("1 s.", VaultLockedOutException.FormatMessage(TimeSpan.FromSeconds(0.4)));
    }

    [Fact]
    public void AutoLock_AfterIdle_RaisesAutoLocked_UnlessTheSavedSettingTurnsItOff()
    {
        using var dir = new TempDir();
        var vault = new VaultStorageService(dir.Path);
        var raised = 0;
        vault.AutoLocked += (_, _) => raised++;
        vault.Unlock("master-pass-1");

        // A new vault carries the default setting of 5 minutes.
        vault.CheckIdleAndLockIfNeeded();
        Assert.True(vault.IsUnlocked);
        MakeIdle(vault, TimeSpan.FromMinutes(10));
        vault.CheckIdleAndLockIfNeeded();
        Assert.False(vault.IsUnlocked);
        Assert.Equal(1, raised);

        // Resuming after a long time in the background locks the same way, once.
        vault.Unlock("master-pass-1");
        vault.LockAndNotify();
        vault.LockAndNotify();
        Assert.Equal(2, raised);

        // The saved setting wins over the argument to Unlock: 0 means never.
        vault.Unlock("master-pass-1", autoLockMinutes: 1);
        var data = vault.Load();
        data.Settings.AutoLockMinutes = 0;
        vault.Save(data);
        vault.Lock();
        vault.Unlock("master-pass-1", autoLockMinutes: 1);
        MakeIdle(vault, TimeSpan.FromHours(1));
        vault.CheckIdleAndLockIfNeeded();
        Assert.True(vault.IsUnlocked);
    }

    private static void MakeIdle(VaultStorageService vault, TimeSpan idle) =>
        typeof(VaultStorageService).GetField("_lastActivity", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(vault, DateTime.UtcNow - idle);

    [Fact]
    public async Task SaveAndLoad_RoundTripsThroughTheEncryptedFile()
    {
        using var dir = new TempDir();
        var vault = new VaultStorageService(dir.Path);
        vault.Unlock("master-pass-1");
        var data = vault.Load();
        data.Passwords.Add(new PasswordEntry { Title = "Mail", Username = "ann", Password = "s3cret!", Strength = PasswordStrength.Fair });
        data.CustomItems.Add(new CustomItem { Title = "Router", Values = { ["k"] = "v" } });
        vault.Log(data, "PasswordAdded", "Mail");
        await vault.SaveAsync(data);

        var text = File.ReadAllText(vault.VaultFilePath);
        Assert.DoesNotContain("Mail", text);
        Assert.Contains("Mail", CryptoService.DecryptText(text, "master-pass-1"));

        var reopened = new VaultStorageService(dir.Path);
        reopened.Unlock("master-pass-1");
        var loaded = await reopened.LoadAsync();
        var p = Assert.Single(loaded.Passwords);
        Assert.Equal(("Mail", "ann", "s3cret!", PasswordStrength.Fair), (p.Title, p.Username, p.Password, p.Strength));
        Assert.Equal("v", loaded.CustomItems[0].Values["k"]);
        Assert.Equal("PasswordAdded", loaded.AuditLog[^1].Action);
        Assert.Empty(Directory.GetFiles(dir.Path, "*.tmp.*"));
    }

    [Fact]
    public void AuditLog_KeepsTheNewest500()
    {
        using var dir = new TempDir();
        var vault = new VaultStorageService(dir.Path);
        var data = new VaultData();
        for (var i = 0; i < 505; i++) vault.Log(data, "A" + i);
        Assert.Equal(500, data.AuditLog.Count);
        Assert.Equal("A5", data.AuditLog[0].Action);
    }

    [Fact]
    public void ChangeMasterPassword_ReencryptsTheVaultAndItsFiles_OnlyWithTheRightCurrentPassword()
    {
        using var dir = new TempDir();
        var vault = new VaultStorageService(dir.Path);
        vault.Unlock("old-master-1");
        var blob = Path.Combine(vault.FilesDirectory, "f.svenc");
        File.WriteAllBytes(dir.File("plain.bin"), RandomNumberGenerator.GetBytes(5000));
        vault.EncryptIntoVault(dir.File("plain.bin"), blob);
        vault.Load().Files.Add(new FileEntry { StoredName = "f.svenc" });
        Assert.Throws<WrongPasswordException>(() => vault.ChangeMasterPassword("not-it", "new-master-2"));
        vault.ChangeMasterPassword("old-master-1", "new-master-2");
        vault.Lock();

        var reopened = new VaultStorageService(dir.Path);
        Assert.ThrowsAny<CryptographicException>(() => reopened.Unlock("old-master-1"));
        reopened.Unlock("new-master-2");
        Assert.Equal(File.ReadAllBytes(dir.File("plain.bin")), reopened.DecryptFromVaultToBytes(blob));
    }

    [Fact]
    public void FilesVault_EncryptsAndDecrypts_AndSweepsOnlyOldOrphans()
    {
        using var dir = new TempDir();
        var vault = new VaultStorageService(dir.Path);
        vault.Unlock("master-pass-1");
        var src = dir.File("plain.txt");
        File.WriteAllText(src, "attachment body");
        var stored = Guid.NewGuid().ToString("N") + ".svenc";
        var blob = Path.Combine(vault.FilesDirectory, stored);
        vault.EncryptIntoVault(src, blob);
        Assert.DoesNotContain("attachment", File.ReadAllText(blob));
        Assert.Equal("attachment body", System.Text.Encoding.UTF8.GetString(vault.DecryptFromVaultToBytes(blob)));
        vault.DecryptFromVault(blob, dir.File("out.txt"));
        Assert.Equal("attachment body", File.ReadAllText(dir.File("out.txt")));

        var oldOrphan = Path.Combine(vault.FilesDirectory, "a.svenc");
        var newOrphan = Path.Combine(vault.FilesDirectory, "b.svenc");
        File.WriteAllText(oldOrphan, "x");
        File.WriteAllText(newOrphan, "x");
        File.SetLastWriteTimeUtc(oldOrphan, DateTime.UtcNow.AddDays(-2));
        File.SetLastWriteTimeUtc(blob, DateTime.UtcNow.AddDays(-2));
        var data = vault.Load();
        data.Files.Add(new FileEntry { OriginalName = "plain.txt", StoredName = stored });

        Assert.Equal(1, vault.SweepOrphanedFiles(data));
        Assert.False(File.Exists(oldOrphan));
        Assert.True(File.Exists(newOrphan));
        Assert.True(File.Exists(blob));
    }

    [Fact]
    public async Task DeleteCustomSection_WipesItsItemsFiles_AndRecordsEachDeletion()
    {
        using var dir = new TempDir();
        var vault = new VaultStorageService(dir.Path);
        vault.Unlock("master-pass-1");
        var field = new CustomFieldDef { Label = "Scan", Type = CustomFieldType.Attachment };
        var section = new CustomSection { Name = "Servers", Fields = { field } };
        FileEntry Blob(string name)
        {
            File.WriteAllText(Path.Combine(vault.FilesDirectory, name), "x");
            return new FileEntry { OriginalName = name, StoredName = name };
        }
        FileEntry attached = Blob("a.svenc"), inField = Blob("b.svenc"), other = Blob("c.svenc");
        var item = new CustomItem { SectionId = section.Id, AttachmentIds = { attached.Id }, Values = { [field.Id.ToString("N")] = inField.Id.ToString("N") } };
        var data = vault.Load();
        data.CustomSections.Add(section);
        data.CustomItems.Add(item);
        data.Files.AddRange(new[] { attached, inField, other });
        vault.Save(data);

        await vault.DeleteCustomSectionAsync(section.Id);

        data = vault.Load();
        Assert.Empty(data.CustomSections);
        Assert.Empty(data.CustomItems);
        Assert.Equal(other.Id, Assert.Single(data.Files).Id);
        Assert.Equal(new[] { "c.svenc" }, Directory.GetFiles(vault.FilesDirectory).Select(Path.GetFileName));
        Assert.Equal(new[] { attached.Id, inField.Id, item.Id, section.Id }.OrderBy(g => g), data.Deletions.Select(d => d.EntryId).OrderBy(g => g));
        Assert.Equal("CustomSectionDeleted", data.AuditLog[^1].Action);
    }
}
