using FenlaTra.Core;

namespace FenlaTra.App;

/// <summary>One measurement as the History page lists it; a missing value reads "—".</summary>
public sealed record TrendRow(TrendPoint Point)
{
    public string Time => Point.At.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
    public string Machine => $"CPU {Percent(Point.SystemCpuPercent)} · RAM {Percent(Point.MemoryUsedPercent)} · {(Point.PhysicalAvailableBytes is { } free ? MetricMath.Size(free) : "—")} disponibles";
    public string ProgramCost => $"FENLATRA · CPU {Percent(Point.AppCpuPercent)} · {(Point.AppWorkingSetBytes is { } bytes ? MetricMath.Size((ulong)Math.Max(bytes, 0)) : "—")} résidents";
    private static string Percent(double? value) => value is { } x ? $"{x:0.0} %" : "—";
}

/// <summary>One security provider as reported by Windows Security Center.</summary>
public sealed record ProviderRow(string Name, string State, string Signatures, string RealTime, string Timestamp);
