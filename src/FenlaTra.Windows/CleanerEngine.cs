/*
 * Scans a fixed set of folder roots for deletable cache and temporary files and turns a user's
 * selection into a hashed plan. It then issues a confirmation nonce for that plan and runs the
 * deletion, recording events in an append-only JSON-lines journal. Factory methods decide which
 * roots exist and whether the engine is isolated; that flag loosens several checks in
 * RootRejection, FilePolicy and ConfirmScoped. Callers must go through ScanAsync, then Prepare,
 * then Confirm or ConfirmScoped, then ExecuteAsync. The scans, plans and approvals dictionaries
 * are only touched under lock(scans), and the gate semaphore runs one scan or execution at a time.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using FenlaTra.Core;

namespace FenlaTra.Windows;

public sealed partial class CleanerEngine : ICleanerEngine
{
    /// <summary>
    /// Folders the engine may inventory; after construction, only ForFunctionalFixtures reassigns
    /// it. Each root's Policy string selects which FilePolicy branch applies to its files.
    /// </summary>
    private ImmutableArray<Root> roots;
    /// <summary>
    /// Full path of cleaner-events.jsonl; its parent directory is also passed to
    /// OwnedTemporaryStore.Matches as the data directory.
    /// </summary>
    private readonly string journal;
    /// <summary>
    /// False only when built by ForLocalPC. When true, path exclusions, the running-browser check
    /// and the real-scope limit in ConfirmScoped are skipped, and old Temp files can pass
    /// FilePolicy.
    /// </summary>
    private readonly bool isolated;
    private Action? isolatedAfterPrepared;
    /// <summary>
    /// Caps the selection size in Prepare; VerifyIsolatedRecycle takes one extra entry so that an
    /// overfull container shows up as a count mismatch.
    /// </summary>
    private const int MaximumEntries = 10_000;
    /// <summary>
    /// 8 MiB, i.e. 8,388,608 bytes: Append refuses writes past it and both readers refuse larger
    /// files.
    /// </summary>
    private const long MaximumJournal = 8L * 1024 * 1024;
    /// <summary>
    /// Set only by ForFunctionalFixtures; it enables the file-name prefix rule in FilePolicy and
    /// the fake recycle container in VerifyIsolatedRecycle.
    /// </summary>
    private bool functionalFixture;
    private static readonly TimeSpan Retention = TimeSpan.FromDays(14);
    public bool RealExecutionAuthorized => false;
    public bool ScopedExecutionAvailable => true;

    public bool IsolatedExecutionEnabled => isolated;
    /// <summary>
    /// Scan results keyed by scan id; Prepare rejects any scan older than 15 minutes.
    /// </summary>
    private readonly Dictionary<Guid, CleanerScan> scans = [];
    /// <summary>
    /// Holds at most one plan, because Prepare clears it before storing a new one.
    /// </summary>
    private readonly Dictionary<Guid, StoredPlan> plans = [];
    /// <summary>
    /// Maps a plan id to the nonce issued by ConfirmScoped; a later confirmation of the same plan
    /// overwrites it.
    /// </summary>
    private readonly Dictionary<Guid, Guid> approvals = [];
    /// <summary>
    /// Single-slot semaphore, so ScanAsync and ExecuteAsync never overlap.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private IReadOnlyList<BrowserProfileInfo> browserProfiles = [];

    private CleanerEngine(IEnumerable<Root> roots, string journalDirectory, bool isolated)
    {
        // The roots are copied into an immutable array; the journal file name is fixed.
        this.roots = [.. roots]; this.isolated = isolated; journal = Path.Combine(journalDirectory, "cleaner-events.jsonl");
    }
    public static CleanerEngine ForLocalPC(string dataDirectory, IReadOnlyList<BrowserProfileInfo>? customProfiles = null)
    {
        // The data directory is resolved to a full path first, so the storage check sees the real
        // location.
        var data = CleanerFileSafety.Full(dataDirectory);
        if (!ShieldStorageLocations.AllowsData(data)) throw new InvalidOperationException("Journal limité aux données du projet.");
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Both temp roots use the default "Temp" policy; with isolated false, FilePolicy ends
        // every such file with a rejection reason, so these roots are listed but never deletable.
        var items = new List<Root> { new(CleanerCategory.UserTemp, "Temporaires utilisateur", "", Path.Combine(local, "Temp"), true), new(CleanerCategory.WindowsTemp, "Temporaires Windows", "", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"), true) };
        var discovered = BrowserDiscovery.Discover();
        // Discovered profiles come first, so DistinctBy drops a custom profile whose cache path
        // matches a discovered one, ignoring case.
        var profiles = discovered.Concat(customProfiles ?? []).DistinctBy(x => x.CachePath, StringComparer.OrdinalIgnoreCase).ToArray();
        // A cache root is deletable only if the profile is guidable and also matches a discovered
        // profile on cache path, profile path and browser; a custom-only profile stays
        // inventory-only.
        foreach (var profile in profiles) items.Add(new(CleanerCategory.BrowserCache, "Cache " + profile.Browser, profile.Display, profile.CachePath, BrowserGuidance.IsGuidableProfile(profile) && discovered.Any(x => CleanerFileSafety.Same(x.CachePath, profile.CachePath) && CleanerFileSafety.Same(x.ProfilePath, profile.ProfilePath) && x.Browser == profile.Browser), "BrowserCache"));
        items.Add(new(CleanerCategory.ApplicationCache, "Cache shaders Windows", "", Path.Combine(local, "D3DSCache"), true, "ShaderCache"));
        return new CleanerEngine(items, data, false) { browserProfiles = profiles };
    }
    public static CleanerEngine ForIsolatedTests(string fixtureDirectory, Action? afterPrepared = null)
    {
        var fixture = CleanerFileSafety.Full(fixtureDirectory);
        // The fixture must lie under the fixture root and contain the marker file, or no engine is
        // built.
        if (!CleanerFileSafety.Under(fixture, CleanerPilotReceipt.FixtureRoot) || !File.Exists(Path.Combine(fixture, ".trinity-cleaner-fixture"))) throw new InvalidOperationException("Exécution de test limitée au jeu isolé marqué du projet.");
        CleanerFileSafety.VerifyAncestors(Path.Combine(fixture, ".trinity-cleaner-fixture"));
        // The browser roots here keep the default "Temp" policy and are not deletable;
        // ForFunctionalFixtures switches the deletable flag on later.
        var engine = new CleanerEngine(
        [
            new(CleanerCategory.UserTemp, "Temporaires utilisateur · test", "", Path.Combine(fixture, "user-temp"), true),
            new(CleanerCategory.WindowsTemp, "Temporaires Windows · test", "", Path.Combine(fixture, "windows-temp"), true),
            new(CleanerCategory.BrowserCache, "Cache Chrome · test", "Chrome · Default", Path.Combine(fixture, "browsers", "chrome", "Default", "Cache", "Cache_Data"), false),
            new(CleanerCategory.BrowserCache, "Cache Edge · test", "Edge · Default", Path.Combine(fixture, "browsers", "edge", "Default", "Cache", "Cache_Data"), false),
            new(CleanerCategory.BrowserCache, "Cache Firefox · test", "Firefox · test", Path.Combine(fixture, "browsers", "firefox", "cache2", "entries"), false)
        ], fixture, true) { isolatedAfterPrepared = afterPrepared };
        // These profiles point at the same cache folders as the three browser roots above.
        engine.browserProfiles =
        [
            new BrowserProfileInfo("Chrome", "Default", Path.Combine(fixture, "browsers", "chrome", "Default"), Path.Combine(fixture, "browsers", "chrome", "Default", "Cache", "Cache_Data"), "Fixture", null),
            new BrowserProfileInfo("Edge", "Default", Path.Combine(fixture, "browsers", "edge", "Default"), Path.Combine(fixture, "browsers", "edge", "Default", "Cache", "Cache_Data"), "Fixture", null),
            new BrowserProfileInfo("Firefox", "test", Path.Combine(fixture, "browsers", "firefox"), Path.Combine(fixture, "browsers", "firefox", "cache2", "entries"), "Fixture", null)
        ];
        return engine;
    }

    // Exposes only deterministic marked files.
    public static CleanerEngine ForFunctionalFixtures(string path)
    {
        // Builds on the isolated factory, so the marker and fixture-root checks apply here too.
        var engine = ForIsolatedTests(path); engine.functionalFixture = true;
        // `with` copies each browser root with deletion enabled but keeps the "Temp" policy, so a
        // file such as "cache-a.tmp" must have both the .tmp extension and the "cache-" prefix.
        engine.roots = [.. engine.roots.Select(x => x.Category == CleanerCategory.BrowserCache ? x with { DeleteSupported = true } : x)];
        // Adds the cookie and recycle roots, which need the separate consents in ConfirmScoped.
        engine.roots = [.. engine.roots, new Root(CleanerCategory.Cookies, "Cookies factices", "Fixture", Path.Combine(path, "fixture-cookies"), true), new Root(CleanerCategory.RecycleBin, "Conteneur corbeille factice", "Fixture", Path.Combine(path, "fixture-recycle"), true)];
        return engine;
    }
    public static CleanerEngine ForNativeCacheTests(string fixture, BrowserProfileInfo profile)
    {
        var root = CleanerFileSafety.Full(fixture);
        // Both the cache path and the profile path must sit inside the marked fixture, or
        // construction fails.
        if (!CleanerFileSafety.Under(root, CleanerPilotReceipt.FixtureRoot) || !File.Exists(Path.Combine(root, ".trinity-native-browser-fixture")) || !CleanerFileSafety.Under(profile.CachePath, root) || !CleanerFileSafety.Under(profile.ProfilePath, root)) throw new InvalidOperationException("Profil natif de test neuf et marqué requis.");
        // The probe child name only lets VerifyAncestors check every ancestor of the root itself.
        CleanerFileSafety.VerifyAncestors(Path.Combine(root, "__probe__"));
        return new CleanerEngine([new Root(CleanerCategory.BrowserCache, "Cache natif " + profile.Browser, profile.Display, profile.CachePath, true, "BrowserCache")], root, true) { browserProfiles = [profile] };
    }
    // Native isolated-shader seam: exactly one marked D3DSCache below the verified fixture.
    public static CleanerEngine ForNativeShaderTests(string fixture)
    {
        var root = CleanerFileSafety.Full(fixture);
        // Unlike the other fixture factories, this one signals rejection with IOException.
        if (!CleanerFileSafety.Under(root, CleanerPilotReceipt.FixtureRoot) || !File.Exists(Path.Combine(root, ".trinity-cleaner-fixture"))) throw new IOException("Jeu shader isolé marqué requis.");
        CleanerFileSafety.VerifyAncestors(Path.Combine(root, "__probe__"));
        return new CleanerEngine([new Root(CleanerCategory.ApplicationCache, "Cache shaders Windows", "", Path.Combine(root, "D3DSCache"), true, "ShaderCache")], root, true);
    }

    public static CleanerEngine ForOwnedTemporaryTests(string data)
    {
        if (!CleanerFileSafety.Under(data, CleanerPilotReceipt.FixtureRoot) || !File.Exists(Path.Combine(data, ".trinity-cleaner-fixture"))) throw new IOException("Jeu isolé marqué requis.");
        // One deletable OwnedTemp root per recorded entry; an empty store yields an engine with no
        // roots.
        return new CleanerEngine(OwnedTemporaryStore.Read(data).Select(x => new Root(CleanerCategory.UserTemp, "Résidu créé par SHIELD", "", x.Root, true, "OwnedTemp")), data, true);
    }
    private static bool BrowserRunning(string display)
    { var name = (display.Split('·')[0].Trim()) switch { "Chrome" => "chrome", "Edge" => "msedge", "Firefox" => "firefox", _ => "" }; if (name.Length == 0) return true; var processes = Process.GetProcessesByName(name); try { return processes.Length != 0; } finally { foreach (var x in processes) x.Dispose(); } }

    private static bool HasReparse(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    private static bool ProjectMarker(string directory)
    {
        if (Directory.Exists(Path.Combine(directory, ".git")) || Directory.Exists(Path.Combine(directory, ".codex")) || Directory.Exists(Path.Combine(directory, ".agents")) || File.Exists(Path.Combine(directory, "package.json"))) return true;
        // Only files directly in the folder are checked for solution or project extensions,
        // ignoring case.
        return Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly).Any(file => new[] { ".sln", ".slnx", ".csproj", ".vbproj" }.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Returns null when the root can be scanned, otherwise the first reason found; the checks run
    /// in order, so a missing folder is reported before any reparse or marker test.
    /// </summary>
    private string? RootRejection(Root root)
    {
        var path = CleanerFileSafety.Full(root.Path);
        // Uses the resolved path, so relative or dotted forms cannot slip past the drive, folder
        // and OneDrive exclusions.
        if (!isolated && (path.StartsWith("D:", StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"C:\TRINITY", StringComparison.OrdinalIgnoreCase) || CleanerFileSafety.Same(path, @"C:\PulseOptimizer") || CleanerFileSafety.Under(path, @"C:\PulseOptimizer") || path.Contains(@"\OneDrive\", StringComparison.OrdinalIgnoreCase))) return "Projet, disque de développement ou OneDrive exclu.";
        if (!Directory.Exists(path)) return "Emplacement absent.";
        // Profile holds the display text, which BrowserRunning parses for the browser name.
        if (!isolated && root.Policy == "BrowserCache" && BrowserRunning(root.Profile)) return "Navigateur actif : fermer ce navigateur puis réanalyser ; aucun processus arrêté.";
        if (HasReparse(path)) return "Racine à point de réanalyse refusée.";
        CleanerFileSafety.VerifyAncestors(Path.Combine(path, "__metadata_probe__"));
        // The project marker only blocks deletable roots; inventory-only roots are still scanned.
        return root.DeleteSupported && ProjectMarker(path) ? "Marqueur de projet : catégorie refusée." : null;
    }
    /// <summary>
    /// Returns null when the file may be offered for deletion; otherwise the first matching rule
    /// supplies the reason, so rule order decides the message.
    /// </summary>
    private string? FilePolicy(Root source, string path, FileStamp stamp, DateTimeOffset cutoff)
    {
        if (CleanerFileSafety.RejectStamp(stamp) is { } metadataReason) return metadataReason;
        if (source.Policy == "Temp" && !Path.GetExtension(path).Equals(".tmp", StringComparison.OrdinalIgnoreCase)) return "Extension non autorisée : seule .tmp est proposée.";
        var name = Path.GetFileName(path).ToLowerInvariant();
        // Substring match on the lowercased name: "monkey.tmp" contains "key" and is kept.
        if (new[] { "wallet", "password", "login", "secret", "seed", "recovery", "credential", "license", "licence", "config", "token", "session", "key", "backup", "trinity", "database", "trading", "trade", "bot", "vault", "bookmark", "autofill", "metamask", "certificate", "private", "history" }.Any(name.Contains)) return "Nom sensible ou fonction incertaine : conservé.";
        if (source.Policy is "BrowserCache" or "ShaderCache")
        {
            if (source.Policy == "BrowserCache")
            {
                var browser = source.Profile.Split('·')[0].Trim(); var relative = Path.GetRelativePath(source.Path, path).Replace('\\', '/');
                // Firefox files must sit directly in the root and have 40-hex names. Other
                // browsers accept index-dir/the-real-index, a top-level "index", data_0 to data_3,
                // f_ plus 6 hex digits, or 16 hex digits plus "_" and a digit or "s"; so "data_4"
                // is kept.
                var cache = browser == "Firefox" ? !relative.Contains('/') && System.Text.RegularExpressions.Regex.IsMatch(name, "^[a-f0-9]{40}$")
                    : relative is "index-dir/the-real-index" || (!relative.Contains('/') && (name == "index" || System.Text.RegularExpressions.Regex.IsMatch(name, "^(data_[0-3]|f_[a-f0-9]{6}|[a-f0-9]{16}_[0-9s])$")));
                if (!cache) return "Format ou emplacement de cache navigateur inconnu : conservé.";
            }
            var extension = Path.GetExtension(path).ToLowerInvariant();
            // This blocklist applies to both cache policies, after the browser name check.
            if (new[] { ".db", ".sqlite", ".sqlite3", ".json", ".ldb", ".log", ".lnk", ".url", ".exe", ".dll" }.Contains(extension)) return "Base, configuration ou fichier non-cache protégé.";
            // An empty extension is allowed, so extensionless shader files pass.
            if (source.Policy == "ShaderCache" && !new[] { ".idx", ".val", ".lock", ".bin", ".cache", "" }.Contains(extension)) return "Format de cache shaders non pris en charge.";
            // Cache files skip the age rule entirely.
            return null;
        }
        if (source.Policy == "OwnedTemp")
        {
            // The file's stamp must match a recorded creation receipt; there is no age rule
            // either.
            if (!OwnedTemporaryStore.Matches(Path.GetDirectoryName(journal)!, path, stamp)) return "Aucun reçu de création SHIELD correspondant : conservé.";
            return null;
        }
        if (functionalFixture)
        {
            // Only exact parent matches count, so files in subfolders of a fixture root are
            // rejected.
            var parent = roots.FirstOrDefault(x => CleanerFileSafety.Same(Path.GetDirectoryName(path), x.Path));
            if (parent is null) return "Périmètre factice non reconnu.";
            // The prefix comparison is ordinal, so "Cache-x" does not match "cache-".
            var expected = parent.Category switch { CleanerCategory.BrowserCache => "cache-", CleanerCategory.Cookies => "cookie-", CleanerCategory.RecycleBin => "recycled-", _ => "fixture-" };
            if (!Path.GetFileName(path).StartsWith(expected, StringComparison.Ordinal)) return "Provenance factice non démontrée.";
        }
        // Stamp.Modified is a Windows file time; anything modified after the cutoff is kept.
        if (DateTimeOffset.FromFileTime(stamp.Modified) > cutoff) return "Fichier récent : rétention de quatorze jours.";
        // Outside isolation, a Temp file that passed every rule is still refused here.
        return isolated ? null : "Provenance non démontrée : temporaire ancien conservé. Extension et âge insuffisants.";
    }
    /// <summary>
    /// The item's date comes from the stamp when there is one, otherwise from observedModified.
    /// </summary>
    private static void Add(List<CleanerItem> items, long? size, FileStamp? stamp, bool canDelete, string reason, Root root, string path, DateTimeOffset? observedModified = null) => items.Add(new(Guid.NewGuid(), root.Category, root.Profile, path, size, stamp is null ? observedModified : DateTimeOffset.FromFileTime(stamp.Modified), canDelete, reason, stamp));
    public async Task<CleanerScan> ScanAsync(IProgress<CleanerProgress>? progress, CancellationToken token)
    {
        // The token can cancel waiting for the gate; the scan itself gets it inside Scan.
        await gate.WaitAsync(token);
        // Task.Run gets CancellationToken.None so the queued work always starts and the gate is
        // released in order.
        try { return await Task.Run(() => Scan(progress, token), CancellationToken.None); }
        finally { gate.Release(); }
    }
    public CleanerPlan Prepare(Guid scanId, IReadOnlyCollection<Guid> selected)
    {
        lock (scans)
        {
            // The age is measured as UtcNow minus scan.At, so a scan from 16 minutes ago is
            // refused.
            if (!scans.TryGetValue(scanId, out var scan) || DateTimeOffset.UtcNow - scan.At > TimeSpan.FromMinutes(15)) throw new InvalidOperationException("Analyse inconnue ou trop ancienne.");
            // The count is checked before Distinct, so duplicates count toward the limit.
            if (selected.Count > MaximumEntries) throw new InvalidOperationException("Sélection hors limite.");
            var identifiers = selected.Distinct().ToArray(); if (identifiers.Length == 0) throw new InvalidOperationException("Aucun fichier sélectionné.");
            var items = identifiers.Select(id => scan.Items.FirstOrDefault(item => item.Id == id) ?? throw new InvalidOperationException("Identifiant hors inventaire.")).ToImmutableArray();
            // Rejected if any item is not deletable, or if no deletable root contains its path.
            if (items.Any(item => item is { CanDelete: false } || roots.All(root => !root.DeleteSupported || !CleanerFileSafety.Under(item.Path, root.Path)))) throw new InvalidOperationException("Catégorie protégée, informative ou non validée.");
            // SHA-256 over "id|path|stamp" lines in selection order, binding the plan to each
            // file's observed metadata.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", items.Select(item => $"{item.Id:N}|{item.Path}|{item.Stamp}")))));
            // Unknown sizes count as zero in the byte total.
            var plan = new CleanerPlan(Guid.NewGuid(), scanId, DateTimeOffset.UtcNow, items, items.Sum(item => item.Bytes ?? 0), hash, false);
            // Clearing both maps leaves only the newest plan confirmable and voids earlier nonces.
            plans.Clear(); approvals.Clear(); plans[plan.Id] = new StoredPlan(plan, items);
            return plan;
        }
    }
    /// <summary>
    /// Passes no cookie or recycle consent, so plans containing those categories fail here.
    /// </summary>
    public CleanerConfirmation Confirm(Guid planId, bool explicitPermanentDeletionConsent) => ConfirmScoped(planId, explicitPermanentDeletionConsent, false, false);
    public CleanerConfirmation ConfirmScoped(Guid planId, bool explicitPermanentDeletionConsent, bool cookieConsent, bool recycleConsent)
    {
        lock (scans)
        {
            if (!plans.ContainsKey(planId) || !explicitPermanentDeletionConsent) throw new InvalidOperationException("Confirmation explicite requise.");
            // Outside isolation, every item must lie under a deletable root with the BrowserCache,
            // ShaderCache or OwnedTemp policy.
            if (!isolated && (plans[planId].Items.Any(item => !roots.Any(root => root.DeleteSupported && root.Policy is "BrowserCache" or "ShaderCache" or "OwnedTemp" && CleanerFileSafety.Under(item.Path, root.Path))))) throw new InvalidOperationException("Périmètre réel non admissible : aucune autorisation générale.");
            var categories = plans[planId].Items.Select(x => x.Category);
            if (categories.Contains(CleanerCategory.Cookies) && !cookieConsent) throw new InvalidOperationException("Consentement cookies distinct requis.");
            if (categories.Contains(CleanerCategory.RecycleBin) && !recycleConsent) throw new InvalidOperationException("Consentement vidage global distinct requis.");
            if (categories.Contains(CleanerCategory.RecycleBin))
            {
                // Compares against every recycle item in the originating scan: all must be
                // deletable and all selected.
                var observed = scans[plans[planId].View.ScanId].Items.Where(x => x.Category == CleanerCategory.RecycleBin).ToArray();
                if (observed.Any(x => !x.CanDelete) || observed.Length != plans[planId].Items.Count(x => x.Category == CleanerCategory.RecycleBin)) throw new InvalidOperationException("Le vidage du conteneur isolé exige un inventaire global complet.");
            }
            // Runs after the consent checks, so a changed container is caught before the nonce is
            // issued.
            VerifyIsolatedRecycle(plans[planId].Items);
            var confirmation = new CleanerConfirmation(planId, Guid.NewGuid()); approvals[planId] = confirmation.Nonce; return confirmation;
        }
    }
    public async Task<CleanerRun> ExecuteAsync(CleanerConfirmation confirmation, IProgress<int>? progress, CancellationToken token)
    {
        // Waiting for the gate cannot be cancelled; the token only reaches Execute.
        await gate.WaitAsync(CancellationToken.None);
        try { return await Task.Run(() => Execute(confirmation, progress, token)); }
        finally { gate.Release(); }
    }
    private void VerifyIsolatedRecycle(IReadOnlyList<CleanerItem> selection)
    {
        var expected = selection.Where(x => x.Category == CleanerCategory.RecycleBin).ToArray();
        if (expected.Length == 0) return;
        // Any recycle item outside a functional isolated engine is refused outright.
        if (!functionalFixture || !isolated) throw new InvalidOperationException("Corbeille réelle verrouillée.");
        // Single throws unless exactly one recycle root exists; the ancestors stay pinned while
        // the folder is enumerated.
        var root = roots.Single(x => x.Category == CleanerCategory.RecycleBin).Path; var pins = CleanerFileSafety.PinAncestors(Path.Combine(root, "__probe__"));
        // Passes only if the entry counts match and every current entry has an expected item with
        // the same path and a freshly inspected stamp.
        try { var current = Directory.EnumerateFileSystemEntries(root).Take(MaximumEntries + 1).ToArray(); if (current.Length != expected.Length || current.Any(path => !expected.Any(x => CleanerFileSafety.Same(path, x.Path) && x.Stamp == CleanerFileSafety.Inspect(path)))) throw new InvalidOperationException("Conteneur factice modifié ; nouvelle analyse et confirmation requises."); }
        finally { foreach (var pin in pins) pin.Dispose(); }
    }
    private static long? FreeSpace(string path)
    { try { return new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace; } catch (IOException) { return null; } }
    private void Append(CleanerHistoryEntry entry)
    {
        // Ancestors are pinned for the whole write and released in finally.
        Directory.CreateDirectory(Path.GetDirectoryName(journal)!); var pinned = CleanerFileSafety.PinAncestors(journal);
        try
        {
            if (File.Exists(journal) && HasReparse(journal)) throw new IOException("Journal redirigé refusé.");
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry) + Environment.NewLine);
            using var file = CleanerFileSafety.OpenJournal(journal);
            // Example: 8,388,000 bytes on disk plus a 700-byte line exceeds the cap, so the call
            // throws and existing lines stay untouched.
            if (file.Length + bytes.Length > MaximumJournal) throw new IOException("Journal plein : arrêt, aucune ancienne donnée supprimée.");
            // Writes at the end and flushes through to disk before returning.
            file.Seek(0, SeekOrigin.End); file.Write(bytes); file.Flush(true);
        }
        finally { foreach (var handle in pinned) handle.Dispose(); }
    }
    /// <summary>
    /// Logs a GUIDANCE event keyed by profile path; nothing is deleted.
    /// </summary>
    public void RecordExternalGuide(BrowserGuide guide) => Append(new CleanerHistoryEntry(DateTimeOffset.UtcNow, "GUIDANCE", guide.Profile.ProfilePath, "Externe non vérifié", guide.Heading + " · aucun effacement exécuté par TRINITY."));
    public IReadOnlyList<CleanerHistoryEntry> ReadSessionHistory(DateTimeOffset started)
    {
        if (!File.Exists(journal)) return [];
        var pinned = CleanerFileSafety.PinAncestors(journal);
        try
        {
            using var file = CleanerFileSafety.OpenJournalRead(journal);
            if (file.Length > MaximumJournal) throw new IOException("Historique hors limite.");
            using var reader = new StreamReader(file, Encoding.UTF8, true, 4096);
            var values = new List<CleanerHistoryEntry>(); string? line;
            // Keeps only RESULT entries at or after started; lines over 32,768 characters and
            // malformed JSON are skipped silently.
            while ((line = reader.ReadLine()) is not null) if (line.Length <= 32768) try { if (JsonSerializer.Deserialize<CleanerHistoryEntry>(line) is { Kind: "RESULT" } result && result.At >= started) values.Add(result); } catch (JsonException) { }
            return values;
        }
        finally { foreach (var handle in pinned) handle.Dispose(); }
    }
    public IReadOnlyList<CleanerHistoryEntry> ReadHistory()
    {
        if (!File.Exists(journal)) return [];
        // latest keeps the last 100 entries; incomplete holds PREPARED entries per path, ignoring
        // case, that no later RESULT has closed.
        var latest = new Queue<CleanerHistoryEntry>(); var incomplete = new Dictionary<string, CleanerHistoryEntry>(StringComparer.OrdinalIgnoreCase);
        var pinned = CleanerFileSafety.PinAncestors(journal);
        try
        {
            using var file = CleanerFileSafety.OpenJournalRead(journal);
            if (file.Length > MaximumJournal) throw new IOException("Historique hors limite.");
            using var reader = new StreamReader(file, Encoding.UTF8, true, 4096);
            string? read;
            while ((read = reader.ReadLine()) is not null) if (read.Length <= 32768) try { if (JsonSerializer.Deserialize<CleanerHistoryEntry>(read) is { } entry) { latest.Enqueue(entry); if (entry.Kind == "PREPARED") incomplete[entry.Path] = entry; else if (entry.Kind == "RESULT") incomplete.Remove(entry.Path); if (latest.Count > 100) latest.Dequeue(); } } catch (JsonException) { }
        }
        finally { foreach (var handle in pinned) handle.Dispose(); }
        // Unclosed paths come first as INTERRUPTED, then recent entries newest-first, 100 in
        // total: three interrupted leave room for 97 recent.
        return incomplete.Values.Select(x => x with { Kind = "INTERRUPTED", Outcome = "Non confirmé", Detail = "PREPARED sans RESULT : arrêt possible ; aucun succès ni relance automatique." }).Concat(latest.Reverse()).Take(100).ToArray();
    }
    /// <summary>
    /// Policy defaults to "Temp", the strictest FilePolicy branch.
    /// </summary>
    private sealed record Root(CleanerCategory Category, string Name, string Profile, string Path, bool DeleteSupported, string Policy = "Temp");
    /// <summary>
    /// Keeps the plan returned to callers together with its items.
    /// </summary>
    private sealed record StoredPlan(CleanerPlan View, ImmutableArray<CleanerItem> Items);
}
