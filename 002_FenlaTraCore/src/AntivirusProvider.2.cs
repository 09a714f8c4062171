namespace FenlaTra.Core;

/// <summary>Fournisseur antivirus normalisé depuis Windows Security Center.</summary>
public sealed record AntivirusProvider(
    string DisplayName,
    AntivirusState State,
    bool? RealTimeProtection,
    DateTimeOffset? SampleTime);
