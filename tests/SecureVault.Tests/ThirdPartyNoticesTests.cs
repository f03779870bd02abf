using SecureVault.Shared.Services;

namespace SecureVault.Tests;

public class ThirdPartyNoticesTests
{
    [Fact]
    public void Notices_AreShippedInTheLibrary() =>
        Assert.Contains("Konscious.Security.Cryptography.Argon2", ThirdPartyNotices.GetText());
}
