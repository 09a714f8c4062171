/*
 * Immutable records for an intervention plan and for timestamped state entries that each carry a
 * plan's Guid.
 */
namespace FenlaTra.Core;

public sealed record InterventionPlan(
    Guid Id,
    string Module,
    IReadOnlyList<string> SelectedItems,
    InterventionRisk Risk,
    DateTimeOffset CreatedAt);

public sealed record OperationRecord(
    Guid PlanId,
    InterventionState State,
    DateTimeOffset At,
    string Detail);
