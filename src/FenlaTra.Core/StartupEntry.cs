namespace FenlaTra.Core;

/// <summary>One current-user or all-user startup registration.</summary>
public sealed record StartupEntry(
    string Name,
    string Origin,
    string Command,
    string ActivationState);
