namespace FenlaTra.Core;

/// <summary>
/// One consolidated diagnostic read. Each source carries its own measurement state, so one source
/// can fail while the others stay available.
/// </summary>
public sealed record DiagnosticSnapshot(
    Measurement<CpuData> Cpu,
    Measurement<MemoryData> Memory,
    Measurement<IReadOnlyList<VolumeData>> Volumes,
    Measurement<WindowsData> Windows);

/// <summary>One fixed volume. An unavailable volume keeps its root and carries no sizes.</summary>
public sealed record VolumeData(string Root, string Label, long TotalBytes, long FreeBytes, Availability State, string? Detail = null)
{
    /// <summary>Zero total gives NaN; 25 free of 100 gives 75.</summary>
    public double UsedPercent => TotalBytes <= 0 ? double.NaN : 100.0 * (TotalBytes - FreeBytes) / TotalBytes;
}

/// <summary>Windows edition, version and architecture, with the processor model when known.</summary>
public sealed record WindowsData(string Name, string Version, string Architecture, string? CpuName);

public static class MetricMath
{
    private static readonly string[] Units = ["Kio", "Mio", "Gio", "Tio"];

    /// <summary>Binary units in French notation, which LocalText renders as KiB, MiB… in English.</summary>
    public static string Size(ulong bytes)
    {
        if (bytes < 1024) return $"{bytes} o";
        double value = bytes;
        var unit = -1;
        while (value >= 1024 && unit < Units.Length - 1) { value /= 1024; unit++; }
        return $"{value:0.0} {Units[unit]}";
    }

    public static string StateLabel(Availability state) => LocalText.Get("Status_" + state);
}
