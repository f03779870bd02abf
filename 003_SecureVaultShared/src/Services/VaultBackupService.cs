using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SecureVault.Shared.Services;

/// <summary>
/// Exports/imports the entire workspace (vault + Files Vault blobs) as one .zip.
/// Restore keeps a copy of whatever was replaced beside the originals.
/// </summary>
public static class VaultBackupService
{
    private const string VaultEntryName = "vault.svp";
    private const string FilesPrefix = "files/";
    private const string ManifestEntryName = "manifest.json";
    private const int BackupVersion = 1;

    public static void CreateBackup(string vaultFilePath, string filesDirectory, string destinationZipPath, bool includeFiles)
    {
        if (!File.Exists(vaultFilePath))
            throw new FileNotFoundException("There is no vault in this workspace to back up yet.", vaultFilePath);

        // Build the zip under a temp name and only move it into place once it's fully
        // written, so an existing file at the destination survives a failed write.
        string tempPath = destinationZipPath + ".tmp." + Guid.NewGuid().ToString("N");
        try
        {
            using (var archive = ZipFile.Open(tempPath, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(vaultFilePath, VaultEntryName, CompressionLevel.Optimal);

                if (includeFiles && Directory.Exists(filesDirectory))
                {
                    // Only top-level files are archived; subdirectories are not included.
                    foreach (string filePath in Directory.GetFiles(filesDirectory))
                    {
                        archive.CreateEntryFromFile(filePath, FilesPrefix + Path.GetFileName(filePath), CompressionLevel.Optimal);
                    }
                }

                var manifest = new BackupManifest
                {
                    CreatedAtUtc = DateTime.UtcNow,
                    IncludesFiles = includeFiles,
                };
                using var manifestStream = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal).Open();
                JsonSerializer.Serialize(manifestStream, manifest);
            }

            // Delete then move leaves a brief window with no file at the destination.
            if (File.Exists(destinationZipPath)) File.Delete(destinationZipPath);
            File.Move(tempPath, destinationZipPath);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    /// <summary>Reads just the manifest so the UI can show "created … · X files" before the user confirms a restore.</summary>
    public static BackupInfo Inspect(string sourceZipPath)
    {
        using var archive = ZipFile.OpenRead(sourceZipPath);
        var manifestEntry = archive.GetEntry(ManifestEntryName);
        if (manifestEntry is null)
            throw new InvalidDataException("This does not look like a Zalvetra backup.");

        if (archive.GetEntry(VaultEntryName) is null)
            throw new InvalidDataException("This does not look like a Zalvetra backup.");

        BackupManifest? manifest;
        using (var stream = manifestEntry.Open())
        {
            manifest = JsonSerializer.Deserialize<BackupManifest>(stream);
        }

        // The AppName default means a manifest lacking "App" passes this check.
        if (manifest is null || manifest.AppName != "ZalvetraPass")
            throw new InvalidDataException("This does not look like a Zalvetra backup.");
        // A manifest lacking "BackupVersion" takes the default of 1 and passes.
        if (manifest.BackupVersion > BackupVersion)
            throw new InvalidDataException("This backup was made by a newer version of Zalvetra and cannot be opened here.");

        return new BackupInfo(manifest.CreatedAtUtc, manifest.IncludesFiles);
    }

    /// <summary>
    /// Replaces the local vault + Files Vault with the contents of the backup.
    /// The existing ones are moved aside to sibling ".replaced" copies first,
    /// so even a mistaken restore is recoverable.
    /// </summary>
    public static void RestoreBackup(string sourceZipPath, string vaultFilePath, string filesDirectory)
    {
        var info = Inspect(sourceZipPath); // also validates it's a real Zalvetra backup

        // The archive is opened a second time because Inspect disposes its own handle.
        using var archive = ZipFile.OpenRead(sourceZipPath);
        var vaultEntry = archive.GetEntry(VaultEntryName)!;

        string previousVaultPath = vaultFilePath + ".replaced";
        string previousFilesPath = filesDirectory.TrimEnd('\\', '/') + ".replaced";

        bool hadFiles = Directory.Exists(filesDirectory);
        // Only one generation of ".replaced" copies is kept; an earlier one is discarded here.
        if (File.Exists(previousVaultPath)) File.Delete(previousVaultPath);
        if (File.Exists(vaultFilePath)) File.Move(vaultFilePath, previousVaultPath);
        if (hadFiles)
        {
            // A files folder that cannot be moved aside puts the vault back before the error goes on.
            try
            {
                if (Directory.Exists(previousFilesPath)) Directory.Delete(previousFilesPath, recursive: true);
                Directory.Move(filesDirectory, previousFilesPath);
            }
            catch
            {
                if (File.Exists(previousVaultPath)) File.Move(previousVaultPath, vaultFilePath);
                throw;
            }
        }

        try
        {
            string extractTemp = vaultFilePath + ".restore.tmp." + Guid.NewGuid().ToString("N");
            // Extracting to a temporary name first means a failed extraction never leaves a
            // partial file at the vault path.
            vaultEntry.ExtractToFile(extractTemp, overwrite: true);
            File.Move(extractTemp, vaultFilePath, overwrite: true);

            Directory.CreateDirectory(filesDirectory);
            if (info.IncludesFiles)
            {
                string filesRoot = Path.GetFullPath(filesDirectory);
                if (!Path.EndsInDirectorySeparator(filesRoot))
                    filesRoot += Path.DirectorySeparatorChar;

                foreach (var entry in archive.Entries)
                {
                    if (!entry.FullName.StartsWith(FilesPrefix, StringComparison.Ordinal)) continue;
                    string relative = entry.FullName[FilesPrefix.Length..];
                    if (string.IsNullOrEmpty(relative)) continue;
                    // Resolving the full path and requiring the filesRoot prefix rejects entries
                    // such as "files/../x".
                    string targetPath = Path.GetFullPath(Path.Combine(filesRoot, relative));
                    if (!targetPath.StartsWith(filesRoot, StringComparison.Ordinal))
                        throw new InvalidDataException("This backup contains a file entry outside the Files Vault folder.");
                    // Nested entry names need their folder to exist already; only filesDirectory
                    // itself is created.
                    entry.ExtractToFile(targetPath, overwrite: true);
                }
            }
        }
        catch
        {
            // Put the original back rather than leave the user with a half-restored workspace.
            if (File.Exists(vaultFilePath)) File.Delete(vaultFilePath);
            if (File.Exists(previousVaultPath)) File.Move(previousVaultPath, vaultFilePath);
            if (Directory.Exists(filesDirectory)) Directory.Delete(filesDirectory, recursive: true);
            if (hadFiles && Directory.Exists(previousFilesPath)) Directory.Move(previousFilesPath, filesDirectory);
            throw;
        }
    }

    public sealed record BackupInfo(DateTime CreatedAtUtc, bool IncludesFiles);

    private sealed class BackupManifest
    {
        [JsonPropertyName("App")]
        public string AppName { get; set; } = "ZalvetraPass";

        [JsonPropertyName("BackupVersion")]
        public int BackupVersion { get; set; } = VaultBackupService.BackupVersion;

        [JsonPropertyName("CreatedAtUtc")]
        public DateTime CreatedAtUtc { get; set; }

        [JsonPropertyName("IncludesFiles")]
        public bool IncludesFiles { get; set; }
    }
}
