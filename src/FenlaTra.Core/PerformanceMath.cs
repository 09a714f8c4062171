/*
 * Turns two cumulative CPU-time readings in milliseconds into a share of all logical processors
 * over a wall-clock interval, giving null for invalid inputs or results; ProcessCpu forwards to
 * CpuPercent only when both samples share one identity and both readings exist.
 */
namespace FenlaTra.Core;

/// <summary>Validates CPU samples without using process priority or affinity as inputs.</summary>
public static class PerformanceMath
{
    public static double? CpuPercent(
        double previousMilliseconds,
        double currentMilliseconds,
        double elapsedSeconds,
        int logicalProcessors)
    {
        if (
            !double.IsFinite(previousMilliseconds)
            || !double.IsFinite(currentMilliseconds)
            || !double.IsFinite(elapsedSeconds)
            || previousMilliseconds < 0
            || currentMilliseconds < previousMilliseconds
            || elapsedSeconds <= 0
            || logicalProcessors <= 0
        )
        {
            return null;
        }

        // For example, 500 ms of CPU time over 1 second on 4 processors gives 500 / 1000 / 4 * 100
        // = 12.5.
        var value = (currentMilliseconds - previousMilliseconds)
            / (elapsedSeconds * 1_000)
            / logicalProcessors
            * 100;

        // A result above 100, such as 5000 ms over 1 second on 4 processors, becomes null rather
        // than being clamped.
        return double.IsFinite(value) && value is >= 0 and <= 100 ? value : null;
    }

    public static double? ProcessCpu(
        long? previousIdentity,
        long? currentIdentity,
        double? previousCpu,
        double? currentCpu,
        double elapsedSeconds,
        int processors)
    {
        if (
            previousIdentity is not { } id
            || currentIdentity != id
            || previousCpu is not { } before
            || currentCpu is not { } after
        )
        {
            return null;
        }

        return CpuPercent(before, after, elapsedSeconds, processors);
    }
}
