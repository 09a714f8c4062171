namespace FenlaTra.Core;

/// <summary>One whole maintenance run, accumulated across phases.</summary>
/// <param name="Canceled">True when the run was canceled.</param>
public sealed record MaintenanceResult(
    Guid Id,
    DateTimeOffset At,
    IReadOnlyList<ModuleResult> Modules,
    DiagnosticSnapshot Diagnostics,
    Measurement<ProcessSnapshot> Processes,
    Measurement<IReadOnlyList<StartupEntry>> Startup,
    CleanerScan Cleaner,
    HardwareInfo Hardware,
    bool Canceled,
    double Seconds)
{
    /// <summary>The run's events. Empty by default.</summary>
    public IReadOnlyList<MaintenanceEvent> Events { get; init; } = [];
}
