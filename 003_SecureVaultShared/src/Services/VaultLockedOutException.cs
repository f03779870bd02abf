namespace SecureVault.Shared.Services;

public sealed partial class VaultLockedOutException
{
    /// <summary>The message is the one <see cref="FormatMessage"/> gives, so pages that show only
    /// the message still tell how long to wait.</summary>
    public VaultLockedOutException(TimeSpan remaining) : base(FormatMessage(remaining))
    {
        RemainingTime = remaining;
    }
}
