/*
 * Models startup entries and planned on/off changes with their before and after states.
 */
namespace FenlaTra.Core;

public sealed record StartupSetting(string Id, string Name, bool Enabled);
public sealed record StartupChange(string Id, string Name, bool Before, bool After);
/// <summary>
/// Ties changes to a path, its file stamp and a hash.
/// </summary>
public sealed record StartupChangePlan(Guid Id, DateTimeOffset At, string Path, FileStamp Identity,
    string BeforeHash, IReadOnlyList<StartupChange> Changes);
public sealed record StartupChangeResult(int Changed, bool Restored, string? BeforeHash, string? AfterHash, string Detail);
