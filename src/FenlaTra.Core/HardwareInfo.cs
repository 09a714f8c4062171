namespace FenlaTra.Core;

/// <summary>Hardware facts from the elevated helper: physical core count, per-local-volume disk detail,
/// reboot-required evidence, evidence lines and the helper's own cost.</summary>
/// <param name="PhysicalCores">Null when unreadable.</param>
/// <param name="Disks">One entry per local volume.</param>
/// <param name="Reboot">The reboot-required evidence, or null when unreadable.</param>
/// <param name="Detail">Evidence lines.</param>
/// <param name="HelperCpuMs">The elevated hardware helper's own CPU time. 0 when not measured.</param>
/// <param name="HelperPeakBytes">The helper's peak memory in bytes. 0 when not measured.</param>
public sealed record HardwareInfo(
    int? PhysicalCores,
    IReadOnlyList<HardwareDisk> Disks,
    string? Reboot,
    string Detail,
    double HelperCpuMs = 0,
    long HelperPeakBytes = 0)
{
    /// <summary>Findings from what the helper measured — empty by default.</summary>
    public IReadOnlyList<HealthFinding> Findings { get; init; } = [];
}
