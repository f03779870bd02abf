using System;

namespace SecureVault.Shared.Models;

public class License
{
    public LicenseTier Tier { get; set; }

    /// <summary>For Business licenses: the id of the organization this license belongs to.</summary>
    public string? OrganizationId { get; set; }

    /// <summary>The UTC time the license expires. Null means it does not expire.</summary>
    public DateTime? ExpiresAtUtc { get; set; }

    /// <summary>The account email this license was activated under.</summary>
    public string? AccountEmail { get; set; }

    /// <summary>
    /// Counts only when the tier is Business and the expiry is unset or still in the future.
    /// </summary>
    public bool IsBusinessActive => Tier == LicenseTier.Business && (ExpiresAtUtc == null || ExpiresAtUtc > DateTime.UtcNow);
}
