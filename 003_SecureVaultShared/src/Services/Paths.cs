namespace SecureVault.Shared.Services;

/// <summary>Where the localization setting is kept and which language needs no table.</summary>
internal static class Paths
{
    /// <summary>File name of the chosen language, in the profile (vault) directory.</summary>
    public const string LocalizationFile = "language.json";

    /// <summary>The code in <see cref="Loc.Available"/> that has no table; its keys are shown as given.</summary>
    public const string DefaultLanguage = "en";
}
