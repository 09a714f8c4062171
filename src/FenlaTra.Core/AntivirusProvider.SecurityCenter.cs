namespace FenlaTra.Core;

/// <summary>Fournisseur antivirus normalisé depuis Windows Security Center.</summary>
public sealed partial record AntivirusProvider
{
    public string DisplayName => Name;
    public bool? RealTimeProtection { get; init; }
    public DateTimeOffset? SampleTime { get; init; }
}
