namespace FenlaTra.Core;

/// <summary>Immutable process usage values. Missing values are unavailable, not zero.</summary>
public sealed record ProcessUsage(
    int Id,
    string Name,
    long? WorkingSetBytes,
    double? CpuPercent,
    Availability State,
    string Detail);

/// <summary>Collection result for the top process measurements.</summary>
public sealed record ProcessSnapshot(
    IReadOnlyList<ProcessUsage> Processes,
    int EnumeratedCount,
    int CpuUnavailableCount,
    double IntervalSeconds);
