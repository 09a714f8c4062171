using System.Runtime.InteropServices;
using System.Text.Json;

namespace FenlaTra.Core;

/// <summary>
/// Common progress reporting for deterministic cleanup work.
/// </summary>
public sealed record ControlledActionProgress(
    string Module,
    string Operation,
    int Processed,
    int Total);

public sealed record ActionConsents(
    bool PermanentDeletion,
    bool Cookies,
    bool Recycle,
    bool Startup);

/// <summary>
/// Cleaner and Startup are nullable, so a result may carry either outcome, both, or neither.
/// </summary>
public sealed record ControlledActionResult(
    Guid PlanId,
    CleanerRun? Cleaner,
    StartupChangeResult? Startup,
    int Succeeded,
    int Failed,
    int Skipped,
    bool Canceled,
    string Detail);

/// <summary>
/// Local privileged boundary. Disabled by default so action verbs can use a
/// controller seam without enabling system mutation in product behavior.
/// </summary>
public sealed class DisabledPrivilegeGateway : IPrivilegedOperationGateway
{
    /// <summary>
    /// Constant false, so this gateway can never report itself enabled.
    /// </summary>
    public bool IsEnabled => false;
}
