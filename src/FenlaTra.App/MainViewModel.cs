/*
 * Gathers system diagnostics, security provider states, process and startup readings and the
 * application's own cost, and exposes them to a WPF view as observable collections and formatted
 * French text. A five-second DispatcherTimer drives OnTick, which ages the tiles, raises change
 * notifications only for time-dependent texts whose value moved, and starts an automatic refresh
 * once the configured interval has passed. RefreshAsync and RefreshPerformanceAsync each keep one
 * in-flight task and refuse to start during a language change, a running refresh or busy
 * maintenance. Results are applied to fields and collections after awaits that resume on the
 * calling context, and each round can append journal entries and trend points through LocalStorage
 * and TrendStorage. StartAsync starts the timer after a first refresh, and StopAsync cancels the
 * shared lifetime token and awaits the pending work.
 */
using FenlaTra.Core;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Threading;

namespace FenlaTra.App;

public sealed class MainViewModel : Observable
{
    /// <summary>
    /// The only names Navigate accepts; PageTitle maps each one to a heading, with "Overview"
    /// falling through to the default case.
    /// </summary>
    public static readonly string[] Pages = ["Overview", "Storage", "Optimizer", "Cleaner", "Health", "History", "Settings"];
    private readonly IDiagnosticCollector collector;
    private readonly IReadOnlySecurityAdapter securityAdapter;
    private readonly LocalStorage storage;
    private readonly IPerformanceCollector? performanceCollector;
    private readonly IAppCostCollector? appCostCollector;
    private readonly TrendStorage trendStorage;
    /// <summary>
    /// The running performance read, returned to callers who arrive while performanceBusy is set
    /// and awaited by StopAsync.
    /// </summary>
    private Task? performanceTask;
    private bool performanceBusy;
    /// <summary>
    /// Set for the duration of SaveLanguageAsync; both refresh entry points refuse to start while
    /// it is true.
    /// </summary>
    private bool languageChanging;
    /// <summary>
    /// Null means never read; a measurement with a null Value means read but unavailable, and the
    /// summary texts treat the two cases differently.
    /// </summary>
    private Measurement<AppCostData>? appCost;
    private Measurement<ProcessSnapshot>? processSnapshot;
    private Measurement<IReadOnlyList<StartupEntry>>? startupSnapshot;
    private AppSettings settings;
    /// <summary>
    /// The last refresh started; a call rejected by the guard in RefreshAsync gets this task back
    /// so it can await the running round.
    /// </summary>
    private Task? refreshTask;
    /// <summary>
    /// One cancellation source shared by every background read and storage write; it is cancelled
    /// only in StopAsync, after which refreshes are refused.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Ticks on the UI thread at a fixed 5 s regardless of RefreshSeconds, so an automatic refresh
    /// starts on the first tick after the interval has elapsed rather than exactly on it.
    /// </summary>
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// MinValue marks "never": RefreshStatus shows the waiting text, the first tick is eligible for
    /// an automatic refresh, and the first trend save is not throttled.
    /// </summary>
    private DateTimeOffset lastRefresh = DateTimeOffset.MinValue;
    private DateTimeOffset lastCollectionStart = DateTimeOffset.MinValue;
    private DateTimeOffset lastTrend = DateTimeOffset.MinValue;
    /// <summary>
    /// Last text sent for each time-dependent property, so OnTick raises PropertyChanged only when
    /// the rendered text actually changes.
    /// </summary>
    private readonly Dictionary<string, string> temporalValues = [];
    private string currentPage = "Overview";
    public ObservableCollection<ProcessRow> TopCpu { get; } = [];
    public ObservableCollection<ProcessRow> TopRam { get; } = [];
    public ObservableCollection<StartupEntry> StartupEntries { get; } = [];
    public ObservableCollection<TrendRow> Snapshots { get; } = [];
    public ObservableCollection<MetricTile> Metrics { get; } = [];
    public ObservableCollection<MetricTile> Volumes { get; } = [];
    public ObservableCollection<ProviderRow> Providers { get; } = [];
    public ObservableCollection<JournalEntry> History { get; } = [];
    /// <summary>
    /// Every volume root seen since start, compared case-insensitively; roots are never removed, so
    /// a vanished drive keeps a tile marked unavailable.
    /// </summary>
    private readonly Dictionary<string, VolumeData> knownVolumes = new(StringComparer.OrdinalIgnoreCase);
    private DiagnosticSnapshot? diagnostics;
    private SecuritySnapshot? security;
    private bool busy;
    private string? error;
    /// <summary>
    /// Loads settings and the stored trend and journal history synchronously; an I/O or access
    /// failure leaves that collection partly filled and sets error, and a later failure overwrites
    /// an earlier message.
    /// </summary>
    public MainViewModel(IDiagnosticCollector collector, IReadOnlySecurityAdapter securityAdapter, LocalStorage storage, IPerformanceCollector? performanceCollector = null, IAppCostCollector? appCostCollector = null, CleanerViewModel? cleaner = null, MaintenanceViewModel? maintenance = null)
    {
        this.collector = collector;
        this.securityAdapter = securityAdapter;
        this.storage = storage;
        Cleaner = cleaner;
        Maintenance = maintenance;
        this.performanceCollector = performanceCollector;
        this.appCostCollector = appCostCollector;
        // A settings warning becomes the first ErrorMessage until a refresh clears it.
        var loaded = storage.LoadSettings(); settings = loaded.Settings; error = loaded.Warning;
        trendStorage = new TrendStorage(storage.Root);
        try { foreach (var point in trendStorage.ReadRecent()) Snapshots.Add(new TrendRow(point)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { error = "Instantanés locaux non accessibles."; }
        try { foreach (var item in storage.ReadRecent()) History.Add(item); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { error = "Historique local non accessible."; }
        // The handler is attached here, but the timer only starts in StartAsync.
        clock.Tick += OnTick; 
    }
    public CleanerViewModel? Cleaner { get; }
    /// <summary>
    /// Replaced by ConfigureMaintenance, which supplies this instance to the new
    /// MaintenanceViewModel.
    /// </summary>
    public MaintenanceViewModel? Maintenance { get; private set; }
    public string CurrentPage => currentPage;
    public string PageTitle => currentPage switch { "Storage" => "STORAGE", "Optimizer" => "OPTIMIZER", "Cleaner" => "CLEANER", "Health" => "HEALTH", "History" => "Historique", "Settings" => "Paramètres", _ => "Vue d'ensemble" };
    public bool BaseBusy => busy || performanceBusy || languageChanging;
    /// <summary>
    /// IsBusy adds the maintenance view model's busy state to the view model's own flags in
    /// BaseBusy.
    /// </summary>
    public bool IsBusy => BaseBusy || (Maintenance?.IsBusy ?? false);
    public string RefreshStatus => busy ? "Actualisation en cours…" : lastRefresh == DateTimeOffset.MinValue ? "En attente des premières mesures" : $"Dernière actualisation · {lastRefresh.ToLocalTime():HH:mm:ss}";
    public string ErrorMessage => error ?? "";
    public string LocalDataDirectory => storage.Root;
    public string Language => settings.Language;
    /// <summary>
    /// Settings are replaced only after the save succeeds; if validation or the save throws, the
    /// language is unchanged, the exception reaches the caller and the flag is still reset in
    /// finally.
    /// </summary>
    public async Task SaveLanguageAsync(string language)
    {
        // The cleaner's busy state is checked here as well, although IsBusy does not include it.
        if (IsBusy || (Cleaner?.IsBusy ?? false)) throw new InvalidOperationException("Une opération est en cours.");
        if (language is not ("fr" or "en")) throw new ArgumentException("Unsupported language.");
        languageChanging = true; Notify(nameof(IsBusy));
        try { var changed = (settings with { Language = language }).Validate(); await storage.SaveSettingsAsync(changed, CancellationToken.None); settings = changed; Changed(nameof(Language)); }
        finally { languageChanging = false; Notify(nameof(IsBusy)); }
    }
    public string RefreshExplanation => $"CPU et RAM toutes les {settings.RefreshSeconds} secondes ; volumes toutes les 15 secondes ; sécurité toutes les 60 secondes. Actualisation manuelle complète.";
    /// <summary>
    /// The setter changes the in-memory settings only; the value is persisted when
    /// SaveSettingsAsync runs.
    /// </summary>
    public bool AutomaticRefresh { get => settings.AutomaticRefresh; set { settings = settings with { AutomaticRefresh = value }; Changed(nameof(AutomaticRefresh)); } }
    public Measurement<ProcessSnapshot>? ProcessSnapshot => processSnapshot;
    public Measurement<IReadOnlyList<StartupEntry>>? StartupSnapshot => startupSnapshot;
    public Measurement<AppCostData>? AppCost => appCost;
    /// <summary>
    /// Three cases: a CPU value is shown, an Unavailable state is reported, or any other case means
    /// the first sampling interval has not completed yet.
    /// </summary>
    public string AppCpuText => appCost?.Value?.CpuPercent is { } value ? $"{value:0.00} %" : appCost?.State == Availability.Unavailable ? "Indisponible" : "Intervalle en attente";
    public string AppMemoryText => appCost?.Value is { } value ? $"{MetricMath.Size((ulong)value.WorkingSetBytes)} résidents · {MetricMath.Size((ulong)value.PrivateBytes)} privés" : "Mémoire propre indisponible";
    /// <summary>
    /// The detail is reported as stale once the sample is more than 20 s old, judged against the
    /// current clock on each read.
    /// </summary>
    public string AppCostDetail => appCost?.Value is not { } value ? "Première lecture en attente." : $"{MetricMath.StateLabel(appCost.EffectiveState(DateTimeOffset.UtcNow, TimeSpan.FromSeconds(20)))} · {appCost.MeasuredAt.ToLocalTime():HH:mm:ss} · intervalle {value.IntervalSeconds?.ToString("0.0") ?? "—"} s · CPU normalisé au PC, processus TRINITY uniquement.";
    /// <summary>
    /// Available memory is derived as total minus used, e.g. 16 GiB total and 10 GiB used gives 6
    /// GiB.
    /// </summary>
    public string DetailedMemory => diagnostics?.Memory.Value is not { } memory ? "Détails RAM indisponibles." : $"Disponibles : {MetricMath.Size(memory.TotalBytes - memory.UsedBytes)} · engagement système : {OptionalSize(memory.CommitTotalBytes)} / {OptionalSize(memory.CommitLimitBytes)} · cache système : {OptionalSize(memory.SystemCacheBytes)}";
    private static string OptionalSize(ulong? value) => value is { } bytes ? MetricMath.Size(bytes) : "—";
    /// <summary>
    /// Four cases in order: read in progress, never read, read but unavailable, or a value judged
    /// stale after two minutes.
    /// </summary>
    public string PerformanceSummary => performanceBusy ? "Lecture en cours…" : processSnapshot is null ? "Aucun relevé de processus. Lancez une lecture manuelle." : processSnapshot.Value is null ? $"Indisponible · {processSnapshot.MeasuredAt.ToLocalTime():HH:mm:ss} · aucun nombre de processus confirmé" : $"{MetricMath.StateLabel(processSnapshot.EffectiveState(DateTimeOffset.UtcNow, TimeSpan.FromMinutes(2)))} · {processSnapshot.MeasuredAt.ToLocalTime():HH:mm:ss} · {processSnapshot.Value?.EnumeratedCount ?? 0} processus relevés · {processSnapshot.Value?.CpuUnavailableCount ?? 0} CPU non confirmés.";
    public string ProcessExplanation => processSnapshot?.Detail ?? "CPU moyen sur un court intervalle, normalisé à tous les processeurs. La RAM résidente inclut des pages partagées.";
    /// <summary>
    /// Startup readings are allowed five minutes before they count as stale; the count comes from
    /// StartupEntries, not from the snapshot.
    /// </summary>
    public string StartupSummary => startupSnapshot is null ? "Aucun relevé de démarrage." : startupSnapshot.Value is null ? $"Indisponible · {startupSnapshot.MeasuredAt.ToLocalTime():HH:mm:ss} · aucune déclaration confirmée" : $"{MetricMath.StateLabel(startupSnapshot.EffectiveState(DateTimeOffset.UtcNow, TimeSpan.FromMinutes(5)))} · {startupSnapshot.MeasuredAt.ToLocalTime():HH:mm:ss} · {StartupEntries.Count} déclarations détectées.";
    public string StartupExplanation => startupSnapshot?.Detail ?? "Lecture des déclarations de démarrage, sans modification.";
    public DiagnosticSnapshot? Diagnostics => diagnostics;
    public SecuritySnapshot? Security => security;
    public string WindowsTitle => diagnostics?.Windows.Value?.Name ?? "Windows · lecture en attente";
    public string WindowsDetail => diagnostics?.Windows.Value is { } w ? $"{w.Version} · {w.Architecture}" : diagnostics?.Windows.Detail ?? "L'identification système n'est pas encore disponible.";
    public string ProcessorDetail => diagnostics?.Windows.Value?.CpuName ?? "Modèle CPU non renseigné";
    public string SecurityTitle => security?.Summary(DateTimeOffset.UtcNow) ?? "État de sécurité en cours de lecture";
    public string ProviderNames => security?.Providers.Value is { Count: > 0 } providers ? string.Join(" · ", providers.Select(p => p.Name)) : "Fournisseur non confirmé";
    public string ProviderStateSummary => security is null ? "Lecture des fournisseurs en cours…" : (security.Providers.Value is not { Count: > 0 } providers ? security.Providers.State == Availability.Available ? "Aucun fournisseur déclaré" : "Fournisseurs non confirmés · information indisponible ou partielle" : string.Join("\n", providers.Select(p => $"{p.Name} · {SecurityLabels.State(p.State)}")));
    public string SecurityDetail => security?.Providers.Detail ?? "Lecture des interfaces Windows officielles…";
    /// <summary>
    /// Security readings get a 90 s freshness window, longer than the 60 s re-read interval used in
    /// RefreshCoreAsync.
    /// </summary>
    public string SecurityFreshness => security is not null ? $"{MetricMath.StateLabel(security.Providers.EffectiveState(DateTimeOffset.UtcNow, TimeSpan.FromSeconds(90)))} · contrôle à {security.CompletedAt.ToLocalTime():HH:mm:ss}" : "Aucune mesure disponible";
    /// <summary>
    /// A CPU reading older than 15 s takes priority; otherwise all four sources must be Available
    /// for the complete status.
    /// </summary>
    public string DataStatus => diagnostics is not null ? diagnostics.Cpu.EffectiveState(DateTimeOffset.UtcNow, TimeSpan.FromSeconds(15)) is Availability.Stale ? "Certaines mesures sont périmées" : new[] { diagnostics.Windows.State, diagnostics.Cpu.State, diagnostics.Memory.State, diagnostics.Volumes.State }.All(state => state == Availability.Available) ? "Diagnostics de base disponibles" : "Diagnostics partiels · consulter les sources" : "En attente des données";
    public string DiagnosticSources => diagnostics is null ? "Aucune mesure disponible." : $"CPU : {diagnostics.Cpu.Source}\nRAM : {diagnostics.Memory.Source}\nStockage : {diagnostics.Volumes.Source}\nSystème : {diagnostics.Windows.Source}";

    public void Navigate(string page)
    {
        // Rejects any name outside Pages before changing the current page.
        if (!Pages.Contains(page)) throw new ArgumentOutOfRangeException(nameof(page));
        currentPage = page; Notify(nameof(CurrentPage), nameof(PageTitle));
    }
    /// <summary>
    /// The first refresh forces a security read; the timer is not started if StopAsync cancelled
    /// the lifetime meanwhile.
    /// </summary>
    public async Task StartAsync()
    {
        await RefreshAsync(true);
        if (!lifetime.IsCancellationRequested) clock.Start();
    }
    /// <summary>
    /// Runs on the UI thread every 5 s; it ages tiles, re-evaluates the time-dependent texts, then
    /// possibly starts an automatic refresh.
    /// </summary>
    private async void OnTick(object? sender, EventArgs e) {
        foreach (var tile in Metrics.Concat(Volumes)) tile.Tick();
        foreach (var (name, value) in new (string, string)[] {
            (nameof(DataStatus), DataStatus),
            (nameof(SecurityFreshness), SecurityFreshness),
            (nameof(SecurityTitle), SecurityTitle),
            (nameof(AppCostDetail), AppCostDetail),
            (nameof(PerformanceSummary), PerformanceSummary),
            (nameof(StartupSummary), StartupSummary)
        }) if (!temporalValues.TryGetValue(name, out var previous) || previous != value) { temporalValues[name] = value; Changed(name); }
        // The 100 ms tolerance absorbs timer jitter: with RefreshSeconds 10, a tick 9.95 s after
        // the last start passes (9.95 ≥ 9.9) instead of waiting another 5 s.
        if (AutomaticRefresh && !busy && !performanceBusy && DateTimeOffset.UtcNow - lastCollectionStart >= TimeSpan.FromSeconds(settings.RefreshSeconds) - TimeSpan.FromMilliseconds(100)) await RefreshAsync(false);
    }
    /// <summary>
    /// When blocked, it hands back the previous refresh task, which may already be complete, rather
    /// than starting a new one; a running performance read does not block it.
    /// </summary>
    public Task RefreshAsync(bool forceSecurity) {
        if (languageChanging || busy || (Maintenance?.IsBusy ?? false) || lifetime.IsCancellationRequested)
            return refreshTask ?? Task.CompletedTask;
        refreshTask = RefreshCoreAsync(forceSecurity);
        return refreshTask;
    }
    private async Task RefreshCoreAsync(bool forceSecurity)
    {
        // The start time is recorded before any work, so the automatic interval is measured from
        // start to start; the previous error is cleared for the new round.
        lastCollectionStart = DateTimeOffset.UtcNow; busy = true; error = null; Notify(nameof(IsBusy), nameof(RefreshStatus), nameof(ErrorMessage));
        try
        {
            var token = lifetime.Token;
            var diagnosticTask = Task.Run(() => collector.CollectAsync(token, forceSecurity), token);
            // Security is re-read only when forced, never read, or the last reading finished at
            // least 60 s ago.
            bool shouldReadSecurity = forceSecurity || security is null || DateTimeOffset.UtcNow - security.CompletedAt >= TimeSpan.FromSeconds(60);
            Task<SecuritySnapshot>? securityTask = shouldReadSecurity ? Task.Run(() => securityAdapter.ReadAsync(token), token) : null;
            // If either task faults, the exception surfaces here before any field is assigned, so
            // nothing from this round is applied.
            await Task.WhenAll(diagnosticTask, securityTask ?? Task.CompletedTask);
            diagnostics = await diagnosticTask; UpdateMetrics();
            // The app cost is sampled only after the diagnostics have been applied.
            if (appCostCollector is not null) appCost = appCostCollector.Sample();
            Notify(nameof(WindowsTitle), nameof(WindowsDetail), nameof(ProcessorDetail), nameof(DataStatus), nameof(DiagnosticSources), nameof(DetailedMemory), nameof(AppCpuText), nameof(AppMemoryText), nameof(AppCostDetail));
            if (securityTask is not null)
            {
                security = await securityTask;
                // Provider rows are rebuilt from scratch; an unavailable provider list leaves the
                // table empty.
                Providers.Clear();
                foreach (var p in security.Providers.Value ?? [])
                    Providers.Add(new(p.Name, SecurityLabels.State(p.State), p.SignaturesCurrent is null ? "Inconnu" : p.SignaturesCurrent.Value ? "À jour" : "Non à jour", "Non exposé par Security Center", p.ReportedTimestamp ?? "Horodatage fournisseur non disponible"));
                Notify(nameof(SecurityTitle), nameof(ProviderStateSummary), nameof(ProviderNames), nameof(SecurityDetail), nameof(SecurityFreshness));
                // Every security read adds a journal entry, so forced reads add one each time.
                await RecordAsync("SECURITY_READ", "Lecture des états Windows ; aucune intervention.", token);
            }
            // forceSecurity doubles as the manual flag, letting a manual refresh bypass the
            // one-minute trend throttle.
            await SaveTrendAsync(forceSecurity, token);
            // Only a round that completes without an exception updates the refresh time shown in
            // RefreshStatus.
            lastRefresh = DateTimeOffset.UtcNow;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException) { error = "Actualisation incomplète. Les anciennes valeurs conservent leur date de mesure."; }
        finally { busy = false; Maintenance?.NotifyState(); Notify(nameof(IsBusy), nameof(RefreshStatus), nameof(ErrorMessage)); }
    }

    /// <summary>
    /// Each call builds a new MaintenanceViewModel bound to this instance and the storage root.
    /// </summary>
    public void ConfigureMaintenance(MaintenanceCoordinator coordinator) =>
        Maintenance = new MaintenanceViewModel(coordinator, this, storage.Root);
    internal void NotifyMaintenance() { Notify(nameof(IsBusy)); Maintenance?.NotifyState(); }
    /// <summary>
    /// Applies only the parts the maintenance run produced; the performance tables are rebuilt in
    /// every case from whatever snapshots are now held.
    /// </summary>
    internal void AcceptMaintenance(MaintenanceResult result)
    {
        if (result.Diagnostics is { } acceptedDiagnostics) { diagnostics = acceptedDiagnostics; UpdateMetrics(); Notify(nameof(WindowsTitle), nameof(WindowsDetail), nameof(ProcessorDetail), nameof(DataStatus), nameof(DiagnosticSources), nameof(DetailedMemory)); }
        if (result.Processes is { } acceptedProcesses) { processSnapshot = acceptedProcesses; }
        if (result.Startup is { } acceptedStartup) { startupSnapshot = acceptedStartup; }
        PopulatePerformance();
        if (result.Cleaner is { } acceptedScan) { Cleaner?.AdoptScan(acceptedScan); }
        Notify(nameof(PerformanceSummary), nameof(ProcessExplanation), nameof(StartupSummary), nameof(StartupExplanation));
    }

    /// <summary>
    /// Keeps the eight highest CPU and the eight highest working-set processes, excluding any whose
    /// value is unknown.
    /// </summary>
    private void PopulatePerformance()
    {
        TopCpu.Clear(); TopRam.Clear(); StartupEntries.Clear();
        foreach (var process in (processSnapshot?.Value?.Processes ?? []).Where(x => x.CpuPercent is not null).OrderByDescending(x => x.CpuPercent).Take(8)) TopCpu.Add(ToRow(process));
        foreach (var process in (processSnapshot?.Value?.Processes ?? []).Where(x => x.WorkingSetBytes is not null).OrderByDescending(x => x.WorkingSetBytes).Take(8)) TopRam.Add(ToRow(process));
        foreach (var entry in startupSnapshot?.Value ?? []) StartupEntries.Add(entry);
    }
    /// <summary>
    /// Requires diagnostics to be set. Builds the CPU and memory tiles, then the system-volume tile
    /// followed by one tile per known volume.
    /// </summary>
    private void UpdateMetrics()
    {
        var snapshot = diagnostics!; var next = new List<MetricTile>(); var volumeTiles = new List<MetricTile>();
        next.Add(new("CPU · SYSTÈME GLOBAL", snapshot.Cpu.Value is { } c ? $"{c.UsedPercent:0.0} %" : "—", snapshot.Cpu.Value is { } cpu ? $"{cpu.LogicalProcessors} processeurs logiques · intervalle {cpu.SampleMilliseconds / 1000d:0.0} s" : snapshot.Cpu.Detail ?? "Mesure indisponible", snapshot.Cpu.Value?.UsedPercent, snapshot.Cpu.State, snapshot.Cpu.MeasuredAt, snapshot.Cpu.Source, TimeSpan.FromSeconds(15)));
        next.Add(new("MÉMOIRE PHYSIQUE", snapshot.Memory.Value is { } m ? $"{m.UsedPercent:0.0} %" : "—", snapshot.Memory.Value is { } mem ? $"{MetricMath.Size(mem.UsedBytes)} utilisés sur {MetricMath.Size(mem.TotalBytes)}" : snapshot.Memory.Detail ?? "Mesure indisponible", snapshot.Memory.Value?.UsedPercent, snapshot.Memory.State, snapshot.Memory.MeasuredAt, snapshot.Memory.Source, TimeSpan.FromSeconds(15)));
        // The root of the Windows folder, for example "C:\", picks the system volume out of the
        // reported list.
        var systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        var systemVolume = snapshot.Volumes.Value?.FirstOrDefault(v => string.Equals(v.Root, systemRoot, StringComparison.OrdinalIgnoreCase));
        volumeTiles.Add(new("ESPACE LIBRE · SYSTÈME", systemVolume is { State: Availability.Available } sv ? MetricMath.Size((ulong)sv.FreeBytes) : "—", systemVolume is { State: Availability.Available } current ? $"{current.Root} · capacité {MetricMath.Size((ulong)current.TotalBytes)} · {current.UsedPercent:0.0} % occupés" : "Volume système non lisible", systemVolume?.UsedPercent, systemVolume?.State ?? Availability.Unavailable, snapshot.Volumes.MeasuredAt, snapshot.Volumes.Source, TimeSpan.FromSeconds(20)));
        var currentVolumes = (snapshot.Volumes.Value ?? []).Select(x => x.Root).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToArray is needed because entries are rewritten while iterating; roots missing from this
        // reading keep their last data but are marked Unavailable.
        foreach (var root in knownVolumes.Keys.ToArray()) if (!currentVolumes.Contains(root)) knownVolumes[root] = knownVolumes[root] with { State = Availability.Unavailable, Detail = "Volume précédemment observé, actuellement absent ou inaccessible ; capacité non affichée." };
        foreach (var volume in snapshot.Volumes.Value ?? []) knownVolumes[volume.Root] = volume;
        foreach (var volume in knownVolumes.Values) volumeTiles.Add(new(volume.Root + (string.IsNullOrWhiteSpace(volume.Label) ? "" : " · " + volume.Label), "", volume.State == Availability.Available ? $"{MetricMath.Size((ulong)(volume.TotalBytes - volume.FreeBytes))} utilisés · {MetricMath.Size((ulong)volume.FreeBytes)} libres / {MetricMath.Size((ulong)volume.TotalBytes)} · {volume.UsedPercent:0.0} % occupés" : volume.Detail ?? "Volume indisponible", volume.UsedPercent, volume.State, snapshot.Volumes.MeasuredAt, snapshot.Volumes.Source, TimeSpan.FromSeconds(20)));
        SynchronizeTiles(Metrics, next); SynchronizeTiles(Volumes, volumeTiles);
    }
    /// <summary>
    /// Every notification batch also refreshes the maintenance view model's state.
    /// </summary>
    private void Notify(params string[] properties) { foreach (var p in properties) Changed(p); Maintenance?.NotifyState(); }
    /// <summary>
    /// Reconciles by position: a matching title updates the tile in place, a different title
    /// replaces it, and surplus tiles are trimmed. Example: existing A,B,C with next A,D gives A
    /// updated, D in place of B, and C removed.
    /// </summary>
    private static void SynchronizeTiles(ObservableCollection<MetricTile> existing, IReadOnlyList<MetricTile> next)
    {
        for (int i = 0; i < next.Count; i++)
        {
            if (i >= existing.Count) existing.Add(next[i]);
            else if (existing[i].Title == next[i].Title) existing[i].UpdateFrom(next[i]);
            else existing[i] = next[i];
        }
        while (existing.Count > next.Count) existing.RemoveAt(existing.Count - 1);
    }
    /// <summary>
    /// Automatic saves are limited to one per minute. A point is shown and lastTrend advances even
    /// when storage reports the append as incomplete.
    /// </summary>
    private async Task SaveTrendAsync(bool manual, CancellationToken token)
    {
        if (!manual && DateTimeOffset.UtcNow - lastTrend < TimeSpan.FromMinutes(1)) return;
        var sampledAt = DateTimeOffset.UtcNow;
        var freeMemory = diagnostics?.Memory.Value is { } memory ? memory.TotalBytes - memory.UsedBytes : (ulong?)null;
        var point = new TrendPoint(sampledAt, diagnostics?.Cpu.Value?.UsedPercent, diagnostics?.Memory.Value?.UsedPercent, freeMemory, appCost?.Value?.CpuPercent, appCost?.Value?.WorkingSetBytes);
        bool complete = await trendStorage.AppendAsync(point, token);
        lastTrend = point.At;
        Snapshots.Insert(0, new TrendRow(point));
        // New rows go in at index 0, so removing index 60 keeps the 60 newest rows.
        if (Snapshots.Count > 60) Snapshots.RemoveAt(60);
        if (!complete) error = "Instantanés locaux pleins ; aucune ancienne donnée supprimée.";
    }
    /// <summary>
    /// A caller arriving during a read gets the running task, but other blocking conditions return
    /// a completed task instead of the previous one.
    /// </summary>
    public Task RefreshPerformanceAsync()
    {
        if (performanceBusy) return performanceTask ?? Task.CompletedTask;
        if (languageChanging || busy || (Maintenance?.IsBusy ?? false) || lifetime.IsCancellationRequested) return Task.CompletedTask;
        performanceTask = RefreshPerformanceCoreAsync();
        return performanceTask;
    }
    private async Task RefreshPerformanceCoreAsync()
    {
        // With no collector it returns without setting the busy flag or notifying.
        if (performanceCollector is null) return;
        performanceBusy = true; Notify(nameof(IsBusy), nameof(PerformanceSummary));
        try
        {
            var token = lifetime.Token;
            // Process enumeration runs on the thread pool, while the startup read starts on the
            // calling context; both share the lifetime token.
            var processes = Task.Run(() => performanceCollector.ReadProcessesAsync(token), token);
            var startup = performanceCollector.ReadStartupAsync(token);
            await Task.WhenAll(processes, startup);
            processSnapshot = await processes;
            startupSnapshot = await startup;
            TopCpu.Clear(); TopRam.Clear(); StartupEntries.Clear();
            foreach (var process in (processSnapshot.Value?.Processes ?? []).Where(x => x.CpuPercent is not null).OrderByDescending(x => x.CpuPercent).Take(8)) TopCpu.Add(ToPerformanceRow(process));
            foreach (var process in (processSnapshot.Value?.Processes ?? []).Where(x => x.WorkingSetBytes is not null).OrderByDescending(x => x.WorkingSetBytes).Take(8)) TopRam.Add(ToPerformanceRow(process));
            foreach (var entry in startupSnapshot.Value ?? []) StartupEntries.Add(entry);
            if (appCostCollector is not null) appCost = appCostCollector.Sample();
            Notify(nameof(ProcessExplanation), nameof(StartupSummary), nameof(StartupExplanation), nameof(AppCpuText), nameof(AppMemoryText), nameof(AppCostDetail));
            // The journal message records the counts, or the word "unavailable" in French when a
            // snapshot has no value.
            await RecordAsync("PERFORMANCE_READ", $"Lecture seule · processus : {processSnapshot.Value?.EnumeratedCount.ToString() ?? "indisponibles"} · démarrage : {(startupSnapshot.Value is null ? "indisponible" : StartupEntries.Count.ToString())}.", token);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException) { error = "Lecture performance incomplète ; anciennes valeurs conservées."; }
        finally { performanceBusy = false; Notify(nameof(IsBusy), nameof(PerformanceSummary), nameof(ErrorMessage)); }
    }
    /// <summary>
    /// Persists the current in-memory settings, including AutomaticRefresh. A cancellation is
    /// ignored, and I/O or access failures are reported through ErrorMessage.
    /// </summary>
    public async Task SaveSettingsAsync()
    {
        try { await storage.SaveSettingsAsync(settings, lifetime.Token); await RecordAsync("SETTINGS", "Préférence d'actualisation locale enregistrée.", lifetime.Token); Changed(nameof(ErrorMessage)); }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { error = "Les paramètres n'ont pas pu être enregistrés."; Changed(nameof(ErrorMessage)); }
    }
    /// <summary>
    /// Writes to storage before showing the entry; the entry is listed even when storage reports it
    /// full, and History keeps the 100 newest at the top.
    /// </summary>
    private async Task RecordAsync(string kind, string message, CancellationToken token)
    { var entry = new JournalEntry(DateTimeOffset.UtcNow, kind, message); bool complete = await storage.AppendAsync(entry, token); History.Insert(0, entry); if (History.Count > 100) History.RemoveAt(History.Count - 1); if (!complete) error = "Journal local plein ; aucune ancienne entrée n'a été supprimée."; }
    /// <summary>
    /// Stops the timer first so no tick starts a refresh, cancels shared work, starts maintenance
    /// shutdown, then awaits the refresh, performance, cleaner and maintenance tasks in turn.
    /// </summary>
    public async Task StopAsync()
    {
        clock.Stop(); clock.Tick -= OnTick; 
        lifetime.Cancel();
        Task? maintenanceStop = Maintenance?.StopAsync();
        if (refreshTask is not null) await refreshTask;
        if (performanceTask is not null) await performanceTask;
        if (Cleaner is not null) await Cleaner.StopAsync();
        if (maintenanceStop is not null) await maintenanceStop;
    }
    /// <summary>
    /// Missing CPU or memory values are shown as a dash; the detail falls back to a default text.
    /// </summary>
    internal static ProcessRow ToRow(ProcessUsage p) => new(p.Name, $"PID {p.Id}", p.CpuPercent is { } c ? $"{c:0.00} %" : "—", p.WorkingSetBytes is { } r ? MetricMath.Size((ulong)r) : "—", p.Detail ?? "Lecture disponible");
    internal static ProcessRow ToPerformanceRow(ProcessUsage p) => new(p.Name, $"PID {p.Id}", p.CpuPercent is { } c ? $"{c:0.00} %" : "—", p.WorkingSetBytes is { } r ? MetricMath.Size((ulong)r) : "—", p.Detail ?? "Lecture disponible");
}
