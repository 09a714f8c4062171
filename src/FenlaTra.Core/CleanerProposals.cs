/*
 * Immutable proposal records: a drive plan with optional item and byte counts, and a pilot file
 * list under a root.
 */
namespace FenlaTra.Core;

public sealed record RecycleEmptyPlan(Guid Id, DateTimeOffset At, string Drive, long? Items, long? Bytes, bool RealExecutionAuthorized, string Detail);
public sealed record PilotFileProposal(string Name, int Bytes, string Purpose);
public sealed record FirstPilotProposal(Guid Id, string Root, IReadOnlyList<PilotFileProposal> Files, bool Authorized, string Detail);
