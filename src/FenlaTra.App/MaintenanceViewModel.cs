/*
 * Runs a read-only diagnostic through the coordinator, then offers confirmed actions in one of two
 * modes: real deletions and startup-shortcut changes, or fixture operations from an isolated
 * session. Each run method sets IsBusy, restarts the stopwatch and the 200 ms timer, and keeps its
 * task in currentTask so StopAsync can await it. The matching finally block reverses that state.
 * Progress is buffered in pendingCount or pendingActionProgress and drained on timer ticks, while
 * events pass through AddEvent ordered by lastSequence. Actions need a Result, then a Prepare call
 * whose plan goes to the matching execute method, and outcomes are appended to a size-capped
 * JSON-lines journal that also feeds History.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using FenlaTra.Core;
using FenlaTra.Windows;
using ActivityKind = FenlaTra.Core.ActivityKind;

namespace FenlaTra.App;

/// <summary>
/// Text properties read private fields such as phase, module, counts and final. The run methods
/// assign those fields and then call the inherited Changed so bindings re-read them.
/// </summary>
public sealed class MaintenanceViewModel : Observable
{
    /// <summary>
    /// Stays null until a diagnostic finishes, and AnalyzeAsync sets it back to null at the start
    /// of each run. During a run, HasResult, CanPreview and the summary texts therefore show their
    /// pre-diagnostic wording.
    /// </summary>
    public MaintenanceResult? Result { get; private set; }
    public ObservableCollection<ModuleResult> Modules { get; } = new();
    /// <summary>
    /// These four module names are matched by string elsewhere. RunAsync uses First, and
    /// FlushActionProgress and StartRealModule use Single, so any other module name throws on those
    /// paths.
    /// </summary>
    public ObservableCollection<ModuleActivityRow> LiveModules { get; } = new()
    {
        new("OPTIMIZER", "◈"), new("CLEANER", "◇"), new("STORAGE", "▤"), new("HEALTH", "✚")
    };
    /// <summary>
    /// Created as CleanerRows because RunAsync casts LiveFeed back to that type to call Replace.
    /// With another collection type that cast would throw.
    /// </summary>
    public ObservableCollection<ActivityFeedRow> LiveFeed { get; } = new CleanerRows<ActivityFeedRow>();
    /// <summary>
    /// Holds at most three rows, newest first. AddEvent trims it and RunAsync rebuilds it.
    /// </summary>
    public ObservableCollection<ActivityFeedRow> RecentEvents { get; } = [];
    public ObservableCollection<DashboardReading> Dashboard { get; } = [];
    public ObservableCollection<MaintenanceChoice> Choices { get; } = [];
    public ObservableCollection<string> History { get; } = [];
    public bool IsBusy { get; private set; }
    /// <summary>
    /// Also reads owner and cleaner busy flags. The constructor subscribes NotifyState to the
    /// cleaner's PropertyChanged, so this value is re-announced whenever the cleaner changes.
    /// </summary>
    public bool CanAnalyze => !stopped && !IsBusy && !owner.BaseBusy && owner.Cleaner?.IsBusy != true;
    public bool CanPreview => !stopped && !IsBusy && Result is not null && HasExecutableSelection;
    /// <summary>
    /// In controlled mode only ids starting with "fixture-" count; otherwise only "real-" ids
    /// count. A selected choice whose id has neither prefix never enables preview.
    /// </summary>
    private bool HasExecutableSelection => Choices.Any(x => x.Available && x.Selected &&
        (IsControlled ? x.Action.Id.StartsWith("fixture-", StringComparison.Ordinal) : x.Action.Id.StartsWith("real-", StringComparison.Ordinal)));
    /// <summary>
    /// Chooses the hint by precedence: busy first, then no result, then controlled mode, then the
    /// real mode, each split on whether an executable selection exists.
    /// </summary>
    public string ActionReason
    {
        get
        {
            if (IsBusy) return "Une opération est en cours.";
            if (Result is null) return "Lancez le diagnostic pour connaître les actions disponibles.";
            if (controlledSession is not null) return HasExecutableSelection
                ? "Prévisualisation exacte des seules opérations factices sélectionnées ; consentements distincts requis."
                : "Environnement de test isolé : sélectionnez explicitement les opérations factices.";
            return HasExecutableSelection
                ? "Prévisualisation exacte puis confirmations distinctes. Aucune autorisation générale."
                : "Sélectionnez les actions admissibles. Les guidages Windows ne sont pas des optimisations exécutées.";
        }
    }
    public bool HasResult => Result is not null;
    public string Phase => phase;
    public string ScanButtonLabel => IsBusy ? (isActionRun ? "ACTION\nEN COURS" : "ANALYSE\nEN COURS") : Result is null ? "ANALYSER\nMON PC" : "RELANCER\nL’ANALYSE";
    /// <summary>
    /// Shows ✓ only for a finished, non-canceled result whose every module is Complete; a canceled
    /// or incomplete result shows the dot.
    /// </summary>
    public string ScanIcon => Result is null ? "△" : Result.Canceled ? "·" :
        Result.Modules.All(x => x.State == ModuleState.Complete) ? "✓" : "·";
    public string Module => module;
    public string Operation => operation;
    public string Counts => counts;
    public string Elapsed => $"{elapsed.Elapsed.TotalSeconds:0.0} s";
    public int FinishedModules { get; private set; }
    /// <summary>
    /// The fixed "/4" matches the four LiveModules rows. During an action run the line shows the
    /// buffered counts text instead.
    /// </summary>
    public string Stage =>
        isActionRun ? "Exécution du manifeste confirmé · " + counts
        : $"{FinishedModules}/4 étapes closes · total des fichiers inconnu";
    public string FeedHeading
    {
        get
        {
            if (IsBusy) return isActionRun ? "TRINITY exécute le manifeste confirmé…" : "TRINITY travaille actuellement sur…";
            if (Result is null) return LiveFeed.Count > 0 ? "Journal de l’analyse précédente · historique" : "Activité en direct au lancement";
            return Result.Canceled ? "Journal confirmé · analyse annulée" : "Journal confirmé · analyse terminée";
        }
    }
    /// <summary>
    /// The checks run in order: canceled first, then all modules Unavailable or NotStarted
    /// (failure), then any non-Complete module (limited). Example: Complete, Partial, Complete,
    /// Complete yields the limited wording. An empty module list also satisfies All, so it reads as
    /// failed.
    /// </summary>
    public string Summary => Result is not null
        ? $"{(Result.Canceled ? "ANALYSE INTERROMPUE" : Result.Modules.All(x => x.State is ModuleState.Unavailable or ModuleState.NotStarted) ? "ANALYSE ÉCHOUÉE" : Result.Modules.Any(x => x.State != ModuleState.Complete) ? "ANALYSE TERMINÉE — CERTAINS CONTRÔLES LIMITÉS" : "ANALYSE TERMINÉE")} · {Result.Seconds:0.00} s · relance facultative"
        : phase == "Erreur" ? "ANALYSE ÉCHOUÉE" : IsBusy ? "Les résultats confirmés apparaissent au fil des étapes." : "Un diagnostic Windows borné, sans suppression.";
    /// <summary>
    /// After a result, modules without a known count are named instead of showing a number. Before
    /// a result, the streamed Modules list is used as is.
    /// </summary>
    public string SummaryCounts => Result is not null
        ? string.Join(" · ", Result.Modules.Select(x => x.CountKnown ? $"{x.Elements:N0} {x.Unit}" : $"{x.Module} : nombre inconnu"))
        : string.Join(" · ", Modules.Select(x => $"{x.Elements:N0} {x.Unit}"));
    public string ModuleSummary => Result is not null
        ? $"{Result.Modules.Count(x => x.State == ModuleState.Complete)} terminés · {Result.Modules.Count(x => x.State == ModuleState.Partial)} partiels · {Result.Modules.Count(x => x.State == ModuleState.Unavailable)} indisponibles · {Result.Modules.Count(x => x.State == ModuleState.Canceled)} annulés"
        : "Aucun défaut présumé avant diagnostic.";
    public string Candidates => Result?.Cleaner is { } cleanerResult
        ? $"{cleanerResult.Items.Count(x => x.CanDelete):N0}"
        : "—";
    /// <summary>
    /// Items with a null Bytes add 0, so the total covers only deletable items whose size is known.
    /// </summary>
    public string Recoverable => Result?.Cleaner is { } cleanerResult
        ? CleanerViewModel.Size(cleanerResult.Items.Where(x => x.CanDelete).Sum(x => x.Bytes ?? 0))
        : "Non confirmé";
    /// <summary>
    /// Picks one of three texts: deletable candidates exist; nothing was examined at all; or files
    /// were examined but none qualify. The last is judged by the sum of Examined across categories.
    /// </summary>
    public string ZeroExplanation => Result?.Cleaner is { } cleanerResult
        ? cleanerResult.Items.Any(x => x.CanDelete)
            ? "Candidats reconnus par le moteur ; sélection explicite et confirmation exacte requises."
            : cleanerResult.Categories.Sum(x => x.Examined) <= 0
                ? "Aucun candidat confirmé dans les périmètres accessibles ; les zones absentes, exclues ou sans fichier compatible sont détaillées."
                : "Des temporaires ou caches ont été observés, mais aucun fichier ne satisfait actuellement les critères de suppression sûre. Consultez les exclusions : provenance, rétention, accès et navigateur actif."
        : "Candidats non confirmés tant que CLEANER n’a pas retourné son inventaire.";
    public string Recommendations => Result is null
        ? "Aucune recommandation avant mesure."
        : string.Join("\n", OptimizerInsights.Describe(
            Result.Diagnostics, Result.Processes, Result.Startup));
    public string Hardware => Result?.Hardware is { } x
        ? "Cœurs physiques : " + (x.PhysicalCores?.ToString() ?? "inconnus") + " · "
          + string.Join("\n", x.Disks.Select(d => $"{d.Root} {d.Model} · {d.Connection} · {d.Medium}"))
        : "Support des disques et cœurs physiques : inconnus avant diagnostic.";
    public string Health => Result?.Hardware is { } x ? x.Reboot + "\n" + x.Detail : "SMART, température et stabilité : inconnus.";
    public string SnapshotSummary => string.Join("\n", Dashboard.Select(x => $"{x.Title} : {x.Value} · {x.Detail}"));
    public string Final => final;
    /// <summary>
    /// Guards the handoff of pendingActionProgress between the ForwardProgress callbacks and
    /// FlushActionProgress on the timer.
    /// </summary>
    private readonly object actionProgressLock = new();
    private readonly MaintenanceActionGate gate = new();
    private readonly MaintenanceCoordinator coordinator;
    private readonly MainViewModel owner;
    private readonly string journal;
    private readonly Stopwatch elapsed = new();
    /// <summary>
    /// Each tick flushes buffered progress, so the screen is updated at most about five times per
    /// second however often reports arrive.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Set only by AttachControlledFixtures before any result exists. RunControlledAsync clears it
    /// in its finally block, so controlled mode lasts for a single action run.
    /// </summary>
    private ControlledMaintenanceSession? controlledSession;
    private bool isActionRun;
    private ControlledActionProgress? pendingActionProgress;
    private CancellationTokenSource? cancellation;
    private Task? currentTask;
    private bool stopped;
    /// <summary>
    /// AnalyzeAsync increments this before starting RunAsync, and the progress callback drops
    /// reports whose captured run number no longer matches. This stops a previous run from writing
    /// into the new one.
    /// </summary>
    private int generation;
    private DiagnosticSnapshot? liveSnapshot;
    /// <summary>
    /// Highest event sequence accepted so far. AddEvent rejects anything not above it, and
    /// synthetic events use lastSequence + 1 so they are always accepted.
    /// </summary>
    private int lastSequence;
    /// <summary>
    /// Keeps only the latest Count report. Earlier ones arriving between ticks are overwritten, not
    /// queued.
    /// </summary>
    private MaintenanceProgress? pendingCount;
    private string operation = "Prêt pour un diagnostic en lecture seule";
    private string module = "VOTRE PC, EN CLAIR";
    private string counts = "Aucun élément parcouru";
    private string final = "Aucune action exécutée.";
    private string phase = "En attente";
    /// <summary>
    /// Map the "real-startup-" and "real-restore-" choice ids back to their records for
    /// PrepareRealSelected. AddRealChoicesAsync fills them and RunRealAsync clears them.
    /// </summary>
    private readonly Dictionary<string, StartupLink> realStartup = [];
    private readonly Dictionary<string, StartupUndo> realUndo = [];
    private StartupLinkManager? startupManager;
    /// <summary>
    /// The plan last returned by PrepareRealSelected. ExecuteRealAsync accepts only this same
    /// instance and then nulls it, so each plan runs at most once and a new Prepare supersedes the
    /// old one.
    /// </summary>
    private RealMaintenancePlan? realPlan;

    public MaintenanceViewModel(MaintenanceCoordinator coordinator, MainViewModel owner, string dataDirectory)
    {
        this.coordinator = coordinator;
        this.owner = owner;
        journal = Path.Combine(dataDirectory, "maintenance-events.jsonl");
        timer.Tick += Tick;
        if (owner.Cleaner is { } cleaner) cleaner.PropertyChanged += (_, _) => NotifyState();
        // Takes the last 100 journal lines and reverses them so History is newest first. This
        // matches Append, which inserts at index 0.
        try { if (File.Exists(journal)) { var lines = File.ReadLines(journal).TakeLast(100).Reverse().ToArray();
            foreach (var line in lines) History.Add(FormatHistory(line));
            // Replays events only from the newest entry carrying an "Events" property, then stops.
            // Action entries have no such property and are skipped. A line that fails to parse
            // here ends loading through the catch below.
            foreach (var line in lines)
            {
                using var document = JsonDocument.Parse(line);
                if (document.RootElement.TryGetProperty("Events", out var events))
                {
                    foreach (var item in JsonSerializer.Deserialize<MaintenanceEvent[]>(events.GetRawText()) ?? [])
                        AddEvent(item);
                    break;
                }
            }
        } } catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { History.Add("Historique indisponible ; données conservées."); }
        // Not busy yet, so the dashboard is built from owner.Diagnostics.
        RefreshDashboard();
    }

    /// <summary>
    /// Takes the pending report under the lock and applies it outside the lock. Nothing happens
    /// when there is no report or no run is active.
    /// </summary>
    private void FlushActionProgress()
    {
        ControlledActionProgress? p;
        lock (actionProgressLock) { p = pendingActionProgress; pendingActionProgress = null; }
        if (p is null || !IsBusy) return;
        module = p.Module + (IsControlled ? " · TEST ISOLÉ" : " · ACTIONS");
        operation = p.Operation; counts = $"{p.Processed}/{p.Total} éléments traités";
        // Uses lastSequence + 1 so AddEvent accepts it. The LiveModules row receives a copy of the
        // same event re-tagged as Started.
        var e = new MaintenanceEvent(lastSequence + 1, DateTimeOffset.UtcNow, p.Module, p.Operation,
            p.Processed, IsControlled ? "opérations factices" : "éléments", true, ActivityKind.Count, AppStrings.MaintenanceEventDetail);
        AddEvent(e);
        LiveModules.Single(x => x.Module == p.Module).Accept(
            new(p.Module, p.Operation, p.Processed, IsControlled ? "opérations factices" : "éléments", 0) { Event = e with { Kind = ActivityKind.Started } });
        Changed();
    }

    /// <summary>
    /// Must be called before any diagnostic result exists, because the choices built in RunAsync
    /// depend on whether a session is attached.
    /// </summary>
    public void AttachControlledFixtures(ControlledMaintenanceSession session)
    {
        if (IsBusy || Result is not null) throw new InvalidOperationException("Session isolée à configurer avant diagnostic.");
        controlledSession = session;
    }

    /// <summary>
    /// Flushes the buffered diagnostic count before action progress, then refreshes the
    /// elapsed-time text.
    /// </summary>
    private void Tick(object? sender, EventArgs e) { FlushCount(); FlushActionProgress(); Changed(nameof(Elapsed)); }

    /// <summary>
    /// Returns a completed task without doing anything when CanAnalyze is false. Otherwise it
    /// clears every list and counter from the previous run before starting.
    /// </summary>
    public Task AnalyzeAsync()
    {
        if (!CanAnalyze) return Task.CompletedTask;
        IsBusy = true; phase = "En cours"; module = "OPTIMIZER"; operation = "Démarrage du diagnostic";
        counts = "Compteurs en attente"; Result = null; foreach (var x in LiveModules) x.Reset(); Modules.Clear(); Choices.Clear(); LiveFeed.Clear(); RecentEvents.Clear(); lastSequence = 0; pendingCount = null;
        final = "Aucune action exécutée pendant l’analyse."; FinishedModules = 0; liveSnapshot = null; generation++;
        cancellation = new(); elapsed.Restart(); timer.Start(); owner.NotifyMaintenance(); Changed();
        // Stored so StopAsync can await the run.
        return currentTask = RunAsync(cancellation.Token, generation);
    }

    private async Task RunAsync(CancellationToken token, int run)
    {
        try
        {
            // Yields at background priority so the UI can render the reset state before
            // coordinator work begins.
            await Dispatcher.Yield(DispatcherPriority.Background);
            // Progress<T> posts to the context it was created on, here the UI thread. Count events
            // are only buffered; any other event first flushes the buffered count so the feed
            // keeps its order.
            var progress = new Progress<MaintenanceProgress>(p =>
            {
                if (run != generation || !IsBusy) return;
                if (p.Event is { Kind: ActivityKind.Count })
                {
                    pendingCount = p;
                    return;
                }
                FlushCount();
                ApplyProgress(p);
            });
            Result = await coordinator.AnalyzeAsync(progress, token);
            // Replaces the streamed Modules with the confirmed list and finishes each matching
            // LiveModules row. First throws for a module name outside the four rows.
            Modules.Clear(); foreach (var x in Result.Modules) { Modules.Add(x); LiveModules.First(l => l.Module == x.Module).Finish(x); }
            ((CleanerRows<ActivityFeedRow>)LiveFeed).Replace(Result.Events.Select(x => new ActivityFeedRow(x)));
            // lastSequence is set to the last confirmed event, so later synthetic or replayed
            // events continue after it.
            RecentEvents.Clear(); foreach (var x in Result.Events.TakeLast(3).Reverse()) RecentEvents.Add(new(x)); lastSequence = Result.Events.LastOrDefault()?.Sequence ?? 0; pendingCount = null;
            // Each choice re-announces CanPreview and ActionReason when its properties change, so
            // ticking a choice updates the buttons.
            foreach (var x in Result.Modules.SelectMany(x => x.Actions)) { var c = new MaintenanceChoice(x); c.PropertyChanged += (_, _) => { Changed(nameof(CanPreview)); Changed(nameof(ActionReason)); }; Choices.Add(c); }
            // Fixture choices are added first. AddRealChoicesAsync returns without adding anything
            // in controlled mode.
            AddControlledChoices(); await AddRealChoicesAsync();
            // FinishedModules counts every module that started, including partial, unavailable or
            // canceled ones.
            owner.AcceptMaintenance(Result); RefreshDashboard(); FinishedModules = Result.Modules.Count(x => x.State != ModuleState.NotStarted);
            phase = Result.Canceled ? "Annulé" : Result.Modules.Any(x => x.State != ModuleState.Complete) ? "Partiel" : "Terminé";
            final = "Aucune action exécutée."; module = "BILAN DISPONIBLE"; operation = Summary;
            // The diagnostic entry includes the events, which the constructor later reads back
            // through its "Events" property.
            counts = SummaryCounts; Append(new { kind = "diagnostic", Result.Id, Result.At, Result.Canceled, Result.Seconds, Modules = Result.Modules.Select(x => new { x.Module, x.State, x.Elements, x.Unit }), Result.Events });
        }
        catch (Exception e)
        {
            // Any exception ends here, including cancellation from the coordinator. Result stays
            // null, so no action choices become available.
            phase = "Erreur"; operation = "Diagnostic interrompu · aucun succès présumé"; counts = "Consultez les limites";
            LiveModules.FirstOrDefault(x => x.IsBusy)?.Fail();
            History.Insert(0, "Erreur de diagnostic : " + e.GetType().Name);
        }
        finally { elapsed.Stop(); timer.Stop(); IsBusy = false; cancellation?.Dispose(); cancellation = null; owner.NotifyMaintenance(); Changed(); }
    }

    /// <summary>
    /// Clears the buffer before applying, so a count is never applied twice. A count left after the
    /// run ends is discarded.
    /// </summary>
    private void FlushCount() { var p = pendingCount; pendingCount = null; if (p is not null && IsBusy) ApplyProgress(p); }

    private void ApplyProgress(MaintenanceProgress p)
    {
        // A fresh diagnostic snapshot replaces liveSnapshot, and the dashboard shows it only while
        // busy.
        if (p.Diagnostic is { } d) { liveSnapshot = d; RefreshDashboard(); }
        if (p.Event is { } live) AddEvent(live);
        LiveModules.FirstOrDefault(x => x.Module == p.Module)?.Accept(p);
        if (p.Confirmed is { } confirmed) Modules.Add(confirmed);
        module = p.Module;
        operation = p.Operation;
        // A number is shown only when the event marks its count as known.
        counts = p.Event?.CountKnown == true ? $"{p.Elements:N0} {p.Unit}" : "Compteur non disponible";
        FinishedModules = p.FinishedModules;
        Changed();
    }

    /// <summary>
    /// Ignores events at or below lastSequence, which discards duplicates and late arrivals. Once
    /// the feed exceeds 160 rows it removes the oldest Count row, or the oldest row if none exists.
    /// Example: with 161 rows and the first Count row at index 5, index 5 is removed and start or
    /// end events are kept.
    /// </summary>
    private void AddEvent(MaintenanceEvent item)
    {
        if (item.Sequence <= lastSequence) return;
        lastSequence = item.Sequence;
        var row = new ActivityFeedRow(item);
        LiveFeed.Add(row);
        if (LiveFeed.Count > 160)
        {
            var index = LiveFeed.ToList().FindIndex(x => x.Event.Kind == ActivityKind.Count);
            LiveFeed.RemoveAt(index >= 0 ? index : 0);
        }
        RecentEvents.Insert(0, row);
        while (RecentEvents.Count > 3) RecentEvents.RemoveAt(RecentEvents.Count - 1);
    }

    /// <summary>
    /// While busy the live snapshot is used if one exists; otherwise the owner's diagnostics are
    /// used. The list is cleared and rebuilt in the fixed order CPU, RAM, STORAGE, HEALTH.
    /// </summary>
    private void RefreshDashboard()
    {
        var source = IsBusy ? liveSnapshot ?? owner.Diagnostics : owner.Diagnostics;
        Dashboard.Clear();
        Dashboard.Add(new("CPU", source?.Cpu.Value is { } c ? $"{c.UsedPercent:0.0} %" : "Inconnu", (source?.Windows.Value?.CpuName ?? "Modèle inconnu") + " · " + (source?.Cpu.Value?.LogicalProcessors.ToString() ?? "?") + " logiques"));
        Dashboard.Add(new("RAM", source?.Memory.Value is { } m ? $"{m.UsedPercent:0.0} %" : "Inconnue", source?.Memory.Value is { } m1 ? $"{MetricMath.Size(m1.UsedBytes)} / {MetricMath.Size(m1.TotalBytes)} · {MetricMath.Size(m1.TotalBytes - m1.UsedBytes)} libres" : "Relevé indisponible"));
        // Used space is computed as total minus free before the ulong cast. Unavailable volumes
        // show only their root.
        Dashboard.Add(new("STORAGE", source?.Volumes.Value is { } v ? $"{v.Count} volumes" : "Inconnu", string.Join("\n", (source?.Volumes.Value ?? []).Select(x => x.State == Availability.Available ? $"{x.Root} {x.Label} · {x.UsedPercent:0.0} %" : x.Root + " indisponible")), string.Join("\n", (source?.Volumes.Value ?? []).Select(x => x.State == Availability.Available ? $"{x.Root} {x.Label} · {MetricMath.Size((ulong)(x.TotalBytes - x.FreeBytes))} utilisés / {MetricMath.Size((ulong)x.TotalBytes)} · {MetricMath.Size((ulong)x.FreeBytes)} libres · {x.UsedPercent:0.0} %" : x.Root + " indisponible"))));
        Dashboard.Add(new("HEALTH", source?.Windows.Value?.Name ?? "Inconnu", source?.Windows.Value is { } w ? $"{w.Version} · état des sources dans le bilan. SMART / température inconnus." : "Sources Windows indisponibles."));
    }

    public MaintenancePlan PrepareSelection() => PrepareSelected([.. Choices.Where(x => x.Selected && x.Available).Select(x => x.Action.Id)]);
    /// <summary>
    /// Every id must belong to an available choice, and an empty selection is refused. The plan
    /// itself comes from gate.Prepare against the current Result.
    /// </summary>
    public MaintenancePlan PrepareSelected(IReadOnlyCollection<string> ids)
    {
        if (stopped || IsBusy || Result is null || ids.Count == 0) throw new InvalidOperationException("Sélection admissible requise après diagnostic.");
        if (ids.Any(id => !Choices.Any(x => x.Action.Id == id && x.Available))) throw new InvalidOperationException("Action indisponible.");
        return gate.Prepare(Result, ids);
    }

    /// <summary>
    /// The consent flag and the open callback go to the gate. The outcome becomes the final text
    /// and a "bilan" journal entry.
    /// </summary>
    public void Complete(MaintenancePlan plan, bool consent, Func<string, bool> open)
    {
        if (stopped || IsBusy || Result is null) throw new InvalidOperationException("Diagnostic indisponible.");
        var outcome = gate.Execute(Result, plan, consent, open);
        final = $"{outcome.Cleaned} éléments nettoyés · espace récupéré non mesuré · {outcome.Optimized} optimisations\n{outcome.GuidesOpened} guidages ouverts · {outcome.Refused} refus · {outcome.Ignored} ignorés · {outcome.Errors.Count} erreurs\n{outcome.Detail}";
        Append(new { kind = "bilan", plan.Id, outcome }); Changed(nameof(Final));
    }

    /// <summary>
    /// Appends one JSON line per entry and mirrors it at the top of History, which is capped at 100
    /// rows.
    /// </summary>
    private void Append(object item)
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(journal)!); var line = JsonSerializer.Serialize(item);
            // The journal is capped at 262,144 bytes, and the + 2 allows for the line break. When
            // the cap would be exceeded, the new line is dropped and older entries stay intact.
            if (File.Exists(journal) && new FileInfo(journal).Length + Encoding.UTF8.GetByteCount(line) + 2 > 262_144) { History.Insert(0, "Journal plein ; preuves antérieures conservées."); return; }
            File.AppendAllText(journal, line + Environment.NewLine); History.Insert(0, FormatHistory(line)); while (History.Count > 100) History.RemoveAt(History.Count - 1); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { History.Insert(0, "Journal indisponible ; bilan conservé à l’écran."); }
    }

    /// <summary>
    /// Dispatches on "kind". Any other kind is read as a "bilan" entry with an "outcome" object.
    /// Missing properties throw, and the catch turns that into a placeholder line.
    /// </summary>
    private static string FormatHistory(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // Diagnostic entries use PascalCase names because the anonymous object copies Result's
            // member names. The action entries use the lowercase names given in their Append
            // calls.
            if (root.GetProperty("kind").GetString() == "diagnostic") return $"{root.GetProperty("At").GetDateTimeOffset().ToLocalTime():dd/MM HH:mm:ss} · Diagnostic {(root.GetProperty("Canceled").GetBoolean() ? "annulé" : "terminé")} · {root.GetProperty("Seconds").GetDouble():0.00} s";
            if (root.GetProperty("kind").GetString() == "actions-reelles")
                return $"Actions confirmées : {root.GetProperty("deleted")} fichiers · {root.GetProperty("optimized")} changements du démarrage · {root.GetProperty("failed")} échecs · {root.GetProperty("ignored")} ignorés.";
            if (root.GetProperty("kind").GetString() == "actions-reelles-refus")
                return "Action réelle interrompue : " + root.GetProperty("detail").GetString();
            if (root.GetProperty("kind").GetString() == "actions-fixtures")
            {
                var result = root.GetProperty("result");
                return $"{root.GetProperty("at").GetDateTimeOffset().ToLocalTime():dd/MM HH:mm:ss} · Actions factices : {result.GetProperty("Succeeded")} réussies · {result.GetProperty("Failed")} échecs · {result.GetProperty("Skipped")} ignorées.";
            }
            if (root.GetProperty("kind").GetString() == "actions-fixtures-refus")
                return "Action factice refusée : " + root.GetProperty("detail").GetString();
            var outcome = root.GetProperty("outcome");
            return $"{outcome.GetProperty("At").GetDateTimeOffset().ToLocalTime():dd/MM HH:mm:ss} · {outcome.GetProperty("Cleaned")} nettoyés · {outcome.GetProperty("Optimized")} optimisations · {outcome.GetProperty("GuidesOpened")} guidages.";
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { return "Entrée illisible ; preuve conservée."; }
    }

    internal void NotifyState() { RefreshDashboard(); Changed(); }

    public void Cancel() => cancellation?.Cancel();
    /// <summary>
    /// Sets stopped first so the Can properties and the Prepare and Execute methods refuse new
    /// work. It then cancels, awaits the running task and detaches the timer handler.
    /// </summary>
    public async Task StopAsync() { stopped = true; Cancel(); if (currentTask is not null) await currentTask; timer.Stop(); timer.Tick -= Tick; }

    public bool IsControlled => controlledSession is not null;

    private async Task AddRealChoicesAsync()
    {
        // Real choices require a real-mode, non-canceled result and an engine that reports scoped
        // execution.
        if (IsControlled || Result?.Canceled != false || owner.Cleaner?.Engine.ScopedExecutionAvailable != true) return;
        // Builds one choice per category of deletable items, leaving out the two excluded
        // categories. The category's numeric value is embedded in the id so PrepareRealSelected
        // can parse it back.
        if (owner.Cleaner?.Engine.ScopedExecutionAvailable == true && Result.Cleaner is { } cleaner)
            foreach (var group in cleaner.Items.Where(x => x.CanDelete &&
                x.Category is not CleanerCategory.BrowserBackups and not CleanerCategory.LegacyWindowsRestore).GroupBy(x => x.Category))
                AddChoice(new($"real-cleaner-{(int)group.Key}", "CLEANER · " + group.Key,
                    group.Count() + " fichiers reconnus · " + CleanerViewModel.Size(group.Sum(x => x.Bytes ?? 0)),
                    true, "Confirmation exacte ; suppression définitive", "Moteur avec manifeste"));
        // Created once and reused for later diagnostics.
        startupManager ??= new(Path.Combine(ShieldStorageLocations.DataRoot, "startup"));
        // Reads links and undo records off the UI thread.
        var read = await Task.Run(() => (links: startupManager.Read(), undo: startupManager.ReadUndo()));
        // Cleared first because Dictionary.Add throws on an id already present from a previous
        // diagnostic.
        realStartup.Clear(); realUndo.Clear();
        foreach (var item in read.links)
        {
            var id = "real-startup-" + item.Id;
            realStartup.Add(id, item);
            AddChoice(new(id, "OPTIMIZER · désactiver " + item.Name, item.Path, true, "Démarrage utilisateur ; sauvegarde et retour arrière", "Identité et SHA256"));
        }
        foreach (var item in read.undo)
        {
            var id = "real-restore-" + item.Id;
            realUndo.Add(id, item);
            AddChoice(new(id, "OPTIMIZER · restaurer " + item.Original.Name, item.Original.Path, true, "Copie vérifiée ; aucun écrasement", "Journal durable"));
        }
    }

    private void AddChoice(MaintenanceAction action)
    {
        var c = new MaintenanceChoice(action);
        c.PropertyChanged += (_, _) => { Changed(nameof(CanPreview)); Changed(nameof(ActionReason)); };
        Choices.Add(c);
    }

    /// <summary>
    /// Rejects an empty selection, duplicate ids, and any id that is not an available "real-"
    /// choice, with one common message.
    /// </summary>
    public RealMaintenancePlan PrepareRealSelected(IReadOnlyCollection<string> ids)
    {
        if (stopped || IsBusy || Result is null || IsControlled || ids.Count == 0 ||
            ids.Distinct().Count() != ids.Count || ids.Any(id => !Choices.Any(x => x.Action.Id == id && x.Available && id.StartsWith("real-", StringComparison.Ordinal))))
            throw new InvalidOperationException("Sélection actuelle requise.");
        // Parses the category back from the id suffix; for example, "real-cleaner-3" gives
        // category 3.
        var fileCategories = Choices.Where(x => ids.Contains(x.Action.Id) && x.Action.Id.StartsWith("real-cleaner-", StringComparison.Ordinal))
            .Select(x => int.Parse(x.Action.Id["real-cleaner-".Length..])).ToArray();
        // The engine plan covers every deletable item in the selected categories, not individual
        // files. It is omitted when no cleaner category is selected.
        var cleaner = fileCategories.Length == 0 ? null : owner.Cleaner!.Engine.Prepare(Result.Cleaner!.Id,
            Result.Cleaner.Items.Where(x => x.CanDelete && fileCategories.Contains((int)x.Category)).Select(x => x.Id).ToArray());
        // Ids not found in realStartup or realUndo contribute nothing to the startup or restore
        // lists.
        var links = ids.Where(realStartup.ContainsKey).Select(id => realStartup[id].Id).ToArray();
        var startup = links.Length == 0 ? null : startupManager!.Prepare(links);
        var restore = ids.Where(realUndo.ContainsKey).Select(id => realUndo[id].Id).ToArray();
        // The preview text lists each file with its size, each shortcut with its hash, and each
        // restore target.
        var detail = string.Join("\n", cleaner?.Items.Select(x => $"SUPPRIMER · {x.Path} · {x.Bytes:N0} octets") ?? [])
            + string.Join("\n", startup?.Links.Select(x => "\nDÉSACTIVER · " + x.Path + " · SHA256 " + x.Sha256) ?? [])
            + string.Join("\n", ids.Where(realUndo.ContainsKey).Select(id => "\nRESTAURER · " + realUndo[id].Original.Path))
            + "\nLes fichiers et raccourcis sont revalidés à l'exécution. Aucun processus arrêté. Aucun gain de RAM présumé.";
        // Remembered so ExecuteRealAsync can require this exact instance.
        return realPlan = new(Guid.NewGuid(), cleaner, startup, restore, detail);
    }

    public Task ExecuteRealAsync(
        RealMaintenancePlan plan,
        bool filesConsent,
        bool startupConsent,
        SelectedRecycleCleaner? recycleCleaner = null,
        RecycleSelection? recycle = null)
    {
        // Files need filesConsent, and startup changes or restores need startupConsent. A plan not
        // produced by the latest PrepareRealSelected is refused.
        if (stopped || IsBusy || !ReferenceEquals(plan, realPlan) ||
            (plan.Cleaner is not null && !filesConsent) ||
            ((plan.Startup is not null || plan.Restore.Count != 0) && !startupConsent))
            throw new InvalidOperationException("Consentements exacts requis.");
        // Recycle handling additionally needs filesConsent and a recycle cleaner.
        if (recycle is not null && (!filesConsent || recycleCleaner is null))
            throw new InvalidOperationException("Separate Shell consent required");
        // Builds a copy of the plan carrying the recycle options for this run.
        plan = plan with { RecycleCleaner = recycleCleaner, Recycle = recycle };
        // Clearing realPlan before starting means the same plan cannot be submitted again.
        realPlan = null; isActionRun = true; IsBusy = true; phase = "En cours"; module = "ACTIONS CONFIRMÉES"; operation = "Revalidation du manifeste";
        cancellation = new(); elapsed.Restart(); timer.Start(); owner.NotifyMaintenance(); Changed();
        return currentTask = RunRealAsync(plan, cancellation.Token);
    }

    /// <summary>
    /// Emits a Started event for one module and marks its LiveModules row as active with a zero
    /// count.
    /// </summary>
    private void StartRealModule(string name, string detail)
    {
        var e = new MaintenanceEvent(lastSequence + 1, DateTimeOffset.UtcNow, name, detail, 0, "éléments", true, ActivityKind.Started, AppStrings.MaintenanceEventDetail);
        AddEvent(e);
        LiveModules.Single(x => x.Module == name).Accept(new(name, detail, 0, "éléments", 0) { Event = e });
    }

    /// <summary>
    /// Runs up to three steps in order: file deletion, shortcut disabling, restores. The last two
    /// are skipped once cancellation is requested.
    /// </summary>
    private async Task RunRealAsync(RealMaintenancePlan plan, CancellationToken token)
    {
        CleanerRun? files = null; StartupLinkOutcome? links = null; StartupLinkOutcome? restored = null;
        try
        {
            // The policy check runs before anything is cleared or changed, and only when the plan
            // disables shortcuts.
            if (plan.Startup is not null) await HubCommercialPolicy.RequireAsync(token);
            LiveFeed.Clear(); RecentEvents.Clear(); lastSequence = 0;
            foreach (var row in LiveModules) row.Reset(); await Dispatcher.Yield(DispatcherPriority.Background);
            if (plan.Cleaner is not null)
            {
                module = "CLEANER"; operation = "Revalidation des fichiers confirmés"; Changed(); StartRealModule("CLEANER", operation);
                // Only the latest count is stored; the timer displays it as processed out of the
                // plan's item count.
                var progress = new ForwardProgress<int>(count =>
                {
                    lock (actionProgressLock)
                        pendingActionProgress = new("CLEANER", "Suppression revalidée", count, plan.Cleaner.Items.Count);
                });
                files = (await HubFreeTrial.ExecuteAsync(owner.Cleaner!.Engine, plan.Cleaner,
                    true, progress, token, plan.RecycleCleaner, plan.Recycle,
                    plan.Recycle is not null)).Run;
            }
            if (plan.Startup is not null && !token.IsCancellationRequested)
            {
                module = "OPTIMIZER"; operation = "Désactivation sélective des raccourcis"; StartRealModule("OPTIMIZER", operation); Changed();
                links = await startupManager!.DisableAsync(plan.Startup, true, token);
            }
            if (plan.Restore.Count > 0 && !token.IsCancellationRequested)
            {
                module = "OPTIMIZER"; operation = "Restauration vérifiée"; StartRealModule("OPTIMIZER", operation); Changed();
                restored = await startupManager!.RestoreAsync(plan.Restore, true, token);
            }
            // Totals span all steps. "ignored" counts file outcomes that are neither Deleted nor
            // Failed; for example, 10 results with 7 deleted and 1 failed give 2 ignored.
            var deleted = files?.Results.Count(x => x.Outcome == CleanOutcome.Deleted) ?? 0;
            var optimized = (links?.Changed ?? 0) + (restored?.Changed ?? 0);
            var failed = (files?.Results.Count(x => x.Outcome == CleanOutcome.Failed) ?? 0) + (links?.Failed ?? 0) + (restored?.Failed ?? 0);
            var ignored = (files?.Results.Count(x => x.Outcome is not (CleanOutcome.Deleted or CleanOutcome.Failed)) ?? 0) + (links?.Ignored ?? 0) + (restored?.Ignored ?? 0);
            final = $"{deleted} fichiers supprimés · {CleanerViewModel.Size(files?.DeletedLogicalBytes ?? 0)} logiques\n" +
                    $"Variation libre observée : {files?.ObservedFreeSpaceChange?.ToString("N0") ?? "non mesurée"} octets (autres activités possibles)\n" +
                    $"{optimized} changements du démarrage vérifiés · {failed} échecs · {ignored} ignorés\n" +
                    string.Join("\n", (links?.Details ?? []).Concat(restored?.Details ?? []));
            // Called while IsBusy is still true, so the last buffered progress is shown before the
            // rows are finished.
            FlushActionProgress();
            foreach (var row in LiveModules)
            {
                // A row is active only if its module had work in this plan. HEALTH and STORAGE are
                // always finished as NotStarted.
                var active = row.Module == "CLEANER" ? plan.Cleaner is not null
                    : row.Module == "OPTIMIZER" && (plan.Startup is not null || plan.Restore.Count > 0);
                var count = row.Module == "CLEANER" ? files?.Results.Count ?? 0
                    : row.Module == "OPTIMIZER" ? optimized : 0;
                // Failed and ignored are run-wide totals, so a failure in one module marks every
                // active row Partial.
                row.Finish(new ModuleResult(row.Module, !active ? ModuleState.NotStarted : token.IsCancellationRequested ? ModuleState.Canceled :
                    failed > 0 || ignored > 0 ? ModuleState.Partial : ModuleState.Complete,
                    DateTimeOffset.UtcNow, count, "éléments", active ? "Résultats natifs vérifiés" : "Aucune action dans ce manifeste", [], [], [], [])
                { CountKnown = active });
            }
            final += "\n" + HubFreeTrial.Notice(null);
            phase = token.IsCancellationRequested ? "Annulé" : failed > 0 || ignored > 0 ? "Partiel" : "Terminé";
            operation = "BILAN DES ACTIONS"; counts = $"{deleted} fichiers · {optimized} changements";
            // Records the counts and the raw step results. FormatHistory reads them back under the
            // "actions-reelles" kind.
            Append(new
            {
                kind = "actions-reelles",
                at = DateTimeOffset.UtcNow,
                plan.Id,
                deleted,
                optimized,
                failed,
                ignored,
                files,
                links,
                restored
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or OperationCanceledException)
        {
            // Cancellation also lands here. Any step results gathered before the exception are
            // journaled with the refusal.
            phase = "Interrompu"; final = "Exécution non entièrement confirmée : " + e.Message;
            Append(new
            {
                kind = "actions-reelles-refus",
                at = DateTimeOffset.UtcNow,
                plan.Id,
                detail = e.Message,
                files,
                links,
                restored
            });
        }
        finally
        {
            // Deselects and removes all choices and clears the id maps. After a real run, a new
            // diagnostic is needed to offer actions again, although Result is kept.
            foreach (var x in Choices) x.Selected = false;

            Choices.Clear();
            realStartup.Clear();
            realUndo.Clear();

            elapsed.Stop();
            timer.Stop();

            IsBusy = false;
            isActionRun = false;

            cancellation?.Dispose();
            cancellation = null;

            owner.NotifyMaintenance();
            Changed();
        }
    }

    /// <summary>
    /// Offers one fixture choice per category of deletable items, with no category exclusions, and
    /// one per enabled startup setting from the session.
    /// </summary>
    private void AddControlledChoices()
    {
        if (controlledSession is null || Result?.Cleaner is not { } cleaner) return;
        foreach (var group in cleaner.Items.Where(x => x.CanDelete).GroupBy(x => x.Category))
            AddChoice(new($"fixture-cleaner-{(int)group.Key}", $"{group.Key} · {group.Count()} fichiers factices",
                "Données de test exclusivement ; " + CleanerViewModel.Size(group.Sum(x => x.Bytes ?? 0)),
                true, "Suppression définitive · consentement explicite", "Identité native et manifeste"));
        foreach (var setting in controlledSession.Startup.Read().Where(x => x.Enabled))
            AddChoice(new($"fixture-startup-{setting.Id}", "Désactiver " + setting.Name,
                "Modèle JSON isolé, retour arrière disponible ; aucun démarrage Windows modifié.",
                true, "Changement factice réversible", "Revalidation identité et SHA-256"));
    }

    public ControlledActionPlan PrepareControlledSelected(IReadOnlyCollection<string> ids)
    {
        // Requires an attached session and a cleaner result, and rejects empty, duplicate or
        // unavailable non-"fixture-" ids.
        if (stopped || IsBusy || controlledSession is null || Result?.Cleaner is not { } cleaner ||
            ids.Count == 0 || ids.Distinct().Count() != ids.Count ||
            ids.Any(id => !Choices.Any(x => x.Available && x.Action.Id == id && id.StartsWith("fixture-", StringComparison.Ordinal))))
            throw new InvalidOperationException("Opération réelle non autorisée dans ce contexte.");
        // Turns "fixture-cleaner-N" back into the category enum by its numeric value.
        var categories = ids.Where(x => x.StartsWith("fixture-cleaner-", StringComparison.Ordinal))
            .Select(x => (CleanerCategory)int.Parse(x["fixture-cleaner-".Length..])).ToArray();
        var files = cleaner.Items.Where(x => x.CanDelete && categories.Contains(x.Category)).Select(x => x.Id).ToArray();
        // Startup ids are the suffix after "fixture-startup-", passed to the session unchanged.
        var startup = ids.Where(x => x.StartsWith("fixture-startup-", StringComparison.Ordinal))
            .Select(x => x["fixture-startup-".Length..]).ToArray();
        return controlledSession.Prepare(cleaner.Id, files, startup);
    }

    public Task ExecuteControlledAsync(ControlledActionPlan plan, ActionConsents consent)
    {
        // Does not compare the plan with an earlier Prepare result; the plan and the consents are
        // passed to the session as given.
        if (stopped || IsBusy || controlledSession is null) throw new InvalidOperationException("Session isolée indisponible.");
        isActionRun = true; IsBusy = true; phase = "En cours"; module = "ACTIONS · TEST ISOLÉ"; operation = "Revalidation du manifeste confirmé";
        cancellation = new(); elapsed.Restart(); timer.Start(); owner.NotifyMaintenance(); Changed();
        return currentTask = RunControlledAsync(plan, consent, cancellation.Token);
    }

    private async Task RunControlledAsync(ControlledActionPlan plan, ActionConsents consent, CancellationToken token)
    {
        try
        {
            // Clears the feed and resets lastSequence so the action's events start a fresh
            // numbering.
            LiveFeed.Clear(); RecentEvents.Clear(); lastSequence = 0;
            foreach (var row in LiveModules) row.Reset();
            await Dispatcher.Yield(DispatcherPriority.Background);
            // Each progress report replaces the pending one under the lock; the timer applies the
            // latest.
            var result = await controlledSession!.ExecuteAsync(plan, consent,
                new ForwardProgress<ControlledActionProgress>(p =>
                {
                    lock (actionProgressLock)
                        pendingActionProgress = p;
                }), token);
            FlushActionProgress();
            // Rows are finished as for real runs, using the session's counts: results for CLEANER
            // and changed settings for OPTIMIZER.
            foreach (var row in LiveModules)
            {
                var count = row.Module == "CLEANER" ? result.Cleaner?.Results.Count ?? 0
                    : row.Module == "OPTIMIZER" ? result.Startup?.Changed ?? 0 : 0;
                var active = row.Module == "CLEANER" ? plan.Cleaner is not null
                    : row.Module == "OPTIMIZER" && plan.Startup is not null;
                row.Finish(new ModuleResult(row.Module, !active ? ModuleState.NotStarted : result.Canceled ? ModuleState.Canceled :
                    result.Failed > 0 || result.Skipped > 0 ? ModuleState.Partial : ModuleState.Complete,
                    DateTimeOffset.UtcNow, count, "opérations factices", active ? "Résultat factice confirmé" : "Sans action dans ce manifeste", [], [], [], [])
                { CountKnown = active });
            }
            // Partial when any operation failed or was skipped; canceled takes precedence.
            phase = result.Canceled ? "Annulé" : result.Failed > 0 || result.Skipped > 0 ? "Partiel" : "Terminé";
            final = $"{result.Succeeded} opérations réussies · {result.Failed} échecs · {result.Skipped} ignorées\n" +
                    $"{result.Cleaner?.Results.Count(x => x.Outcome == CleanOutcome.Deleted) ?? 0} fichiers factices supprimés · {CleanerViewModel.Size(result.Cleaner?.DeletedLogicalBytes ?? 0)} logiques\n" +
                    $"Variation libre observée : {result.Cleaner?.ObservedFreeSpaceChange?.ToString("N0") ?? "non mesurée"} octets (autres activités possibles)\n" +
                    $"{result.Startup?.Changed ?? 0} changements du démarrage factice ; avant/après : {result.Startup?.BeforeHash ?? "sans objet"} → {result.Startup?.AfterHash ?? "sans objet"}\n" + result.Detail;
            operation = result.Canceled ? "ACTION INTERROMPUE" : "BILAN DES ACTIONS FACTICES"; counts = $"{result.Succeeded} réussies · {result.Failed} échecs · {result.Skipped} ignorées";
            // Journaled as "actions-fixtures" with the full result, which FormatHistory summarises
            // from its Succeeded, Failed and Skipped fields.
            Append(new { kind = "actions-fixtures", at = DateTimeOffset.UtcNow, plan.Id, result });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The refusal entry has no "at" property, and FormatHistory formats this kind from its
            // detail alone.
            phase = "Erreur"; final = "Action refusée ou interrompue : " + e.Message; operation = "ACTION NON CONFIRMÉE";
            Append(new { kind = "actions-fixtures-refus", plan.Id, detail = e.Message });
        }
        finally
        {
            // Clearing controlledSession ends controlled mode. Fixture choices are deselected but
            // stay listed, and CanPreview then only counts "real-" ids.
            elapsed.Stop(); timer.Stop(); IsBusy = false; cancellation?.Dispose(); cancellation = null; foreach (var x in Choices.Where(x => x.Action.Id.StartsWith("fixture-", StringComparison.Ordinal))) x.Selected = false; controlledSession = null; isActionRun = false; owner.NotifyMaintenance(); Changed();
        }
    }
}
