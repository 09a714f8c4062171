/*
 * Immutable records describe a cleaner scan and its findings, a plan tied to that scan by ScanId,
 * a confirmation tied to the plan by PlanId with a nonce, and the outcome for each item.
 */
using System;
using System.Collections.Generic;

namespace FenlaTra.Core;

public sealed record CleanerScan(Guid Id, DateTimeOffset At, IReadOnlyList<CleanerItem> Items, IReadOnlyList<CleanerCategoryResult> Categories,
    bool Complete, double Seconds, double CpuMilliseconds, long WorkingSetBytes, string Detail)
{
    /// <summary>
    /// When an initializer omits this, it is an empty dictionary rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, int> ExclusionReasons { get; init; } = new Dictionary<string, int>();
    public CleanerWorkCost WorkCost { get; init; }
    public IReadOnlyList<BrowserProfileInfo> BrowserProfiles { get; init; } = Array.Empty<BrowserProfileInfo>();
}

public sealed record CleanerPlan(Guid Id, Guid ScanId, DateTimeOffset CreatedAt, IReadOnlyList<CleanerItem> Items, long EstimatedBytes, string Digest, bool RealExecutionAuthorized);
public sealed record CleanerConfirmation(Guid PlanId, Guid Nonce);
public sealed record CleanerItemResult(Guid ItemId, string Path, CleanOutcome Outcome, long LogicalBytes, string Detail);
