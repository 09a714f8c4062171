/*
 * Wraps a measured value with its availability, time and source, and reports it as stale once too
 * old; the CPU and memory records are payloads.
 */
namespace FenlaTra.Core;

public sealed record Measurement<T>(
    T? Value,
    Availability State,
    DateTimeOffset MeasuredAt,
    string Source,
    string? Detail = null) where T : class
{
    public Availability EffectiveState(DateTimeOffset now, TimeSpan maximumAge)
    {
        // Only a present Available or Partial value goes stale; age exactly equal to maximumAge
        // stays fresh.
        if (Value is not null && State is Availability.Available or Availability.Partial && now - MeasuredAt > maximumAge)
            return Availability.Stale;
        return State;
    }

    /// <summary>
    /// Stamps the current UTC time, but with a null value the result never turns stale and stays
    /// Unavailable.
    /// </summary>
    public static Measurement<T> Missing(string source, string detail)
        => new(null, Availability.Unavailable, DateTimeOffset.UtcNow, source, detail);
}

public sealed record CpuData(double UsedPercent, int LogicalProcessors, double SampleMilliseconds);
public sealed record MemoryData(ulong TotalBytes, ulong UsedBytes, ulong? CommitTotalBytes = null, ulong? CommitLimitBytes = null, ulong? SystemCacheBytes = null)
{
    /// <summary>
    /// A zero total gives NaN instead of a division by zero; for example, 4 used of 16 gives 25.
    /// </summary>
    public double UsedPercent => TotalBytes == 0 ? double.NaN : 100.0 * UsedBytes / TotalBytes;
}
