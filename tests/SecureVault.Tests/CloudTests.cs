using CloudServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.Tests;

/// <summary>Runs stubs/CloudServer on a free loopback port for the tests of its clients.</summary>
public sealed class CloudServerFixture : IAsyncLifetime
{
    public StringWriter Mail { get; } = new();
    public WebApplication App { get; }
    public string BaseUrl => App.Urls.First();

    public CloudServerFixture() => App = CloudServerApp.Create(new[] { "--urls", "http://127.0.0.1:0" }, Mail);

    public Task InitializeAsync() => App.StartAsync();
    public async Task DisposeAsync() => await App.DisposeAsync();
}

public class CloudTests(CloudServerFixture server) : IClassFixture<CloudServerFixture>
{
    private LicenseService Client(TempDir? profile = null)
    {
        var c = new LicenseService { ServerBaseUrl = server.BaseUrl };
        if (profile is not null) c.Init(profile.Path);
        return c;
    }

    private static string NewEmail() => $"u{Guid.NewGuid():N}@example.org";

    [Fact]
    public async Task Account_RegisterLoginRefreshAndCheckout()
    {
        using var profile = new TempDir();
        var email = NewEmail();
        var client = Client(profile);
        Assert.True(await client.RegisterAsync(email, "pw-1"));
        Assert.False(await Client().RegisterAsync(email, "other"));
        Assert.Equal((LicenseTier.Free, email), (client.Current.Tier, client.Current.AccountEmail));

        Assert.False(await Client().LoginAsync(email, "wrong"));
        var again = Client(profile);
        Assert.Equal(client.AccessToken, again.AccessToken);
        Assert.True(await again.LoginAsync(email, "pw-1"));
        Assert.NotEqual(client.AccessToken, again.AccessToken);

        // Checkout takes no payment here: the plan stays Free until a paid tier is set.
        Assert.NotNull(await client.StartBusinessCheckoutAsync());
        await client.RefreshFromServerAsync();
        Assert.Equal(LicenseTier.Free, client.Current.Tier);
        server.App.Services.GetRequiredService<CloudStore>().SetTier(email, "Business");
        await client.RefreshFromServerAsync();
        Assert.True(client.Current.IsBusinessActive);
    }

    [Fact]
    public async Task Refresh_WithATokenTheServerDoesNotKnow_SignsOut()
    {
        using var profile = new TempDir();
        File.WriteAllText(profile.File("license.json"), "{\"AccessToken\":\"stale\",\"UserId\":\"u1\",\"LastSyncedVaultVersion\":4}");
        var client = Client(profile);
        Assert.Equal(4, client.LastSyncedVaultVersion);
        await client.RefreshFromServerAsync();
        Assert.Null(client.AccessToken);
        Assert.Equal(0, client.LastSyncedVaultVersion);
        Assert.Null(await client.StartBusinessCheckoutAsync());
        Assert.DoesNotContain("stale", File.ReadAllText(profile.File("license.json")));
    }

    [Fact]
    public async Task VaultSync_PushPullAndAStaleVersionConflict()
    {
        var email = NewEmail();
        var phone = Client();
        await phone.RegisterAsync(email, "pw-1");
        var desktop = Client();
        await desktop.LoginAsync(email, "pw-1");

        Assert.False((await phone.PullVaultAsync())!.ExistsRemotely);
        var first = await phone.PushVaultAsync("blob-1", expectedVersion: 0);
        Assert.Equal((true, 1L), (first.Success, first.Version));

        var pulled = await desktop.PullVaultAsync();
        Assert.Equal((true, "blob-1", 1L), (pulled!.ExistsRemotely, pulled.CipherTextBase64, pulled.Version));
        Assert.True((await desktop.PushVaultAsync("blob-2", desktop.LastSyncedVaultVersion)).Success);

        var stale = await phone.PushVaultAsync("blob-3", phone.LastSyncedVaultVersion);
        Assert.Equal((false, true, 2L, "blob-2"), (stale.Success, stale.Conflict, stale.Version, stale.RemoteCipherTextBase64));
        Assert.Equal(1, phone.LastSyncedVaultVersion);
        Assert.False((await Client().PushVaultAsync("x")).Success);
    }

    [Fact]
    public async Task RemoteFiles_PutListGetDelete()
    {
        var client = Client();
        var email = NewEmail();
        await client.RegisterAsync(email, "pw-1");
        var id = Guid.NewGuid().ToString("N");
        // Remote files are Business-only.
        Assert.False(await client.PushFileAsync(id, new byte[] { 1, 2, 3 }));
        server.App.Services.GetRequiredService<CloudStore>().SetTier(email, "Business");
        Assert.Empty((await client.ListRemoteFilesAsync())!);
        Assert.True(await client.PushFileAsync(id, new byte[] { 1, 2, 3 }));
        Assert.Equal(id, Assert.Single((await client.ListRemoteFilesAsync())!).FileId);
        Assert.Equal(new byte[] { 1, 2, 3 }, await client.PullFileAsync(id));
        Assert.True(await client.DeleteRemoteFileAsync(id));
        Assert.True(await client.DeleteRemoteFileAsync(id));
        Assert.Null(await client.PullFileAsync(id));
    }

    [Fact]
    public async Task ForgotAndReset_TheMailedTokenWorksOnce()
    {
        var email = NewEmail();
        await Client().RegisterAsync(email, "old-pw");
        Assert.True(await Client().ForgotPasswordAsync(email));
        var token = server.Mail.ToString().Split('\n').Last(l => l.Contains(email)).Split("token ")[1].Trim();

        Assert.True(await Client().ResetPasswordAsync(token, "new-pw"));
        Assert.False(await Client().ResetPasswordAsync(token, "again"));
        Assert.False(await Client().LoginAsync(email, "old-pw"));
        Assert.True(await Client().LoginAsync(email, "new-pw"));
    }

    [Fact]
    public async Task BreachCheck_CountsAListedPasswordOnly()
    {
        Environment.SetEnvironmentVariable("SECUREVAULT_BREACH_API", server.BaseUrl + "/range/");
        Assert.Equal(9545824, await BreachCheckService.CheckAsync("password"));
        Assert.Equal(0, await BreachCheckService.CheckAsync("correct horse battery staple 7"));
        Assert.Equal(0, await BreachCheckService.CheckAsync(""));
    }
}
