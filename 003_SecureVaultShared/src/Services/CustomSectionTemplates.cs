using SecureVault.Shared.Models;

namespace SecureVault.Shared.Services;

/// <summary>
/// Starting points for a new custom section. Names and labels are translation keys, passed through
/// <see cref="Loc.T"/> by the editors.
/// </summary>
public static class CustomSectionTemplates
{
    public sealed record Template(string Key, string Icon, string Name);

    public static readonly IReadOnlyList<Template> All = new[]
    {
        new Template("customers", "👥", "Zákazníci"),
        new Template("servers", "🖥️", "Servery"),
        new Template("licenses", "🔑", "Licencie"),
    };

    /// <summary>A new section filled from the template; an unknown key gives an empty section.</summary>
    public static CustomSection Build(string key)
    {
        static CustomFieldDef F(string label, CustomFieldType type, bool required = false, params string[] options)
            => new() { Label = label, Type = type, Required = required, Options = options.ToList() };

        return key switch
        {
            "customers" => new CustomSection
            {
                Name = "Zákazníci", Icon = "👥", Color = "#34D399",
                Fields = { F("Meno", CustomFieldType.Text, true), F("E-mail", CustomFieldType.Email), F("Telefón", CustomFieldType.Phone), F("Adresa", CustomFieldType.Multiline) },
            },
            "servers" => new CustomSection
            {
                Name = "Servery", Icon = "🖥️", Color = "#A78BFA",
                Fields = { F("Adresa", CustomFieldType.Url, true), F("Port", CustomFieldType.Number), F("Prihlásenie", CustomFieldType.Login), F("SSH kľúč", CustomFieldType.Secret) },
            },
            "licenses" => new CustomSection
            {
                Name = "Licencie", Icon = "🔑", Color = "#FB923C",
                Fields = { F("Licenčný kľúč", CustomFieldType.Secret, true), F("Platná do", CustomFieldType.Date), F("Typ", CustomFieldType.Choice, false, "Osobná", "Firemná") },
            },
            _ => new CustomSection(),
        };
    }
}
