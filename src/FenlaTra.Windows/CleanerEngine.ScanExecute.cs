/*
 * Implements the two engine phases. Scan walks each configured root read-only and records every
 * file either as eligible or as kept with a reason; Execute deletes the items of an approved plan.
 * Scan stores its result in the shared scans dictionary under a lock. Execute consumes a plan and
 * its nonce from plans and approvals under that same lock, so each confirmation runs at most once.
 * Both phases use RootRejection per root, Inspect for a FileStamp identity, FilePolicy against a
 * retention cutoff, and PinAncestors to hold parent folders steady. Execute journals PREPARED and
 * RESULT entries through Append and stops all later deletions once the journal fails.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using FenlaTra.Core;
namespace FenlaTra.Windows;

public sealed partial class CleanerEngine
{
    /// <summary>
    /// Eligible is the fixed reason given to every deletable item; Unreadable is given to entries
    /// whose metadata threw.
    /// </summary>
    private const string Eligible = "Admissible : format reconnu et identité relevée ; sélection et confirmation exactes requises.";
    private const string Unreadable = "Métadonnées inaccessibles : conservé.";

    /// <summary>
    /// Always returns a scan, even after cancellation or when the entry limit is reached; its
    /// completeness flag is false in those cases, and every root still gets a category row.
    /// </summary>
    private CleanerScan Scan(IProgress<CleanerProgress>? progress, CancellationToken token)
    {
        // Wall clock, engine-thread CPU, system idle and total times, and process CPU are all
        // sampled here, so the work cost below covers this scan alone.
        var started = DateTimeOffset.UtcNow; var clock = Stopwatch.StartNew(); var threadStart = ThreadCpu(); var systemStart = SystemTimes();
        using var process = Process.GetCurrentProcess(); var processStart = process.TotalProcessorTime;
        // cutoff is the scan start minus Retention, and the same value is handed to FilePolicy for
        // every file in this scan.
        var cutoff = started - Retention;
        var items = new List<CleanerItem>(); var categories = new List<CleanerCategoryResult>(); var reasons = new Dictionary<string, int>();
        int total = 0; long metadata = 0; bool canceled = false, limited = false;
        // Keep records a non-deletable entry and counts its reason. Without a stamp, a file's
        // length comes from FileInfo and a directory's length is null.
        void Keep(Root root, FileSystemInfo entry, FileStamp? stamp, string reason)
        {
            reasons[reason] = reasons.GetValueOrDefault(reason) + 1;
            Add(items, stamp?.Length ?? (entry as FileInfo)?.Length, stamp, false, reason, root, entry.FullName, new DateTimeOffset(entry.LastWriteTimeUtc));
        }
        foreach (var root in roots)
        {
            // Once cancellation is seen, canceled stays true and each remaining root is recorded
            // as canceled without being read.
            if (canceled |= token.IsCancellationRequested) { categories.Add(new(root.Category, root.Name, root.Path, Risk(root.Category), "Annulé", 0, 0, 0, null, 0, 0, "Analyse annulée avant cette zone.")); continue; }
            progress?.Report(new(total, metadata, root.Name));
            string? rejection;
            // A root whose check throws gets one inaccessible count and is skipped; a returned
            // rejection text skips the root with no inaccessible count.
            try { rejection = RootRejection(root); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException or ArgumentException)
            { categories.Add(new(root.Category, root.Name, root.Path, Risk(root.Category), "Non analysé", 0, 0, 0, null, 0, 1, "Emplacement refusé : " + error.Message)); continue; }
            if (rejection is not null) { categories.Add(new(root.Category, root.Name, root.Path, Risk(root.Category), "Non analysé", 0, 0, 0, null, 0, 0, rejection)); continue; }
            int examined = 0, eligible = 0, excluded = 0, inaccessible = 0; long eligibleBytes = 0, observed = 0; string? stopped = null;
            // Depth-first walk with an explicit stack instead of recursion. The loop ends early
            // only when stopped is set by cancellation or by the entry bound.
            var folders = new Stack<string>(); folders.Push(root.Path);
            while (folders.Count > 0 && stopped is null)
            {
                var folder = folders.Pop(); List<SafeFileHandle>? pins = null;
                try
                {
                    // Pinning the parents of a probe name inside folder pins folder itself and all
                    // its ancestors, holding them in place while its entries are listed.
                    pins = CleanerFileSafety.PinAncestors(Path.Combine(folder, "__probe__"));
                    foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
                    {
                        if (token.IsCancellationRequested) { stopped = "Annulé"; break; }
                        // The bound is per root, so a crowded temp folder cannot starve the caches after it.
                        if (examined >= MaximumEntries) { stopped = "Limite atteinte"; break; }
                        // examined counts entries for this root against MaximumEntries, while
                        // total spans all roots and feeds progress.
                        examined++; total++;
                        try
                        {
                            // Reparse points are listed but never followed.
                            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) { excluded++; Keep(root, entry, null, "Point de réanalyse non suivi : conservé."); continue; }
                            // Subfolders are pushed for later and counted only as examined, never
                            // as eligible or kept.
                            if ((entry.Attributes & FileAttributes.Directory) != 0) { folders.Push(entry.FullName); continue; }
                            // observed and metadata add every inspected file's length, whatever
                            // verdict that file then gets.
                            var stamp = CleanerFileSafety.Inspect(entry.FullName); observed += stamp.Length; metadata += stamp.Length;
                            // A file whose final path differs from its listed path is kept without
                            // consulting FilePolicy.
                            var reason = CleanerFileSafety.Same(entry.FullName, stamp.CanonicalPath) ? FilePolicy(root, entry.FullName, stamp, cutoff) : "Chemin canonique différent : conservé.";
                            // In a non-deleting category, a file that FilePolicy would allow is
                            // still kept, under the informative reason.
                            if (reason is null && !root.DeleteSupported) reason = "Catégorie informative : analyse seule.";
                            // This is the only place where an item is marked deletable; it carries
                            // the stamp that Execute later compares against.
                            if (reason is null) { eligible++; eligibleBytes += stamp.Length; Add(items, stamp.Length, stamp, true, Eligible, root, entry.FullName); }
                            else { excluded++; Keep(root, entry, stamp, reason); }
                        }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
                        { inaccessible++; Keep(root, entry, null, Unreadable); }
                        // total counts every entry across roots, so a report is sent at entries
                        // 100, 200, 300 and so on, in addition to the per-root reports.
                        if (total % 100 == 0) progress?.Report(new(total, metadata, root.Name));
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception) { inaccessible++; }
                finally { if (pins is not null) foreach (var pin in pins) pin.Dispose(); }
            }
            canceled |= stopped == "Annulé"; limited |= stopped == "Limite atteinte";
            // A stop reason overrides everything else. Without one, a single inaccessible entry or
            // folder makes the root Partiel.
            var status = stopped ?? (inaccessible > 0 ? "Partiel" : "Analysé");
            var detail = stopped switch
            {
                "Annulé" => "Lecture interrompue par l'annulation.",
                "Limite atteinte" => $"Limite de {MaximumEntries:N0} entrées atteinte : zone lue en partie.",
                _ => inaccessible > 0 ? $"{inaccessible:N0} entrées ou dossiers inaccessibles." : "Lecture terminée."
            } + (root.DeleteSupported ? "" : " Catégorie informative : aucune suppression proposée.");
            categories.Add(new(root.Category, root.Name, root.Path, Risk(root.Category), status, examined, eligible, eligibleBytes, observed, excluded, inaccessible, detail));
            progress?.Report(new(total, metadata, root.Name));
        }
        var elapsed = clock.Elapsed; process.Refresh();
        // thread is the engine thread's CPU milliseconds over the scan, or null when either sample
        // failed.
        double? thread = ThreadCpu() is double threadEnd && threadStart is double threadBegin ? threadEnd - threadBegin : null;
        // Global CPU is the busy share of total time. If idle grew by 300 while total grew by
        // 1000, the result is 100 × (1 − 0.3) = 70 %. It is null when a sample failed or total did
        // not grow.
        double? global = SystemTimes() is { } systemEnd && systemStart is { } systemBegin && systemEnd.Total > systemBegin.Total
            ? 100.0 * (1 - (double)(systemEnd.Idle - systemBegin.Idle) / (systemEnd.Total - systemBegin.Total)) : null;
        var processors = Environment.ProcessorCount;
        // The thread percentage is spread over all logical processors: 500 ms of CPU over 1000 ms
        // on 4 processors gives 100 × 500 / 4000 = 12.5 %.
        var cost = new CleanerWorkCost(thread ?? 0, thread is double used && elapsed.TotalMilliseconds > 0 ? 100 * used / (elapsed.TotalMilliseconds * processors) : null, global, processors, 0,
            thread is null ? "CPU du thread moteur non mesuré." : "CPU du seul thread moteur rapporté à tous les processeurs logiques ; CPU global du PC sur la durée de l'analyse.");
        // kept sums the excluded and inaccessible counts per category, so folder-level errors that
        // have no item are included too.
        var kept = categories.Sum(x => x.Excluded + x.Inaccessible);
        var scan = new CleanerScan(Guid.NewGuid(), started, items, categories, !canceled && !limited, elapsed.TotalSeconds, (process.TotalProcessorTime - processStart).TotalMilliseconds, process.WorkingSet64,
            $"{total:N0} entrées examinées · {items.Count(x => x.CanDelete):N0} admissibles · {kept:N0} conservées{(canceled ? " · analyse annulée" : limited ? " · limite d'entrées atteinte" : "")}. Lecture seule : aucun fichier modifié.")
        { ExclusionReasons = reasons, WorkCost = cost, BrowserProfiles = browserProfiles };
        // The scans lock also guards plans and approvals, which Execute reads and removes under
        // the same lock.
        lock (scans)
        {
            // Scans too old for Prepare are dropped unless the current plan still refers to them.
            foreach (var old in scans.Where(x => started - x.Value.At > TimeSpan.FromMinutes(15) && !plans.Values.Any(p => p.View.ScanId == x.Key)).Select(x => x.Key).ToArray()) scans.Remove(old);
            scans[scan.Id] = scan;
        }
        return scan;
    }

    /// <summary>
    /// Unknown or replaced plan ids, and a nonce that does not match, throw before any file is
    /// examined.
    /// </summary>
    private CleanerRun Execute(CleanerConfirmation confirmation, IProgress<int>? progress, CancellationToken token)
    {
        StoredPlan stored;
        lock (scans)
        {
            if (!plans.TryGetValue(confirmation.PlanId, out var found) || !approvals.TryGetValue(confirmation.PlanId, out var nonce) || nonce != confirmation.Nonce)
                throw new InvalidOperationException("Confirmation inconnue, remplacée ou déjà utilisée.");
            stored = found;
            // The nonce and its plan are consumed before any file is touched, so a confirmation runs once.
            approvals.Remove(confirmation.PlanId); plans.Remove(confirmation.PlanId);
        }
        // cutoff is taken from now, not from the scan time, so FilePolicy judges each file against
        // the current retention window.
        var clock = Stopwatch.StartNew(); var cutoff = DateTimeOffset.UtcNow - Retention;
        // The free-space change is observed only when every item sits on one volume.
        var volume = stored.Items.Select(x => Path.GetPathRoot(x.Path)).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1 ? stored.Items[0].Path : null;
        // With items on several volumes, or with none at all, volume is null. Items[0] is never
        // read for an empty plan, and the free-space change is reported as null.
        var before = volume is null ? null : FreeSpace(volume);
        // rejections caches RootRejection per root for this run only. Once stop is set, every
        // later item is refused without being touched.
        var rejections = new Dictionary<Root, string?>(); var results = new List<CleanerItemResult>(); string? stop = null;
        // Only Deleted results carry the scanned length as logical bytes; every other outcome
        // reports 0.
        CleanerItemResult Result(CleanerItem item, CleanOutcome outcome, string detail) => new(item.Id, item.Path, outcome, outcome == CleanOutcome.Deleted ? item.Stamp.Length : 0, detail);
        CleanerItemResult Clean(CleanerItem item)
        {
            // The first deleting root that strictly contains the path is used; an item under no
            // such root is refused.
            var root = roots.FirstOrDefault(x => x.DeleteSupported && CleanerFileSafety.Under(item.Path, x.Path));
            if (root is null) return Result(item, CleanOutcome.Refused, "Hors catégorie autorisée.");
            // Each root is checked once per run, and a check that throws is cached as a rejection
            // text.
            if (!rejections.TryGetValue(root, out var rejection))
            {
                try { rejection = RootRejection(root); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException or ArgumentException) { rejection = "Emplacement refusé : " + error.Message; }
                rejections[root] = rejection;
            }
            if (rejection is not null) return Result(item, CleanOutcome.Refused, rejection);
            List<SafeFileHandle>? pins = null;
            try
            {
                // A file already gone is reported as NotFound before any pinning or inspection
                // happens.
                if (!File.Exists(item.Path)) return Result(item, CleanOutcome.NotFound, "Fichier déjà absent ; rien supprimé.");
                // Parents stay pinned until finally, so the path cannot be redirected between the
                // inspection and the deleting open.
                pins = CleanerFileSafety.PinAncestors(item.Path);
                var stamp = CleanerFileSafety.Inspect(item.Path);
                // Any difference from the stamp recorded at scan time keeps the file.
                if (stamp != item.Stamp) return Result(item, CleanOutcome.Changed, "Fichier modifié depuis l'analyse : conservé.");
                // Policy is run again with the current cutoff, and any reason it gives now refuses
                // the item.
                if (FilePolicy(root, item.Path, stamp, cutoff) is { } reason) return Result(item, CleanOutcome.Refused, reason);
                // PREPARED must be journaled before deletion. If Append fails, stop is set, this
                // item fails and no later item is deleted.
                try { Append(new(DateTimeOffset.UtcNow, "PREPARED", item.Path, "Préparé", $"{item.Category} · {item.Stamp.Length} octets · identité revalidée avant suppression.")); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
                { stop = "Journal indisponible : arrêt avant suppression."; return Result(item, CleanOutcome.Failed, stop + " " + error.Message); }
                if (isolated) isolatedAfterPrepared?.Invoke();
                // The identity is checked again on the very handle that deletes, so a file swapped
                // after PREPARED is kept.
                using (var handle = OpenForDelete(item.Path))
                {
                    if (CleanerFileSafety.InspectHandle(handle) != item.Stamp) return Result(item, CleanOutcome.Changed, "Fichier remplacé après préparation : conservé.");
                    // A deleteFile value of 1 asks the system to remove the file when this handle
                    // closes at the end of the using block.
                    byte delete = 1;
                    if (!SetFileInformationByHandle(handle, 4, ref delete, 1)) throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // Deleted is reported only after File.Exists confirms the file is gone; otherwise
                // the item counts as a failure.
                return File.Exists(item.Path) ? Result(item, CleanOutcome.Failed, "Disparition non confirmée.") : Result(item, CleanOutcome.Deleted, "Identité revalidée ; disparition vérifiée.");
            }
            catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException or Win32Exception { NativeErrorCode: 2 or 3 })
            { return Result(item, CleanOutcome.NotFound, "Fichier disparu avant suppression ; rien supprimé."); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
            { return Result(item, CleanOutcome.Failed, error.Message); }
            finally { if (pins is not null) foreach (var pin in pins) pin.Dispose(); }
        }
        foreach (var item in stored.Items)
        {
            // After cancellation, the remaining items are recorded as Canceled and left untouched;
            // progress still counts them.
            if (token.IsCancellationRequested) results.Add(Result(item, CleanOutcome.Canceled, "Annulé avant traitement ; fichier non touché."));
            else if (stop is not null) results.Add(Result(item, CleanOutcome.Refused, stop));
            else
            {
                // Clean never throws for the caught error types; it returns them as Failed or
                // NotFound results.
                var result = Clean(item);
                // A journal that failed at PREPARED is not written again.
                if (stop is null)
                    try { Append(new(DateTimeOffset.UtcNow, "RESULT", item.Path, result.Outcome.ToString(), result.Detail)); }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
                    { stop = "Journal indisponible : arrêt des suppressions."; result = result with { Detail = result.Detail + " · RESULT non journalisé : " + error.Message }; }
                results.Add(result);
            }
            progress?.Report(results.Count);
        }
        var after = volume is null ? null : FreeSpace(volume);
        var count = (CleanOutcome outcome) => results.Count(x => x.Outcome == outcome);
        // Any canceled item makes the run Annulé. Anything short of all items Deleted gives
        // Partiel, so an empty plan ends as Terminé.
        var status = count(CleanOutcome.Canceled) > 0 ? "Annulé" : count(CleanOutcome.Deleted) == results.Count ? "Terminé" : "Partiel";
        // The freed total sums the logical lengths of deleted items. after − before is null
        // whenever either free-space reading is null.
        return new(Guid.NewGuid(), stored.View.Id, DateTimeOffset.UtcNow, results, clock.Elapsed.TotalSeconds, results.Where(x => x.Outcome == CleanOutcome.Deleted).Sum(x => x.LogicalBytes), after - before, status,
            $"{count(CleanOutcome.Deleted)} supprimés · {count(CleanOutcome.NotFound)} absents · {count(CleanOutcome.Changed)} modifiés conservés · {count(CleanOutcome.Refused)} refusés · {count(CleanOutcome.Failed)} échecs · {count(CleanOutcome.Canceled)} annulés.{(stop is null ? "" : " " + stop)} Octets logiques supprimés distincts de la variation d'espace libre observée.");
    }

    /// <summary>
    /// Fixed risk label per category; any category not listed gets Non évalué.
    /// </summary>
    private static string Risk(CleanerCategory category) => category switch
    {
        CleanerCategory.UserTemp or CleanerCategory.WindowsTemp => "Faible · provenance et rétention requises",
        CleanerCategory.BrowserCache => "Faible · reconstruit par le navigateur",
        CleanerCategory.ApplicationCache => "Faible · reconstruit par Windows",
        CleanerCategory.Cookies => "Élevé · déconnexion des sites",
        CleanerCategory.RecycleBin => "Élevé · effacement définitif",
        _ => "Non évalué"
    };
    private static SafeFileHandle OpenForDelete(string path)
    {
        // DELETE | READ_CONTROL | FILE_READ_ATTRIBUTES | SYNCHRONIZE, shared for reading only,
        // OPEN_EXISTING, FILE_FLAG_OPEN_REPARSE_POINT; in \\?\ form like Inspect, so a long path
        // is not misread as missing (error 3).
        var handle = CreateFileW(CleanerFileSafety.Native(CleanerFileSafety.Full(path)), 0x00010000 | 0x00020000 | 0x80 | 0x00100000, 1, 0, 3, 0x00200000, 0);
        // The last error is read before the invalid handle is disposed, then thrown as
        // Win32Exception, so Clean can map codes 2 and 3 to NotFound.
        if (!handle.IsInvalid) return handle;
        var error = Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(error);
    }
    /// <summary>
    /// Kernel plus user time comes in 100-nanosecond units, so dividing by 10,000 gives
    /// milliseconds; the result is null when the call fails.
    /// </summary>
    private static double? ThreadCpu() => GetThreadTimes(GetCurrentThread(), out _, out _, out var kernel, out var user) ? (kernel + user) / 10_000.0 : null;
    /// <summary>
    /// Returns idle time and kernel plus user time, or null when the call fails; Scan turns the two
    /// differences into a busy percentage.
    /// </summary>
    private static (long Idle, long Total)? SystemTimes() => GetSystemTimes(out var idle, out var kernel, out var user) ? (idle, kernel + user) : null;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int informationClass, ref byte deleteFile, uint size);
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentThread();
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetThreadTimes(nint thread, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
}
