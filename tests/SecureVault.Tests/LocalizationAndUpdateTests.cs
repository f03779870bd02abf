using SecureVault.Shared.Services;

namespace SecureVault.Tests;

[Collection(ProcessWide.Name)]
public class LocalizationAndUpdateTests
{
    [Fact]
    public void Localization_RemembersTheLanguageAndTranslatesKeys()
    {
        using var dir = new TempDir();
        try
        {
            File.WriteAllText(dir.File("language.json"), "{\"Lang\":\"de\"}");
            Loc.Init(dir.Path);
            Assert.Equal("de", Loc.Language);
            Assert.Equal("Speichern", Loc.T("common.save"));
            Assert.Equal("Nový {0}", Loc.T("Nový {0}"));

            Loc.SetLanguage("xx");
            Assert.Equal("de", Loc.Language);
            Loc.SetLanguage("en");
            Assert.Equal("common.save", Loc.T("common.save"));
            Assert.Equal("Nový 3", Loc.T("Nový {0}", 3));
            Assert.Contains("\"en\"", File.ReadAllText(dir.File("language.json")));

            // A language that is not offered falls back as if no file existed.
            File.WriteAllText(dir.File("language.json"), "{\"Lang\":\"xx\"}");
            Loc.Init(dir.Path);
            Assert.Contains(Loc.Available, a => a.Code == Loc.Language);
        }
        finally { Loc.SetLanguage("en"); }
    }

    [Theory]
    [InlineData("{\"version\":\"2.1.0\",\"downloadUrl\":\"https://example.org/dl\"}", "https://example.org/dl")]
    [InlineData("{\"Version\":\"2.0.1.7\"}", "https://")]
    [InlineData("{\"version\":\"2.0.0.9\"}", null)]
    [InlineData("{\"version\":\"x\"}", null)]
    [InlineData("not json", null)]
    public void UpdateManifest_OffersOnlyANewerRelease(string manifest, string? linkStart)
    {
        var info = UpdateCheckService.Evaluate(manifest, new Version(2, 0, 0, 5));
        if (linkStart is null) Assert.Null(info);
        else Assert.StartsWith(linkStart, info!.DownloadUrl);
    }
}
