using FenlaTra.Core;

namespace FenlaTra.Governance;

/// <summary>
/// Compares two cleaner work costs only in the same units: a thread-based percent never stands in
/// for a global one, and a non-finite value never passes.
/// </summary>
public static class CleanerWorkCostEvidence
{
    public const double RelativeTolerance = 0.03;

    public static bool WithinDeterministicTolerance(CleanerWorkCost expected, CleanerWorkCost actual)
        => Close(expected.ThreadCpuMilliseconds, actual.ThreadCpuMilliseconds)
           && Close(expected.ThreadCpuPercentOfMachine, actual.ThreadCpuPercentOfMachine)
           && Close(expected.GlobalCpuPercent, actual.GlobalCpuPercent);

    private static bool Close(double? expected, double? actual)
    {
        if (expected is null || actual is null) return expected is null && actual is null;
        if (!double.IsFinite(expected.Value) || !double.IsFinite(actual.Value)) return false;
        return Math.Abs(expected.Value - actual.Value) <= Math.Abs(expected.Value) * RelativeTolerance;
    }
}
