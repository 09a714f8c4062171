/*
 * Tests MaintenanceCoordinator and MaintenanceActionGate with in-memory fakes. Coordinator builds
 * defaults that return full data, so each test replaces only the source it studies. The tests
 * cover the fixed module order and counts, how a failing source turns a module Partial or
 * Unavailable, cancellation part way through, the one-run-at-a-time guard, the event cap, and the
 * gate's rules that plans are single use, tied to one result and consent-bound.
 */
using FenlaTra.Core;

namespace FenlaTra.Tests;

public sealed class CoreMaintenanceTests
{
    private sealed class Diagnostics(Func<Task<DiagnosticSnapshot>> read) : IDiagnosticCollector
    {
        /// <summary>
        /// Counts calls so that a test can prove the snapshot is read once per analysis.
        /// </summary>
        public int Calls;
        public Task<DiagnosticSnapshot> CollectAsync(CancellationToken cancellationToken, bool forceRefresh = false) { Calls++; return read(); }
    }

    private sealed class Performance(Measurement<ProcessSnapshot> processes, Measurement<IReadOnlyList<StartupEntry>> startup) : IPerformanceCollector
    {
        public Task<Measurement<ProcessSnapshot>> ReadProcessesAsync(CancellationToken token) => Task.FromResult(processes);
        public Task<Measurement<IReadOnlyList<StartupEntry>>> ReadStartupAsync(CancellationToken token) => Task.FromResult(startup);
    }

    private sealed class Hardware(HardwareInfo info) : IHardwareReader
    {
        public int Calls;
        public Task<HardwareInfo> ReadAsync(CancellationToken token) { Calls++; return Task.FromResult(info); }
    }

    /// <summary>
    /// Only ScanAsync is backed by the supplied function; the other members throw or return
    /// nothing, so any use of them would fail a test.
    /// </summary>
    private sealed class Cleaner(Func<IProgress<CleanerProgress>, CancellationToken, CleanerScan> scan) : ICleanerEngine
    {
        public bool RealExecutionAuthorized => false;
        public Task<CleanerScan> ScanAsync(IProgress<CleanerProgress> progress, CancellationToken token) => Task.FromResult(scan(progress, token));
        public CleanerPlan Prepare(Guid scanId, IReadOnlyCollection<Guid> selected) => throw new NotSupportedException();
        public CleanerConfirmation Confirm(Guid planId, bool explicitPermanentDeletionConsent) => throw new NotSupportedException();
        public Task<CleanerRun> ExecuteAsync(CleanerConfirmation confirmation, IProgress<int> progress, CancellationToken token) => throw new NotSupportedException();
        public IReadOnlyList<CleanerHistoryEntry> ReadHistory() => [];
    }

    /// <summary>
    /// Wraps a value as a Measurement stamped with the current time and the detail "test",
    /// Available unless stated.
    /// </summary>
    private static Measurement<T> M<T>(T? value, Availability state = Availability.Available) where T : class => new(value, state, DateTimeOffset.UtcNow, "test");

    /// <summary>
    /// Memory figures use shifts: 16UL &lt;&lt; 30 is 16 GiB and 12UL &lt;&lt; 30 is 12 GiB.
    /// </summary>
    private static DiagnosticSnapshot Snapshot() => new(M(new CpuData(20, 4, 500)), M(new MemoryData(16UL << 30, 12UL << 30)),
        M<IReadOnlyList<VolumeData>>([new VolumeData(@"C:\", "Système", 100, 25, Availability.Available)]), M(new WindowsData("Windows 11", "24H2", "x64", null)));

    /// <summary>
    /// Two processes, the second without CPU or memory values and marked Partial.
    /// </summary>
    private static readonly Measurement<ProcessSnapshot> Processes = M(new ProcessSnapshot(
        [new ProcessUsage(1, "a", 100, 5, Availability.Available, ""), new ProcessUsage(2, "b", null, null, Availability.Partial, "")], 2, 1, 1));

    private static readonly Measurement<IReadOnlyList<StartupEntry>> Startup = M<IReadOnlyList<StartupEntry>>([new StartupEntry("s", "HKCU", "s.exe", "Activé")]);

    /// <summary>
    /// A one-category scan whose examined count is the figure the tests expect as the CLEANER
    /// element count.
    /// </summary>
    private static CleanerScan Scan(int examined) => new(Guid.NewGuid(), DateTimeOffset.UtcNow, [],
        [new CleanerCategoryResult(CleanerCategory.UserTemp, "Temp", "loc", "Faible", "ok", examined, 0, 0, null, 0, 0, "")], true, 0, 0, 0, "");

    private static readonly HardwareInfo FullHardware = new(4, [new HardwareDisk(@"C:\", "Disque", "NVMe", "SSD")], "Redémarrage requis : non", "");

    /// <summary>
    /// The cleaner is passed as a factory lambda, while the other sources are passed as instances.
    /// </summary>
    private static MaintenanceCoordinator Coordinator(IDiagnosticCollector? diagnostics = null, IPerformanceCollector? performance = null,
        Cleaner? cleaner = null, IHardwareReader? hardware = null)
        => new(diagnostics ?? new Diagnostics(() => Task.FromResult(Snapshot())), performance ?? new Performance(Processes, Startup),
            () => cleaner ?? new Cleaner((_, _) => Scan(7)), hardware ?? new Hardware(FullHardware));

    private static ModuleState[] States(MaintenanceResult result) => result.Modules.Select(x => x.State).ToArray();

    [Fact]
    public async Task Analysis_runs_the_four_modules_and_reads_diagnostics_once()
    {
        var diagnostics = new Diagnostics(() => Task.FromResult(Snapshot()));
        var result = await Coordinator(diagnostics).AnalyzeAsync(null, CancellationToken.None);

        Assert.Equal(["OPTIMIZER", "CLEANER", "STORAGE", "HEALTH"], result.Modules.Select(x => x.Module));
        Assert.All(result.Modules, x => Assert.Equal(ModuleState.Complete, x.State));
        // The 7 for CLEANER comes from the default Scan(7).
        Assert.Equal([2, 7, 1, 2], result.Modules.Select(x => x.Elements));
        Assert.Equal(1, diagnostics.Calls);
        Assert.False(result.Canceled);
        Assert.All(result.Modules.SelectMany(x => x.Actions), x => Assert.True(x.Available));
    }

    [Fact]
    public async Task Missing_sources_mark_modules_partial_or_unavailable_without_stopping_the_run()
    {
        var result = await Coordinator(
            new Diagnostics(() => throw new InvalidOperationException("WMI")),
            new Performance(Processes, Measurement<IReadOnlyList<StartupEntry>>.Missing("test", "absent")),
            new Cleaner((_, _) => throw new IOException("verrou")),
            new Hardware(new HardwareInfo(null, [], null, ""))).AnalyzeAsync(null, CancellationToken.None);

        // OPTIMIZER still counted its processes, so its failure stays Partial; the others counted nothing.
        Assert.Equal([ModuleState.Partial, ModuleState.Unavailable, ModuleState.Unavailable, ModuleState.Partial], States(result));
        Assert.Contains("InvalidOperationException : WMI", result.Modules[0].Errors);
        Assert.Contains("IOException : verrou", result.Modules[1].Errors);
        Assert.All(result.Modules.SelectMany(x => x.Actions), x => Assert.False(x.Available));
        // Empty hardware info leaves HEALTH with an unknown count.
        Assert.False(result.Modules[3].CountKnown);
        Assert.Null(result.Diagnostics);
    }

    [Fact]
    public async Task Cancellation_keeps_the_count_seen_and_lists_the_rest_as_not_started()
    {
        using var cts = new CancellationTokenSource();
        var hardware = new Hardware(FullHardware);
        // Reports 3 items, then cancels mid-scan, so CLEANER ends Canceled with the 3 it saw and
        // the later modules never start.
        var cleaner = new Cleaner((progress, token) =>
        {
            progress.Report(new CleanerProgress(3, 0, "Cache navigateur"));
            cts.Cancel();
            token.ThrowIfCancellationRequested();
            return Scan(3);
        });
        var result = await Coordinator(cleaner: cleaner, hardware: hardware).AnalyzeAsync(null, cts.Token);

        Assert.True(result.Canceled);
        Assert.Equal([ModuleState.Complete, ModuleState.Canceled, ModuleState.NotStarted, ModuleState.NotStarted], States(result));
        Assert.Equal(3, result.Modules[1].Elements);
        Assert.False(result.Modules[3].CountKnown);
        // Hardware is never read because HEALTH did not start.
        Assert.Equal(0, hardware.Calls);
    }

    [Fact]
    public async Task A_second_analysis_is_refused_while_one_runs_and_allowed_after()
    {
        // RunContinuationsAsynchronously keeps the continuations of SetResult off the test's
        // thread; the first analysis waits on this gate until SetResult.
        var gate = new TaskCompletionSource<DiagnosticSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        var coordinator = Coordinator(new Diagnostics(() => gate.Task));
        var first = coordinator.AnalyzeAsync(null, CancellationToken.None);

        // While the first run is still waiting, a second call is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.AnalyzeAsync(null, CancellationToken.None));
        gate.SetResult(Snapshot());
        await first;
        Assert.Equal(4, (await coordinator.AnalyzeAsync(null, CancellationToken.None)).Modules.Count);
    }

    [Fact]
    public async Task Event_list_is_capped_by_dropping_count_events_first()
    {
        var cleaner = new Cleaner((progress, _) =>
        {
            // 300 progress reports would exceed the cap; the test checks that the list is cut to
            // 160 events while all Started and Completed events and the final operation survive,
            // still in increasing sequence order.
            for (var i = 1; i <= 300; i++) progress.Report(new CleanerProgress(i, 0, "Temporaires utilisateur"));
            return Scan(300);
        });
        var events = (await Coordinator(cleaner: cleaner).AnalyzeAsync(null, CancellationToken.None)).Events;

        Assert.Equal(160, events.Count);
        Assert.Equal(4, events.Count(x => x.Kind == ActivityKind.Started));
        Assert.Equal(4, events.Count(x => x.Kind == ActivityKind.Completed));
        Assert.True(events.Zip(events.Skip(1)).All(x => x.First.Sequence < x.Second.Sequence));
        Assert.Equal("Préparation du bilan confirmé", events[^1].Operation);
    }

    /// <summary>
    /// Two modules with three actions; storageAvailable switches only storage-guide. The remaining
    /// fields are filled with null!.
    /// </summary>
    private static MaintenanceResult Result(bool storageAvailable) => new(Guid.NewGuid(), DateTimeOffset.UtcNow,
    [
        new ModuleResult("OPTIMIZER", ModuleState.Complete, DateTimeOffset.UtcNow, 0, "", "", [], [], [],
            [new MaintenanceAction("startup-guide", "Démarrage", "", true, "", ""), new MaintenanceAction("clean-now", "Nettoyer", "", true, "", "")]),
        new ModuleResult("STORAGE", ModuleState.Complete, DateTimeOffset.UtcNow, 0, "", "", [], [], [],
            [new MaintenanceAction("storage-guide", "Stockage", "", storageAvailable, "", "")])
    ], null!, null!, null!, null!, null!, false, 0);

    [Fact]
    public void Gate_refuses_duplicate_unknown_and_stale_selections()
    {
        var gate = new MaintenanceActionGate();
        var result = Result(true);
        // Duplicate ids and unknown ids are both refused at Prepare.
        Assert.Throws<InvalidOperationException>(() => gate.Prepare(result, ["startup-guide", "startup-guide"]));
        Assert.Throws<InvalidOperationException>(() => gate.Prepare(result, ["unknown"]));

        var replaced = gate.Prepare(result, ["startup-guide"]);
        var plan = gate.Prepare(result, ["storage-guide"]);
        // A new Prepare makes the earlier plan stale, and a plan cannot run against a different
        // result instance, even one with equal content.
        Assert.Throws<InvalidOperationException>(() => gate.Execute(result, replaced, true, _ => true));
        Assert.Throws<InvalidOperationException>(() => gate.Execute(Result(true), plan, true, _ => true));
    }

    [Fact]
    public void Gate_opens_only_available_guides_once_and_counts_refusals()
    {
        var gate = new MaintenanceActionGate();
        var result = Result(true);
        var opened = new List<string>();
        var plan = gate.Prepare(result, ["startup-guide", "storage-guide", "clean-now"]);
        // The opener succeeds only for the startup URI and throws for the other, so the shell
        // error message ends up in Errors.
        var outcome = gate.Execute(result, plan, true, uri => { opened.Add(uri); return uri == "ms-settings:startupapps" ? true : throw new IOException("refus shell"); });

        Assert.Equal(["ms-settings:startupapps", "ms-settings:storagesense"], opened);
        Assert.Equal((1, 1, 0, 0), (outcome.GuidesOpened, outcome.Ignored, outcome.Refused, outcome.Cleaned));
        Assert.Equal(["refus shell"], outcome.Errors);
        // A plan that has already run is refused the second time.
        Assert.Throws<InvalidOperationException>(() => gate.Execute(result, plan, true, _ => true));

        // Without consent nothing opens; unavailable and non-guide items are ignored before consent.
        result = Result(false);
        plan = gate.Prepare(result, ["startup-guide", "storage-guide", "clean-now"]);
        outcome = gate.Execute(result, plan, false, _ => throw new InvalidOperationException("ouvert"));
        // Without consent, the startup guide is counted as refused and the unavailable storage
        // guide and clean-now are ignored, so the opener is never called.
        Assert.Equal((0, 2, 1), (outcome.GuidesOpened, outcome.Ignored, outcome.Refused));
        Assert.Empty(outcome.Errors);
    }
}
