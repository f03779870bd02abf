namespace SecureVault.Tests;

/// <summary>Tests that change process-wide state (the language, the MAUI application and its
/// services) run one after another.</summary>
[CollectionDefinition(Name)]
public sealed class ProcessWide
{
    public const string Name = "Process-wide state";
}
