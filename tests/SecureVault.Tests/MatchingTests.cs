using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.Tests;

public class MatchingTests
{
    private static readonly PasswordEntry Google = new() { Title = "Google", Url = "https://google.com/login" };
    private static readonly PasswordEntry Phish = new() { Title = "Google?", Url = "https://google.com.evil.net" };
    private static readonly PasswordEntry Bbc = new() { Title = "BBC", Url = "www.bbc.co.uk" };
    private static readonly PasswordEntry Chat = new() { Title = "WhatsApp Web", Url = "" };
    private static readonly PasswordEntry[] All = { Google, Phish, Bbc, Chat };

    [Fact]
    public void Match_ByWebHost_ThenByAndroidPackage()
    {
        Assert.Equal(new[] { Google }, CredentialMatcher.Match(All, new() { WebDomain = "accounts.google.com" }));
        Assert.Equal(new[] { Bbc }, CredentialMatcher.Match(All, new() { IosServiceIdentifiers = new[] { "https://news.bbc.co.uk/x" } }));
        // An app request falls back to the package labels, then to title words.
        Assert.Equal(new[] { Google }, CredentialMatcher.Match(All, new() { AndroidPackage = "com.google" }));
        Assert.Equal(new[] { Chat }, CredentialMatcher.Match(All, new() { AndroidPackage = "com.whatsapp" }));
        // A web host present means no package heuristics.
        Assert.Empty(CredentialMatcher.Match(All, new() { WebDomain = "whatsapp.net", AndroidPackage = "com.whatsapp" }));
    }

    [Theory]
    [InlineData("https://User@Accounts.Google.com:443/path?q=1", "google.com")]
    [InlineData("google.com", "google.com")]
    [InlineData("shop.example.co.uk.", "example.co.uk")]
    [InlineData(null, null)]
    [InlineData("localhost", null)]
    [InlineData("http://192.168.0.1/admin", null)]
    [InlineData("http://[::1]:8080/", null)]
    public void RegistrableDomain_ReducesHostsAndUrls(string? input, string? expected)
    {
        Assert.Equal(expected, CredentialMatcher.RegistrableDomain(input));
        if (expected is not null) Assert.Equal(expected, CredentialMatcher.RegistrableDomain(expected));
    }

    [Fact]
    public void AndroidPackage_NeedsEveryBrandLabel()
    {
        Assert.True(CredentialMatcher.AndroidPackageMatchesDomain("com.whatsapp", "web.whatsapp.net"));
        Assert.False(CredentialMatcher.AndroidPackageMatchesDomain("com.whats", "whatsapp.net"));
        Assert.False(CredentialMatcher.AndroidPackageMatchesDomain("", "whatsapp.net"));
        Assert.True(CredentialMatcher.AndroidPackageMatchesDomain("uk.co.example.app", "example.co.uk"));
    }
}
