using System.Security.Cryptography;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.Tests;

public class SharingTests
{
    [Fact]
    public void ShareEntry_OnlyWrappedMembersCanRead_AndAccessCanBeGranted()
    {
        var (ownerPub, ownerPriv) = SharingService.GenerateKeyPair();
        var (memberPub, memberPriv) = SharingService.GenerateKeyPair();
        var org = new Organization { Name = "Team" };
        var entry = new PasswordEntry { Title = "Router", Password = "pw" };

        var item = SharingService.ShareEntry(org.Id, "owner", entry, new Dictionary<string, string> { ["owner"] = ownerPub });
        Assert.Equal(SharedVaultItemTypes.Password, item.ItemType);
        Assert.Equal("Router", SharingService.DecryptEntry(item, "owner", ownerPriv).Title);
        Assert.Throws<InvalidOperationException>(() => SharingService.Decrypt(item, "member", memberPriv));

        SharingService.GrantAccess(item, "owner", ownerPriv, "member", memberPub);
        Assert.Equal("pw", SharingService.DecryptEntry(item, "member", memberPriv).Password);

        // The tag binds the item to its organization.
        item.OrganizationId = new Organization().Id;
        Assert.Throws<CryptographicException>(() => SharingService.Decrypt(item, "member", memberPriv));
    }
}
