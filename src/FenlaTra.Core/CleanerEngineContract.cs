/*
 * Defines the cleaner engine contract and the records it passes around. Its calls chain by id:
 * Prepare takes a scan id and the selected item ids, Confirm takes the resulting plan id plus an
 * explicit permanent-deletion consent flag, and ExecuteAsync takes that confirmation. The other
 * records carry recycle previews, CPU cost figures and browser guidance.
 */
namespace FenlaTra.Core;

public sealed record RecyclePreview(string Name, string OriginalLocation, long? Bytes);

public sealed record RecycleReport(
    DateTimeOffset At, long? Items, long? Bytes, IReadOnlyList<RecyclePreview> Preview,
    string Status, string Detail);

public interface ICleanerEngine
{
    bool RealExecutionAuthorized { get; }
    Task<CleanerScan> ScanAsync(IProgress<CleanerProgress> progress, CancellationToken token);
    CleanerPlan Prepare(Guid scanId, IReadOnlyCollection<Guid> selected);
    CleanerConfirmation Confirm(Guid planId, bool explicitPermanentDeletionConsent);
    Task<CleanerRun> ExecuteAsync(CleanerConfirmation confirmation, IProgress<int> progress, CancellationToken token);
    IReadOnlyList<CleanerHistoryEntry> ReadHistory();

    /// <summary>
    /// This is a default interface member, so any implementer that does not override it reports
    /// false.
    /// </summary>
    bool ScopedExecutionAvailable => false;
}

public sealed record CleanerWorkCost(double ThreadCpuMilliseconds, double? ThreadCpuPercentOfMachine, double? GlobalCpuPercent, int LogicalProcessors, int CleanerHelperProcesses, string Detail);

public sealed record BrowserProfileInfo(string Browser, string Name, string ProfilePath, string CachePath, string Source, string Version)
{
    public string Display => Browser + " · " + Name;
}

public sealed record BrowserGuide(
    Guid Id, BrowserProfileInfo Profile, BrowserCleanupKind Kind, string Heading, string Steps,
    string Warning, string Protected, string HelpUrl, bool AutonomousAvailable);
