namespace SecureVault.Shared.Models;

/// <summary>
/// The decrypted vault, stored as JSON with default System.Text.Json options. Collections are never
/// null, ids default to a new Guid and timestamps to the moment of creation.
/// </summary>
public class VaultData
{
    /// <summary>Format marker; only a merge takes the larger of two.</summary>
    public int Version { get; set; } = 1;
    public List<PasswordEntry> Passwords { get; set; } = new();
    public List<NoteEntry> Notes { get; set; } = new();
    public List<CardEntry> Cards { get; set; } = new();
    public List<FileEntry> Files { get; set; } = new();
    public List<CustomSection> CustomSections { get; set; } = new();
    public List<CustomItem> CustomItems { get; set; } = new();
    public List<AuditLogEntry> AuditLog { get; set; } = new();
    public List<DeletionRecord> Deletions { get; set; } = new();
    public VaultSettings Settings { get; set; } = new();
}

public class VaultSettings
{
    /// <summary>Minutes of inactivity before the vault locks; 0 turns auto-lock off.</summary>
    public int AutoLockMinutes { get; set; } = 5;

    /// <summary>Seconds before a copied secret is cleared from the clipboard; 0 never clears it.</summary>
    public int ClipboardClearSec { get; set; } = 30;
}

/// <summary>An entry that a merge matches by Id, keeping the copy updated last.</summary>
public interface IVaultEntry
{
    Guid Id { get; }
    DateTime UpdatedAt { get; }
}

public class PasswordEntry : IVaultEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Url { get; set; } = "";
    public string Notes { get; set; } = "";
    public string TotpSecret { get; set; } = "";
    public PasswordStrength Strength { get; set; }
    public bool IsFavourite { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public List<PasswordHistoryEntry> History { get; set; } = new();
}

public class PasswordHistoryEntry
{
    public string Password { get; set; } = "";
    public DateTime ChangedAt { get; set; } = DateTime.UtcNow;
}

public class NoteEntry : IVaultEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "";
    /// <summary>FlowDocument XAML on the desktop, plain text on the phone.</summary>
    public string Content { get; set; } = "";
    public string Color { get; set; } = "#4F8EF7";
    public bool IsPinned { get; set; }
    public bool IsFavourite { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class CardEntry : IVaultEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string CardholderName { get; set; } = "";
    public string CardNumber { get; set; } = "";
    public string ExpiryMonth { get; set; } = "";
    public string ExpiryYear { get; set; } = "";
    public string Cvv { get; set; } = "";
    /// <summary>Untranslated key: "Visa", "Mastercard", "Amex" or "Iná".</summary>
    public string CardType { get; set; } = "Visa";
    public string Notes { get; set; } = "";
    public bool IsFavourite { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class FileEntry : IVaultEntry
{
    /// <summary>Its "N" form is the remote file id and the value of attachment fields.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string OriginalName { get; set; } = "";
    /// <summary>Bare file name ("&lt;guid&gt;.svenc") inside the vault's files directory.</summary>
    public string StoredName { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;
    // A stored file never changes, so its age is its last update.
    DateTime IVaultEntry.UpdatedAt => AddedAt;
}

public class CustomSection : IVaultEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "📂";
    public string Color { get; set; } = "#4F8EF7";
    public List<CustomFieldDef> Fields { get; set; } = new();
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class CustomFieldDef
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Label { get; set; } = "";
    public CustomFieldType Type { get; set; }
    public bool Required { get; set; }
    /// <summary>The choices of a Choice field.</summary>
    public List<string> Options { get; set; } = new();
}

public class CustomItem : IVaultEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SectionId { get; set; }
    public string Title { get; set; } = "";
    public string Notes { get; set; } = "";
    public List<string> Tags { get; set; } = new();
    /// <summary>Field values keyed by the field id's "N" form.</summary>
    public Dictionary<string, string> Values { get; set; } = new();
    public bool IsFavourite { get; set; }
    public List<Guid> AttachmentIds { get; set; } = new();
    public List<CustomItemHistoryEntry> History { get; set; } = new();
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class CustomItemHistoryEntry
{
    public string Title { get; set; } = "";
    public string Notes { get; set; } = "";
    public Dictionary<string, string> Values { get; set; } = new();
    public DateTime ChangedAt { get; set; } = DateTime.UtcNow;
}

public class AuditLogEntry
{
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string Action { get; set; } = "";
    public string Details { get; set; } = "";
}

/// <summary>Marks an entry as deleted so that a merge drops it from the other copy too.</summary>
public class DeletionRecord
{
    public Guid EntryId { get; set; }
    public DateTime DeletedAt { get; set; } = DateTime.UtcNow;
}
