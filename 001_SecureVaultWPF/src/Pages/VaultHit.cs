using System.Windows.Media;

namespace SecureVault.WPF.Pages;

/// <summary>Jeden výsledok globálneho hľadania: typ, farba, nadpis, detail a akcia na otvorenie.</summary>
internal sealed record VaultHit(string Kind, Color Accent, string Title, string Sub, Action Open);
