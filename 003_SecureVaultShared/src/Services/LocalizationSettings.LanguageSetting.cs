/*
 * Private JSON shape for Loc that maps a nullable Language value to the JSON property Lang.
 */
using System.Text.Json.Serialization;

namespace SecureVault.Shared.Services;

public static partial class Loc
{
    private sealed class LanguageSetting
    {
        [JsonPropertyName("Lang")]
        public string? Language { get; set; }
    }
}
