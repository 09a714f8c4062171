namespace FenlaTra.Core;

/// <summary>Local read-only antivirus provider facts.</summary>
public sealed partial record AntivirusProvider(
    string Name,
    AntivirusState State,
    bool? SignaturesCurrent,
    string? ReportedTimestamp);
