namespace SecureVault.Shared.Models;

public class PullVaultResult
{
    public bool ExistsRemotely { get; set; }
    public string? CipherTextBase64 { get; set; }
    public long Version { get; set; }
}

public class PushVaultResult
{
    public bool Success { get; set; }
    /// <summary>The server holds a newer version; its version and blob come with it.</summary>
    public bool Conflict { get; set; }
    public long Version { get; set; }
    public string? RemoteCipherTextBase64 { get; set; }
}

public class RemoteFileMeta
{
    /// <summary>The "N" form of the <see cref="FileEntry.Id"/> it was pushed under.</summary>
    public string FileId { get; set; } = "";
}

/// <summary>An item shared with an organization: encrypted once, its key wrapped for each member.</summary>
public class SharedVaultItem
{
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string CreatedByUserId { get; set; } = "";
    public string ItemType { get; set; } = "";
    public string CipherTextBase64 { get; set; } = "";
    public Dictionary<string, string> WrappedKeysByUserId { get; set; } = new();
}

public static class SharedVaultItemTypes
{
    public const string Password = "password";
}
