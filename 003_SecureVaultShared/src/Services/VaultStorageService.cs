using System.Text.Json;
using App.Localization;
using SecureVault.Shared.Models;

namespace SecureVault.Shared.Services;

/// <summary>
/// Holds the master password as a char array while unlocked and caches the decrypted vault; Lock
/// clears both.
/// </summary>
public class VaultStorageService
{
    private readonly string _vaultPath;
    private readonly object _portableGate = new(); // held during file I/O so portable sync can serialize against us.
    private char[]? _password;
    private VaultData? _cachedData;
    private System.Timers.Timer? _autoLockTimer;
    private DateTime _lastActivity = DateTime.UtcNow;
    private EventHandler? _onAutoLock;
    public event EventHandler? AutoLocked
    {
        add => _onAutoLock += value;
        remove => _onAutoLock -= value;
    }
    private int _autoLockMinutes;

    public bool IsUnlocked => _password != null;
    public bool VaultExists => File.Exists(_vaultPath);

    public VaultStorageService(string vaultPathOrDirectory)
    {
        _vaultPath = vaultPathOrDirectory.EndsWith(StringTable.MgrVaultFileSuffix(), StringComparison.OrdinalIgnoreCase)
            ? vaultPathOrDirectory
            : Path.Combine(vaultPathOrDirectory, StringTable.MgrVaultFileName());
        Directory.CreateDirectory(Path.GetDirectoryName(_vaultPath)!);
        Directory.CreateDirectory(FilesDirectory);
    }

    public string FilesDirectory => Path.Combine(Path.GetDirectoryName(_vaultPath)!, StringTable.MgrVaultFilesDir());
    public string VaultDirectory => Path.GetDirectoryName(_vaultPath)!;
    public string VaultFilePath  => _vaultPath;

    /// <summary>
    /// A pending lockout is checked before the password is even tried, so attempts during the wait
    /// never reach decryption and never count as failures.
    /// </summary>
    public void Unlock(string password, int autoLockMinutes = 5)
    {
        var lockoutRemaining = GetLockoutRemaining();
        if (lockoutRemaining is not null)
            throw new VaultLockedOutException(lockoutRemaining.Value);

        // The cache is dropped so Load reads and decrypts the file with the new password instead
        // of returning data from an earlier session.
        _cachedData = null;
        if (!VaultExists)
        {
            // New vault – store password, write initial vault
            _password = password.ToCharArray();
            var initial = new VaultData();
            initial.AuditLog.Add(new AuditLogEntry { Action = StringTable.MgrAuditVaultCreated() });
            Save(initial);
            ResetLockout();
        }
        else
        {
            // Set password first so Load() can decrypt
            _password = password.ToCharArray();
            // A failed decrypt wipes the password and counts one failed attempt, and the exception
            // still reaches the caller.
            try { Load(); ResetLockout(); }
            catch { ClearPassword(); RecordFailedAttempt(); throw; }
        }
        ResetActivity();
        // The saved setting wins over the argument; the argument only applies when nothing was
        // loaded.
        StartAutoLockTimer(_cachedData?.Settings.AutoLockMinutes ?? autoLockMinutes);
    }

    /// <summary>
    /// Applies the setting and restarts the timer.
    /// </summary>
    public void ApplyAutoLockMinutes(int minutes) => StartAutoLockTimer(minutes);


    public void Lock()
    {
        _autoLockTimer?.Stop();
        _autoLockTimer?.Dispose();
        _autoLockTimer = null;
        ClearPassword();
        _cachedData = null;
    }

    /// <summary>Locks as the idle check does, raising AutoLocked when the vault was unlocked.</summary>
    public void LockAndNotify()
    {
        if (!IsUnlocked) return;
        Lock();
        _onAutoLock?.Invoke(this, EventArgs.Empty);
    }

    public void ResetActivity() => _lastActivity = DateTime.UtcNow;

    public VaultData Load()
    {
        EnsureUnlocked();
        if (_cachedData is not null) return _cachedData;

        if (!File.Exists(_vaultPath))
            return _cachedData = new VaultData();

        string json;
        // The unlocked check is repeated inside the lock because Lock can clear the password
        // between the first check and taking the gate.
        lock (_portableGate) { EnsureUnlocked(); json = CryptoService.DecryptText(File.ReadAllText(_vaultPath), _password!); }
        return _cachedData = JsonSerializer.Deserialize<VaultData>(json) ?? new VaultData();
    }

    /// <summary>
    /// Only the cache hit runs synchronously; a miss decrypts on a worker thread.
    /// </summary>
    public Task<VaultData> LoadAsync()
    {
        if (_cachedData is not null) return Task.FromResult(_cachedData);
        return Task.Run(() => Load());
    }

    public void Save(VaultData data)
    {
        EnsureUnlocked();
        var json = JsonSerializer.Serialize(data);
        string encrypted;
        lock (_portableGate) { EnsureUnlocked(); encrypted = CryptoService.EncryptText(json, _password!); }
        WriteAtomically(encrypted);
        _cachedData = data;
        ResetActivity();
    }

    /// <summary>
    /// The cache is updated before the background write, so later Loads see the new data even if
    /// the write then fails.
    /// </summary>
    public Task SaveAsync(VaultData data)
    {
        EnsureUnlocked();
        _cachedData = data;
        var json = JsonSerializer.Serialize(data);
        return Task.Run(() =>
        {
            string encrypted;
            lock (_portableGate) { EnsureUnlocked(); encrypted = CryptoService.EncryptText(json, _password!); }
            WriteAtomically(encrypted);
            ResetActivity();
        });
    }

    /// <summary>
    /// Writing to a uniquely named temporary file and then moving it over the vault means a crash
    /// mid-write leaves the old vault whole.
    /// </summary>
    private void WriteAtomically(string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_vaultPath)!);
        var tmp = $"{_vaultPath}{StringTable.MgrVaultTempMid()}{Guid.NewGuid().ToString(StringTable.GuidFormat())}{StringTable.MgrVaultTempSfx()}";
        File.WriteAllText(tmp, content);
        File.Move(tmp, _vaultPath, overwrite: true);
        Tuples.PlatformHelper.HidePath(_vaultPath);
    }

    public string? SnapshotPasswordForBiometric()
    {
        EnsureUnlocked();
        lock (_portableGate) { return _password is null ? null : new string(_password); }
    }

    public void Log(VaultData data, string action, string details = "")
    {
        data.AuditLog.Add(new AuditLogEntry { Action = action, Details = details });
        if (data.AuditLog.Count > 500)
            data.AuditLog.RemoveRange(0, data.AuditLog.Count - 500);
    }

    public void EncryptIntoVault(string sourceFile, string destFile)
    {
        EnsureUnlocked();
        lock (_portableGate) { EnsureUnlocked(); CryptoService.EncryptFile(sourceFile, destFile, _password!); }
    }

    public void DecryptFromVault(string sourceFile, string destFile)
    {
        EnsureUnlocked();
        lock (_portableGate) { EnsureUnlocked(); CryptoService.DecryptFile(sourceFile, destFile, _password!); }
    }

    public byte[] DecryptFromVaultToBytes(string sourceFile)
    {
        EnsureUnlocked();
        lock (_portableGate) { EnsureUnlocked(); return CryptoService.DecryptFileToBytes(sourceFile, _password!); }
    }

    /// <summary>
    /// Securely deletes encrypted blobs in the vault files directory whose StoredName no FileEntry references.
    /// Blobs modified within the last 24 hours are skipped. Returns how many orphans were removed.
    /// </summary>
    public int SweepOrphanedFiles(VaultData data)
    {
        EnsureUnlocked();
        var referenced = new HashSet<string>(data.Files.Select(f => f.StoredName).Where(s => !string.IsNullOrEmpty(s)), StringComparer.OrdinalIgnoreCase);
        var cutoff = DateTime.UtcNow - TimeSpan.FromHours(24);
        int removed = 0;
        IEnumerable<string> candidates;
        try { candidates = Directory.EnumerateFiles(FilesDirectory, StringTable.MgrVaultEncPattern()); }
        catch (DirectoryNotFoundException) { return 0; }
        foreach (var path in candidates)
        {
            if (referenced.Contains(Path.GetFileName(path))) continue;
            // A file whose write time cannot be read is skipped rather than wiped.
            try { if (File.GetLastWriteTimeUtc(path) > cutoff) continue; } catch { continue; }   // grace window: skip recently written blobs
            if (SecureDelete.Wipe(path)) removed++;
        }
        return removed;
    }

    /// <summary>
    /// Removes a custom item with the vault files it holds (attachments and attachment-field
    /// values): wipes them, drops their records and records every deletion. The caller saves.
    /// </summary>
    public void PurgeCustomItem(VaultData data, Guid itemId)
    {
        var it = data.CustomItems.FirstOrDefault(i => i.Id == itemId);
        if (it == null) return;
        // The list is copied so file ids taken from field values can be added without altering the
        // item.
        var fileIds = new List<Guid>(it.AttachmentIds);
        var sec = data.CustomSections.FirstOrDefault(s => s.Id == it.SectionId);
        // File-type fields store a file id as a 32-digit "N" string keyed by the field's "N" id;
        // other formats are skipped.
        if (sec != null) foreach (var f in sec.Fields.Where(f => f.Type == CustomFieldType.Attachment))
            if (it.Values.TryGetValue(f.Id.ToString("N"), out var v) && Guid.TryParseExact(v, "N", out var g)) fileIds.Add(g);
        // Distinct stops an id that is both an attachment and a field value from being processed
        // twice.
        foreach (var fid in fileIds.Distinct())
        {
            var f = data.Files.FirstOrDefault(x => x.Id == fid);
            if (f != null)
            {
                // A failed wipe on disk does not block removing the file record.
                try { SecureDelete.Wipe(Path.Combine(FilesDirectory, f.StoredName)); } catch { }
                data.Files.RemoveAll(x => x.Id == fid);
            }
            // A deletion record is added even when no file record matched the id.
            data.Deletions.Add(new DeletionRecord { EntryId = fid });
        }
        // The item's own removal and deletion record come after its files, and nothing is saved
        // here.
        data.CustomItems.RemoveAll(i => i.Id == itemId);
        data.Deletions.Add(new DeletionRecord { EntryId = itemId });
    }

    /// <summary>A custom section, its items and their files go in one save.</summary>
    public async Task DeleteCustomSectionAsync(Guid sectionId)
    {
        var data = Load();
        var sec = data.CustomSections.FirstOrDefault(x => x.Id == sectionId);
        if (sec == null) return;
        // ToList snapshots the matches because PurgeCustomItem removes from CustomItems while the loop
        // runs.
        foreach (var it in data.CustomItems.Where(i => i.SectionId == sectionId).ToList()) PurgeCustomItem(data, it.Id);
        data.CustomSections.RemoveAll(x => x.Id == sectionId);
        data.Deletions.Add(new DeletionRecord { EntryId = sectionId });
        Log(data, "CustomSectionDeleted", sec.Name);
        // A single save covers every item, file and section removal, plus the log entry.
        await SaveAsync(data);
    }

    /// <summary>
    /// The password is swapped under the gate and the vault re-saved with it; if the save throws,
    /// the old password is restored so the key in memory still matches the file. The vault's files
    /// are encrypted with the master password too, so each listed one is then re-encrypted.
    /// </summary>
    public void ChangeMasterPassword(string currentPassword, string newPassword)
    {
        EnsureUnlocked();
        char[] oldPw;
        VaultData data;
        lock (_portableGate)
        {
            if (_password is null || !PasswordEquals(_password, currentPassword))
                throw new WrongPasswordException();
            oldPw = _password;
            _password = newPassword.ToCharArray();
        }
        // Load returns the cache here, since a file read would need the old password.
        data = Load(); // served from the in-memory cache
        try { Save(data); }
        catch { lock (_portableGate) { _password = oldPw; } throw; }
        lock (_portableGate)
            foreach (var path in data.Files.Select(f => Path.Combine(FilesDirectory, f.StoredName)).Where(File.Exists))
                AtomicFile.WriteAllBytes(path, CryptoService.Encrypt(CryptoService.DecryptFileToBytes(path, oldPw), _password!));
        Array.Clear(oldPw);
    }

    /// <summary>
    /// Both sides become UTF-8 bytes, compared in constant time and zeroed afterwards whatever the
    /// result.
    /// </summary>
    private static bool PasswordEquals(char[] a, string b)
    {
        var ba = System.Text.Encoding.UTF8.GetBytes(a);
        var bb = System.Text.Encoding.UTF8.GetBytes(b);
        try { return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(ba, bb); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(ba); System.Security.Cryptography.CryptographicOperations.ZeroMemory(bb); }
    }

    // ── Session security ────────────────────────────────────────────────────
    private void ClearPassword() { lock (_portableGate) { if (_password != null) Array.Clear(_password); _password = null; } }
    private void StartAutoLockTimer(int minutes)
    {
        _autoLockTimer?.Dispose();
        _autoLockMinutes = minutes;
        // Zero or a negative value turns auto-lock off.
        if (minutes <= 0) { _autoLockTimer = null; return; }
        // Idle time is checked every 30 seconds, so the lock may come up to 30 seconds after the
        // limit.
        _autoLockTimer = new System.Timers.Timer(30_000);
        _autoLockTimer.Elapsed += OnAutoLockTick;
        _autoLockTimer.Start();
    }

    public void CheckIdleAndLockIfNeeded()
    {
        if (!IsUnlocked || _autoLockMinutes <= 0) return;
        if ((DateTime.UtcNow - _lastActivity).TotalMinutes >= _autoLockMinutes)
        {
            Lock();
            _onAutoLock?.Invoke(this, EventArgs.Empty);
        }
    }

    // ── Unlock rate limiting ─────────────────────────────────────────────────
    // Failed unlocks persist in a file beside the vault, so a lockout survives
    // a close/reopen of the app. Throttling exists to defeat brute-force.
    private static readonly TimeSpan[] _lockoutSteps =
    {
        TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15),
    };
    private const int LockoutThreshold = 3;     // first wrong attempt + 2 retries are free

    private string LockoutFilePath => Path.Combine(Path.GetDirectoryName(_vaultPath)!, StringTable.MgrLockoutFile());

    /// <summary>
    /// Non-null when the throttle is currently engaged and the caller must wait
    /// before another attempt. The returned TimeSpan is the remaining wait.
    /// </summary>
    public TimeSpan? GetLockoutRemaining()
    {
        var state = ReadLockout();
        if (state.FailedAttempts < LockoutThreshold) return null;
        // Three failures give a 30 second wait, four give 1 minute, five 5 minutes, and six or
        // more stay at 15 minutes.
        var step = _lockoutSteps[Math.Min(state.FailedAttempts - LockoutThreshold, _lockoutSteps.Length - 1)];
        var remaining = step - (DateTime.UtcNow - state.LastFailedUtc);
        return remaining > TimeSpan.Zero ? remaining : null;
    }

    private LockoutState ReadLockout()
    {
        if (!File.Exists(LockoutFilePath)) return new LockoutState();
        // An unreadable or corrupt lockout file counts as the maximum lockout from when the file
        // was last written, so garbling it does not reset the throttle and the wait still ends.
        try { return JsonSerializer.Deserialize<LockoutState>(File.ReadAllText(LockoutFilePath)) ?? FreshLockout(); }
        catch { return FreshLockout(); }
    }

    private LockoutState FreshLockout() => new() { FailedAttempts = LockoutThreshold + _lockoutSteps.Length - 1, LastFailedUtc = File.GetLastWriteTimeUtc(LockoutFilePath) };

    private void RecordFailedAttempt()
    {
        var state = ReadLockout();
        state.FailedAttempts++;
        state.LastFailedUtc = DateTime.UtcNow;
        // A failed write is ignored, so the attempt is then not counted.
        try { AtomicFile.WriteAllText(LockoutFilePath, JsonSerializer.Serialize(state)); } catch { }
    }

    private void ResetLockout()
    {
        try { if (File.Exists(LockoutFilePath)) File.Delete(LockoutFilePath); } catch { }
    }

    private void EnsureUnlocked()
    {
        if (!IsUnlocked) throw new InvalidOperationException(StringTable.MgrVaultNotUnlocked());
    }

    private sealed class LockoutState
    {
        [System.Text.Json.Serialization.JsonPropertyName("FailedAttempts")] public int FailedAttempts { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("LastFailedUtc")] public DateTime LastFailedUtc { get; set; }
    }

    private void OnAutoLockTick(object? sender, System.Timers.ElapsedEventArgs e) => CheckIdleAndLockIfNeeded();
}

public sealed class WrongPasswordException : Exception { }

/// <summary>
/// Thrown by Unlock when too many recent wrong attempts have tripped the
/// persistent, escalating lockout. RemainingTime is how long to wait before
/// another attempt is accepted.
/// </summary>
public sealed partial class VaultLockedOutException : Exception
{
    public TimeSpan RemainingTime { get; }
    /// <summary>
    /// Values are rounded up, so 61 seconds shows as 2 minutes and 0.4 seconds as 1 second.
    /// </summary>
    public static string FormatMessage(TimeSpan remaining) => remaining.TotalMinutes >= 1
        ? $"{StringTable.MgrLockoutPrefix()}{Math.Ceiling(remaining.TotalMinutes)}{StringTable.MgrLockoutMinutesSuffix()}"
        : $"{StringTable.MgrLockoutPrefix()}{Math.Ceiling(remaining.TotalSeconds)}{StringTable.MgrLockoutSecondsSuffix()}";
}
