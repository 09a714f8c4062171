/*
 * Gates a single free cleaning run behind a local state file and a remote trial service. The local
 * record is stored as JSON wrapped in an envelope with an HMAC keyed by a per-install random
 * secret, and every read checks that HMAC before trusting the state. ExecuteAsync moves a session
 * through status, reserve, start, cleaning and receipt, saving the record before each remote step
 * so an interrupted run can be matched later. Reconcile and PrepareResumeProposalAsync rebuild
 * progress from the engine's history and a fresh scan. One semaphore serializes refresh, execution
 * and resume preparation.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using FenlaTra.Core;

namespace FenlaTra.Windows;

public static class HubFreeTrial
{
    /// <summary>
    /// Shared by RefreshAsync, ExecuteAsync and PrepareResumeProposalAsync so only one of them
    /// reads or writes session.json at a time; ExecuteAsync refuses instead of waiting.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Snake_case names with case-insensitive reading; the same options shape both the stored
    /// record and the hashes sent to the server, so changing them changes every manifest hash.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };

    static string Folder => Path.Combine(ShieldStorageLocations.DataRoot, "hub", "trial");
    static string StatePath => Path.Combine(Folder, "session.json");

    /// <summary>
    /// Returns the 64-character hex secret, creating it on first use from 32 random bytes and
    /// storing it only in the form returned by HubLicenseVault.Crypt; later calls decrypt that file
    /// and zero the decrypted buffer after decoding.
    /// </summary>
    static string Secret()
    {
        var protectedPath = Path.Combine(Folder, "identity.dpapi");
        CleanerFileSafety.CreateOwnedDirectory(Folder);
        if (!File.Exists(protectedPath))
        {
            var generated = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var protectedSecret = HubLicenseVault.Crypt(Encoding.ASCII.GetBytes(generated), true);
            ShieldStorageLocations.WriteVerifiedText(protectedPath, Convert.ToBase64String(protectedSecret));
            return generated;
        }
        // Reads at most 16 KiB, then base64-decodes and decrypts before ASCII decoding.
        var bytes = HubLicenseVault.Crypt(Convert.FromBase64String(ShieldStorageLocations.ReadVerifiedText(protectedPath, 16 * 1024)), false);
        try { return Encoding.ASCII.GetString(bytes); } finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// Key is the ASCII form of the hex secret; output is uppercase hex, which Load compares as
    /// bytes, so case differences do not matter.
    /// </summary>
    static string Mac(string value, string secret) => Convert.ToHexString(HMACSHA256.HashData(Encoding.ASCII.GetBytes(secret), Encoding.UTF8.GetBytes(value)));
    record LocalRecord(Guid SessionId, string Nonce, DateTimeOffset Started, CleanerItem[] Items, Dictionary<string, CleanerItemResult> Deleted, string State, string Manifest);
    record Envelope(string Payload, string Mac);

    /// <summary>
    /// Returns null only when no state file exists; a missing envelope, a MAC mismatch or an
    /// unreadable payload all throw instead of returning a default.
    /// </summary>
    static LocalRecord? Load()
    {
        if (!File.Exists(StatePath)) return null;
        var envelope = JsonSerializer.Deserialize<Envelope>(ShieldStorageLocations.ReadVerifiedText(StatePath, 8 * 1024 * 1024), Json) ?? throw new IOException("TRIAL_RECOVERY_REQUIRED");
        // FixedTimeEquals also returns false when the two MACs differ in length, so a truncated
        // MAC is refused the same way as a wrong one.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(envelope.Mac), Convert.FromHexString(Mac(envelope.Payload, Secret()))))
            throw new IOException("TRIAL_LOCAL_STATE_REFUSED");
        return JsonSerializer.Deserialize<LocalRecord>(envelope.Payload, Json) ?? throw new IOException("TRIAL_RECOVERY_REQUIRED");
    }
    /// <summary>
    /// Every save recomputes the MAC over the exact payload string written, so any edit to
    /// session.json makes the next Load throw.
    /// </summary>
    static void Save(LocalRecord record)
    {
        var payload = JsonSerializer.Serialize(record, Json);
        var envelope = new Envelope(payload, Mac(payload, Secret()));
        ShieldStorageLocations.WriteVerifiedText(StatePath, JsonSerializer.Serialize(envelope, Json));
    }
    public static string CachedState
    {
        get {
            // No file reads as "AVAILABLE_UNCHECKED", and a corrupt or tampered file as
            // "RECOVERY_REQUIRED"; neither contacts the server.
            try { return Load()?.State ?? "AVAILABLE_UNCHECKED"; } catch (Exception ex) when (ex is IOException or FormatException or JsonException) { return "RECOVERY_REQUIRED"; }
        }
    }
    public static HubTrialState? ReadDisplayState()
    {
        // Bytes are summed from the recorded deletions, so a session with 2 deletions of 10 and 30
        // bytes shows 40.
        try { var record = Load(); return record is null ? null : new(record.State, record.SessionId, record.Manifest, record.Items.Length, record.Deleted.Count, record.Deleted.Values.Sum(x => x.LogicalBytes), 0, ""); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or JsonException) { return null; }
    }
    public static bool CanResume => CachedState is "RESERVED" or "IN_PROGRESS" or "RECONCILIATION_REQUIRED";
    /// <summary>
    /// Any state not listed, including "AVAILABLE_UNCHECKED", falls to the unavailable text.
    /// </summary>
    public static string Notice(string? state = null) => (state ?? CachedState) switch
    {
        "PAID" => LocalText.Get("TrialPaid"), "USED" => LocalText.Get("TrialUsed"), "RESERVED" => LocalText.Get("TrialReserved"),
        "IN_PROGRESS" => LocalText.Get("TrialInProgress"), "RECONCILIATION_REQUIRED" or "RECOVERY_REQUIRED" => LocalText.Get("TrialRecovery"),
        "AVAILABLE" => LocalText.Get("TrialOffered"), _ => LocalText.Get("TrialUnavailable")
    };

    /// <summary>
    /// Sorting by path case-insensitively makes the hash independent of item order: the same two
    /// items given in either order produce the same manifest.
    /// </summary>
    static string Manifest(IEnumerable<CleanerItem> items) => Hash(string.Join("\n", items.OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
        .Select(x => JsonSerializer.Serialize(new { x.Category, x.Path, x.Stamp }, Json))));
    internal static async Task<string> FreeUpdateTokenAsync(HubClient client, string channel, CancellationToken token)
    {
        var vault = new HubLicenseVault(Path.Combine(ShieldStorageLocations.DataRoot, "hub"));
        return await client.FreeUpdateTokenAsync(new { Fingerprint = vault.Fingerprint(), Secret = Secret(), Channel = channel }, token);
    }
    static HubClient CreateClient() => new();
    /// <summary>
    /// Sends counts, byte totals and hashes rather than item paths; the deleted entries are sorted
    /// by key before hashing so the hash does not depend on dictionary order.
    /// </summary>
    static async Task<HubTrialState> Request(string op, LocalRecord? record, CancellationToken token, bool finished = false)
    {
        using var client = CreateClient();
        var vault = new HubLicenseVault(Path.Combine(ShieldStorageLocations.DataRoot, "hub"));
        var response = await client.TrialAsync(new(op, vault.Fingerprint(), Secret(), record?.SessionId, record?.Manifest ?? "", record?.Nonce ?? "",
            record?.Items.Length ?? 0, record?.Deleted.Count ?? 0, record?.Deleted.Values.Sum(x => x.LogicalBytes) ?? 0L,
            record is null ? "" : Hash(JsonSerializer.Serialize(record.Deleted.OrderBy(x => x.Key).ToArray(), Json)), finished), token);
        // Only the "trial" property of the response is used; a null result is refused.
        return JsonSerializer.Deserialize<HubTrialState>(response.GetProperty("trial"), Json) ?? throw new IOException("TRIAL_RESPONSE_REFUSED");
    }
    public static async Task<HubTrialState> RefreshAsync(CancellationToken token)
    {
        await Gate.WaitAsync(token);
        try
        {
            var remote = await Request("status", null, token);
            var local = Load();
            // A local USED that the server does not confirm is never silently downgraded.
            if (local?.State == "USED" && remote.State != "USED") throw new IOException("TRIAL_RECONCILIATION_REQUIRED");
            // With no local file but a USED server state, an empty placeholder record is written
            // so later calls see USED locally.
            if (local is null && remote.State == "USED") Save(new(remote.SessionId ?? Guid.Empty, "", DateTimeOffset.UtcNow, Array.Empty<CleanerItem>(), new(), "USED", remote.ManifestSha256 ?? ""));
            else if (local is not null && remote.SessionId == local.SessionId || remote.State == "USED") Save(local with { State = remote.State });
            else if (local is null && remote.State != "AVAILABLE") throw new IOException("TRIAL_IDENTITY_RECOVERY_REQUIRED");
            return remote;
        }
        finally { Gate.Release(); }
    }
    /// <summary>
    /// An empty native plan lets shell-only runs pass through ExecuteAsync without calling
    /// engine.Confirm.
    /// </summary>
    public static CleanerPlan EmptyPlan() => new(Guid.NewGuid(), Guid.Empty, DateTimeOffset.UtcNow, [], 0, "", false);
    /// <summary>
    /// The Shell identity string is carried as the item's stamp, which PrepareResumeProposalAsync
    /// later compares against fresh Shell entries.
    /// </summary>
    static CleanerItem[] ShellItems(RecycleSelection? recycle) => recycle?.Items.Select(x => new CleanerItem(Guid.Parse(x.Id), CleanerCategory.RecycleBin, "Shell", x.ShellPath,
        x.Identity.Length, null, true, "Exact separate Shell consent", x.Identity)).ToArray() ?? [];
    public static Task<TrialCleaningResult> ExecuteRecycleAsync(SelectedRecycleCleaner cleaner, RecycleSelection plan, bool consent, CancellationToken token) =>
        ExecuteAsync(CleanerEngine.ForLocalPC(Path.Combine(ShieldStorageLocations.DataRoot, "cleaner"), null), EmptyPlan(), consent, null, token, cleaner, plan, consent);

    /// <summary>
    /// Rebuilds the deleted set from engine history entries since the session start, matching them
    /// to recorded items by case-insensitive path; history for paths outside the record is ignored,
    /// and a receipt overwrites any earlier entry for the same path.
    /// </summary>
    static LocalRecord Reconcile(LocalRecord record, ICleanerEngine engine)
    {
        // Copying with an explicit comparer restores case-insensitive lookups on a dictionary that
        // came back from JSON.
        var deleted = new Dictionary<string, CleanerItemResult>(record.Deleted, StringComparer.OrdinalIgnoreCase);
        var sessionStart = record.Started;
        var history = engine is CleanerEngine nativeHistory ? nativeHistory.ReadSessionHistory(sessionStart) : engine.ReadHistory();
        foreach (var entry in history.Where(x => x.At >= sessionStart && x.Kind == "RESULT" && x.Outcome == "Deleted"))
        {
            var item = record.Items.FirstOrDefault(x => string.Equals(x.Path, entry.Path, StringComparison.OrdinalIgnoreCase));
            if (item is not null) deleted[item.Path] = new(item.Id, item.Path, CleanOutcome.Deleted, item.Bytes.GetValueOrDefault(), "Durable CLEANER receipt reconciled");
        }
        return record with { Deleted = deleted };
    }
    public static async Task<TrialCleaningResult> ExecuteAsync(ICleanerEngine engine, CleanerPlan plan, bool consent,
        IProgress<int>? progress, CancellationToken token, SelectedRecycleCleaner? recycleCleaner = null, RecycleSelection? recycle = null,
        bool recycleConsent = false)
    {
        // Native and Shell items together form the manifest, so resumes must present the same
        // combined set.
        var currentItems = plan.Items.Concat(ShellItems(recycle)).ToArray();
        if (recycle is not null && (recycleCleaner is null || !recycleConsent || recycle.Items.Count == 0))
            throw new InvalidOperationException(LocalText.Get("TrialConsentRequired"));
        if (!consent || currentItems.Length == 0) throw new InvalidOperationException(LocalText.Get("TrialConsentRequired"));
        // Native confirmation is requested only when the plan has native items; otherwise
        // ExecuteCurrent substitutes an empty run.
        var confirmation = plan.Items.Count > 0 ? engine.Confirm(plan.Id, consent) : null;
        LocalRecord? record = null;
        // Runs the native plan, then the Shell selection; each Shell deletion is written into the
        // captured record and saved at once, so a crash mid-run still leaves receipts on disk.
        async Task<CleanerRun> ExecuteCurrent()
        {
            var clock = Stopwatch.StartNew();
            var native = confirmation is null ? new CleanerRun(Guid.NewGuid(), plan.Id, DateTimeOffset.UtcNow, [], 0, 0, null, "No native files", "")
                : await engine.ExecuteAsync(confirmation, progress, token);
            if (recycle is null) return native;
            var shell = await recycleCleaner!.ExecuteAsync(recycle, recycleConsent, token, item =>
            {
                // record is null on the paid path, so paid Shell deletions are not journaled here.
                if (@record is not null && item.Outcome == CleanOutcome.Deleted) { @record.Deleted[item.Path] = item; Save(@record); }
            });
            var combined = native.Results.Concat(shell.Results).ToArray();
            // The shell evidence proves its own item deletions; the native partition owns the global free-space delta.
            return native with { Results = combined, DeletedLogicalBytes = native.DeletedLogicalBytes + shell.LogicalBytes,
                Seconds = clock.Elapsed.TotalSeconds, ObservedFreeSpaceChange = null, Status = combined.All(x => x.Outcome == CleanOutcome.Deleted) ? "Terminé" : "Partiel" };
        }
        // An existing license bypasses all trial bookkeeping once the commercial policy check
        // passes.
        var paidVault = new HubLicenseVault(Path.Combine(ShieldStorageLocations.DataRoot, "hub"));
        if (paidVault.Load() is not null)
        {
            await HubCommercialPolicy.RequireAsync(token);
            return new(await ExecuteCurrent(), "PAID");
        }
        // A zero timeout makes a concurrent run fail immediately with TrialBusy rather than queue.
        if (!await Gate.WaitAsync(0, token)) throw new InvalidOperationException(LocalText.Get("TrialBusy"));
        try
        {
            CleanerFileSafety.CreateOwnedDirectory(Folder);
            // Ancestors are pinned and the lock file held open for the whole session; the pins are
            // disposed only in the outer finally.
            var pins = CleanerFileSafety.PinAncestors(Path.Combine(Folder, "execution.lock"), 3);
            try
            {
                using var lockHandle = CleanerFileSafety.OpenJournal(Path.Combine(Folder, "execution.lock"));
                record = Load();
                if (record?.State == "USED") throw new InvalidOperationException(LocalText.Get("TrialUsed"));
                var remote = await Request("status", null, token);
                if (remote.State == "USED") throw new InvalidOperationException(LocalText.Get("TrialUsed"));
                // A reservation left by this same local session is released and replaced with a
                // fresh session, new nonce and the current manifest.
                if (record is not null && remote.State == "RESERVED" && record.SessionId == remote.SessionId)
                {
                    await Request("release", record, token);
                    remote = remote with { State = "AVAILABLE" };
                }
                if (remote.State == "AVAILABLE")
                {
                    record = new(Guid.NewGuid(), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), DateTimeOffset.UtcNow,
                        currentItems, new(StringComparer.OrdinalIgnoreCase), "RESERVED", Manifest(currentItems));
                    // The local authenticated marker precedes RESERVED; no raw manifest, hostname or path leaves the PC.
                }
                else if (record is null || remote.SessionId != record.SessionId || record.Manifest != remote.ManifestSha256)
                    throw new IOException("TRIAL_RECONCILIATION_REQUIRED");
                else
                {
                    record = Reconcile(record, engine);
                    // A resume may only contain items that are still undeleted and unchanged since
                    // the original manifest; for example an item whose stamp changed is refused.
                    if (currentItems.Any(item => record.Deleted.ContainsKey(item.Path) || !record.Items.Any(original => original.Path.Equals(item.Path, StringComparison.OrdinalIgnoreCase) && original.Stamp == item.Stamp)))
                        throw new InvalidOperationException(LocalText.Get("TrialResumeExact"));
                }
                // Saved before "reserve" so a reservation never exists without a matching
                // authenticated local record.
                Save(record);
                var reserved = await Request("reserve", record, token);
                if (reserved.SessionId != record.SessionId || reserved.ManifestSha256 != record.Manifest) throw new IOException("TRIAL_RESPONSE_REFUSED");
                var started = await Request("start", record, token);
                // Both replies are checked against the local session and manifest before anything
                // is deleted.
                if (started.State is not ("IN_PROGRESS") || started.SessionId != record.SessionId || started.ManifestSha256 != record.Manifest)
                    throw new IOException("TRIAL_START_REFUSED");
                record = record with { State = "IN_PROGRESS" };
                Save(record);
                CleanerRun run;
                try { run = await ExecuteCurrent(); }
                catch { record = Reconcile(record, engine) with { State = "RECONCILIATION_REQUIRED" }; Save(record); throw; }
                foreach (var result in run.Results.Where(x => x.Outcome == CleanOutcome.Deleted)) record.Deleted[result.Path] = result;
                // Complete means either nothing was consumed (no deletions and every item either
                // reported not deleted or still present with its original stamp) or every item was
                // deleted, not found or changed; for example 2 deleted plus 1 NotFound is
                // complete, 2 deleted plus 1 failed is not.
                var complete = (record.Deleted.Count == 0 && record.Items.All(original => run.Results.Any(x =>
                    x.Path.Equals(original.Path, StringComparison.OrdinalIgnoreCase) && x.Outcome != CleanOutcome.Deleted)
                    || File.Exists(original.Path) && CleanerFileSafety.Inspect(original.Path) == original.Stamp)) ||
                    record.Items.All(original => record.Deleted.ContainsKey(original.Path) || run.Results.Any(x => x.Path.Equals(original.Path, StringComparison.OrdinalIgnoreCase)
                        && x.Outcome is CleanOutcome.NotFound or CleanOutcome.Changed));
                Save(record);
                // CancellationToken.None keeps the caller's cancellation from skipping the receipt
                // once files are gone; a failed receipt leaves RECONCILIATION_REQUIRED for a later
                // resume.
                try { var receipt = await Request("receipt", record, CancellationToken.None, complete); record = record with { State = receipt.State }; Save(record); }
                catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException)
                { record = record with { State = "RECONCILIATION_REQUIRED" }; Save(record); }
                return new(run, record.State);
            }
            finally { foreach (var pin in pins) pin.Dispose(); }
        }
        finally { Gate.Release(); }
    }
    /// <summary>
    /// Returns only the native part of the resume proposal.
    /// </summary>
    public static async Task<CleanerPlan?> PrepareResumeAsync(ICleanerEngine engine, CancellationToken token)
        => (await PrepareResumeProposalAsync(engine, token))?.Cleaner;

    /// <summary>
    /// Rebuilds a resume from the stored session: reconciles and saves receipts first, confirms the
    /// server still holds the same session and manifest, then offers only items that survive
    /// unchanged; returns null when the trial is finished instead.
    /// </summary>
    public static async Task<TrialResumeProposal?> PrepareResumeProposalAsync(ICleanerEngine engine, CancellationToken token)
    {
        await Gate.WaitAsync(token);
        try
        {
            var record = Load() ?? throw new IOException("TRIAL_RECOVERY_REQUIRED");
            record = Reconcile(record, engine);
            Save(record);
            var remote = await Request("status", null, token);
            // The reconciled record is saved again as USED so local state follows the server.
            if (remote.State == "USED") { Save(record with { State = "USED" }); return null; }
            if (remote.SessionId != record.SessionId || remote.ManifestSha256 != record.Manifest)
                throw new IOException("TRIAL_RECONCILIATION_REQUIRED");
            var scan = await engine.ScanAsync(null, token);
            // Items are kept only if deletable, not already deleted, and identical in path and
            // stamp to an original manifest item.
            var remaining = scan.Items.Where(item => item.CanDelete && !record.Deleted.ContainsKey(item.Path) &&
                record.Items.Any(original => original.Path.Equals(item.Path, StringComparison.OrdinalIgnoreCase)
                    && original.Stamp == item.Stamp)).ToArray();
            // Shell is enumerated only when its own original object survived.
            RecycleSelection? shell = null; SelectedRecycleCleaner? shellCleaner = null;
            // Shell entries are read only while some recorded recycle item is still undeleted.
            if (record.Items.Any(x => x.Category == CleanerCategory.RecycleBin && !record.Deleted.ContainsKey(x.Path)))
            {
                shellCleaner = new(); var ids = (await shellCleaner.ReadAsync(token))
                    .Where(x => !record.Deleted.ContainsKey(x.ShellPath) && record.Items.Any(original =>
                        original.Category == CleanerCategory.RecycleBin && original.Path.Equals(x.ShellPath, StringComparison.OrdinalIgnoreCase)
                        && original.Stamp == x.Identity)).Select(x => x.Id).ToArray();
                if (ids.Length > 0) shell = shellCleaner.Prepare(ids);
            }
            // Nothing left to clean: every item must be deleted or still present unchanged before
            // the finished receipt is sent; otherwise the session cannot be closed locally.
            if (remaining.Length == 0 && shell is null)
            {
                if (!record.Items.All(x => record.Deleted.ContainsKey(x.Path) || File.Exists(x.Path) && CleanerFileSafety.Inspect(x.Path) == x.Stamp))
                    throw new IOException("TRIAL_RECONCILIATION_REQUIRED");
                var receipt = await Request("receipt", record, CancellationToken.None, true);
                Save(record with { State = receipt.State });
                return null;
            }
            // With only Shell work left, an empty native plan is returned so ExecuteAsync skips
            // native confirmation.
            var cleaner = remaining.Length == 0 ? EmptyPlan()
                : engine.Prepare(scan.Id, remaining.Select(x => x.Id).ToArray());
            return new(cleaner, shellCleaner, shell);
        }
        finally { Gate.Release(); }
    }
}
/// <summary>
/// Pairs the combined cleaning run with the trial state reached afterwards, "PAID" for licensed
/// runs.
/// </summary>
public sealed record TrialCleaningResult(CleanerRun Run, string TrialState);

/// <summary>
/// RecycleCleaner can be set while Recycle is null, when no surviving recycle entry matched.
/// </summary>
public sealed record TrialResumeProposal(CleanerPlan Cleaner, SelectedRecycleCleaner? RecycleCleaner, RecycleSelection? Recycle);
