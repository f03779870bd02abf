using System.IO.Compression;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.Tests;

public class BackupTests
{
    [Fact]
    public void BackupInspectRestore_ReplacesTheWorkspaceAndKeepsTheOldCopy()
    {
        using var dir = new TempDir();
        var source = new VaultStorageService(Path.Combine(dir.Path, "a"));
        source.Unlock("master-pass-1");
        var data = source.Load();
        data.Notes.Add(new NoteEntry { Title = "From backup" });
        source.Save(data);
        File.WriteAllText(Path.Combine(source.FilesDirectory, "x.svenc"), "blob");
        var zip = dir.File("backup.zip");
        VaultBackupService.CreateBackup(source.VaultFilePath, source.FilesDirectory, zip, includeFiles: true);
        Assert.True(VaultBackupService.Inspect(zip).IncludesFiles);

        var target = new VaultStorageService(Path.Combine(dir.Path, "b"));
        target.Unlock("other-pass-2");
        target.Lock();
        File.WriteAllText(Path.Combine(target.FilesDirectory, "old.svenc"), "old");
        VaultBackupService.RestoreBackup(zip, target.VaultFilePath, target.FilesDirectory);

        Assert.True(File.Exists(target.VaultFilePath + ".replaced"));
        Assert.True(File.Exists(Path.Combine(target.FilesDirectory + ".replaced", "old.svenc")));
        Assert.Equal("blob", File.ReadAllText(Path.Combine(target.FilesDirectory, "x.svenc")));
        target.Unlock("master-pass-1");
        Assert.Equal("From backup", Assert.Single(target.Load().Notes).Title);
    }

    [Fact]
    public void Backup_RefusesWhatIsNotABackup_AndUndoesAFailedRestore()
    {
        using var dir = new TempDir();
        Assert.Throws<FileNotFoundException>(() => VaultBackupService.CreateBackup(dir.File("none.svp"), dir.File("files"), dir.File("b.zip"), false));

        var plain = dir.File("plain.zip");
        using (var z = ZipFile.Open(plain, ZipArchiveMode.Create)) z.CreateEntry("vault.svp");
        Assert.Throws<InvalidDataException>(() => VaultBackupService.Inspect(plain));

        var newer = dir.File("newer.zip");
        using (var z = ZipFile.Open(newer, ZipArchiveMode.Create))
        {
            z.CreateEntry("vault.svp");
            using var w = new StreamWriter(z.CreateEntry("manifest.json").Open());
            w.Write("{\"BackupVersion\":2}");
        }
        Assert.Throws<InvalidDataException>(() => VaultBackupService.Inspect(newer));

        // An entry that climbs out of the files folder stops the restore and the old vault returns.
        var evil = dir.File("evil.zip");
        using (var z = ZipFile.Open(evil, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(z.CreateEntry("vault.svp").Open())) w.Write("new");
            using (var w = new StreamWriter(z.CreateEntry("manifest.json").Open())) w.Write("{\"IncludesFiles\":true}");
            using (var w = new StreamWriter(z.CreateEntry("files/../../escape.txt").Open())) w.Write("x");
        }
        var vaultFile = dir.File("ws/vault.svp");
        Directory.CreateDirectory(dir.File("ws/files"));
        File.WriteAllText(vaultFile, "old");
        Assert.Throws<InvalidDataException>(() => VaultBackupService.RestoreBackup(evil, vaultFile, dir.File("ws/files")));
        Assert.Equal("old", File.ReadAllText(vaultFile));
        Assert.True(Directory.Exists(dir.File("ws/files")));
        Assert.False(File.Exists(dir.File("escape.txt")));

        // A files folder that cannot be moved aside stops the restore with the vault still in place.
        File.WriteAllText(dir.File("ws/files.replaced"), "in the way");
        Assert.ThrowsAny<IOException>(() => VaultBackupService.RestoreBackup(evil, vaultFile, dir.File("ws/files")));
        Assert.Equal("old", File.ReadAllText(vaultFile));
    }
}
