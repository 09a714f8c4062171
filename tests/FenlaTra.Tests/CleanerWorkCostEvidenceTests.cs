/*
 * Tests WithinDeterministicTolerance on CleanerWorkCost pairs: close thread CPU times pass, while
 * pairs using different percentage fields or holding NaN fail.
 */
using System.Security.Cryptography;
using FenlaTra.Core;

namespace FenlaTra.Tests;

public class CleanerWorkCostEvidenceTests
{
    [Fact]
    public void CleanerWorkCost_errors_in_the_same_unit()
    {
        var a = new CleanerWorkCost(100, null, null, 8, 1, "same unit");
        // A gap of 2 milliseconds from 100 is accepted, and the gap of 5 below is not.
        var b = a with { ThreadCpuMilliseconds = 98 };
        var c = a with { ThreadCpuMilliseconds = 105 };
        Assert.True(Governance.CleanerWorkCostEvidence.WithinDeterministicTolerance(a, b));
        Assert.False(Governance.CleanerWorkCostEvidence.WithinDeterministicTolerance(a, c));
    }

    [Fact]
    public void Cross_and_non_finite_units_fail_without_false_elimination()
    {
        var thread = new CleanerWorkCost(10, 20, null, 8, 1, "thread");
        var global = new CleanerWorkCost(10, null, 40, 8, 1, "global");
        // NaN on one side must be rejected rather than treated as matching.
        var nan = thread with { ThreadCpuPercentOfMachine = double.NaN };
        Assert.False(Governance.CleanerWorkCostEvidence.WithinDeterministicTolerance(thread, global));
        Assert.False(Governance.CleanerWorkCostEvidence.WithinDeterministicTolerance(thread, nan));
    }
}
