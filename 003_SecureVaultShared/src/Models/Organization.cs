/*
 * Defines two plain data records: an organization with a name and owner user id, and a membership
 * that ties a user, email, role and public key to an organization by its id. Each record gets a
 * new GUID string id and a UTC creation or join time when constructed.
 */
using System;
using App.Localization;

namespace SecureVault.Shared.Models;

public class Organization
{
    public string Id { get; set; } = Guid.NewGuid().ToString(StringTable.GuidFormat());
    public string Name { get; set; } = string.Empty;
    public string OwnerUserId { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

public class OrgMember
{
    public string Id { get; set; } = Guid.NewGuid().ToString(StringTable.GuidFormat());
    public string OrganizationId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public OrgRole Role { get; set; } = OrgRole.Member;
    public string PublicKeyBase64 { get; set; } = string.Empty;
    public DateTime JoinedAtUtc { get; set; } = DateTime.UtcNow;
}
