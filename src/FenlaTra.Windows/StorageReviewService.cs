/*
 * Sets chosen duplicate copies aside in a per-proposal review folder under the analysed root, and
 * can move them back. Prepare checks a proposal and maps each selected copy to a target path.
 * ExecuteAsync re-checks each copy's identity and hash, adds it to a receipt before moving it,
 * then confirms that the moved file is the same object. Receipts are JSON files in the data
 * folder, named by proposal id, and they are read back only through Load, which rejects any
 * receipt whose paths leave its root or review folder. A receipt exists only while a copy may sit
 * in the review folder, and its presence also stops a proposal from running twice.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using FenlaTra.Core;
namespace FenlaTra.Windows;

/// <summary>
/// Sets chosen duplicate copies aside in a review folder under the analysed root, on the same
/// volume, and deletes nothing. A durable receipt in the data folder lists every copy that may
/// have moved, so each one can be put back later.
/// </summary>
public sealed class StorageReviewService
{
    /// <summary>
    /// Normalised receipt folder, checked once in the constructor; ReceiptPath builds every receipt
    /// path from it, so reads and writes stay inside it.
    /// </summary>
    private readonly string directory;

    public StorageReviewService(string directory)
    {
        // Normalising before the check means the path that is checked is the same one ReceiptPath
        // later combines with.
        this.directory = CleanerFileSafety.Full(directory);
        if (!ShieldStorageLocations.AllowsData(this.directory)) throw new InvalidOperationException("Reçus limités aux données de l'application.");
    }

    /// <summary>
    /// All or nothing: ToImmutableArray runs the whole Select, so the first copy that leaves the
    /// root, is protected, or names the same file as its kept copy aborts the list. Example: root
    /// C:\Photos with selected C:\Photos\a\x.jpg gives target
    /// C:\Photos\.fenlatra-review-&lt;id&gt;\a\x.jpg.
    /// </summary>
    public IReadOnlyList<StoragePreparedCopy> Prepare(StorageActionProposal proposal)
    {
        var root = CleanerFileSafety.Full(proposal.Root); var review = Destination(proposal);
        if (proposal.Copies.Count == 0 || StorageFolderAnalyzer.Protected(root)) throw new InvalidOperationException("Manifeste vide ou dossier protégé.");
        return proposal.Copies.Select(copy =>
        {
            if (!CleanerFileSafety.Under(copy.SelectedPath, root) || !CleanerFileSafety.Under(copy.KeptPath, root) || CleanerFileSafety.Same(copy.SelectedPath, copy.KeptPath)
                || StorageFolderAnalyzer.Protected(copy.SelectedPath) || StorageFolderAnalyzer.Protected(copy.KeptPath))
                throw new InvalidOperationException("Copie hors du dossier analysé ou protégée.");
            // The relative path is kept inside the review folder, so copies with the same name
            // never collide.
            return new StoragePreparedCopy(1, proposal.Id, root, review, copy, Path.Combine(review, Path.GetRelativePath(root, CleanerFileSafety.Full(copy.SelectedPath))));
        }).ToImmutableArray();
    }

    /// <summary>
    /// The id in "N" format (32 hex digits, no hyphens) gives each proposal its own folder, and
    /// Load rebuilds the same path to check a receipt's ReviewRoot.
    /// </summary>
    public string Destination(StorageActionProposal proposal) =>
        Path.Combine(CleanerFileSafety.Full(proposal.Root), ".fenlatra-review-" + proposal.Id.ToString("N"));

    public Task<StorageReviewOutcome> ExecuteAsync(StorageActionProposal proposal, bool consented)
    {
        // Consent and Prepare run before Task.Run, so these checks throw to the caller directly
        // rather than through the returned task.
        if (!consented) throw new InvalidOperationException("Consentement au déplacement requis.");
        var copies = Prepare(proposal);
        return Task.Run(() =>
        {
            // A receipt already on disk means this manifest has run before.
            if (File.Exists(ReceiptPath(proposal.Id))) throw new InvalidOperationException("Manifeste déjà exécuté.");
            // listed holds only the copies known to be in the review folder; details collects one
            // line per copy for the outcome.
            var listed = new List<StorageReviewedCopy>(); var details = new List<string>(); int moved = 0, failed = 0;
            foreach (var prepared in copies)
            {
                var copy = prepared.Copy;
                var entry = new StorageReviewedCopy(CleanerFileSafety.Full(copy.SelectedPath), prepared.Target, copy.SelectedIdentity, copy.Sha256); var moving = false;
                try
                {
                    // The kept copy must still open with its recorded stamp before its duplicate
                    // moves; only the selected copy's content is hashed.
                    Verify(copy.KeptPath, x => x == copy.KeptIdentity, null);
                    Verify(copy.SelectedPath, x => x == copy.SelectedIdentity, copy.Sha256);
                    // This check runs before the receipt is saved, so an occupied target never
                    // enters the receipt.
                    if (Path.Exists(prepared.Target)) throw new IOException("Destination de revue occupée.");
                    // The receipt names the copy before it moves, so an interrupted move stays
                    // restorable.
                    Save(new(proposal.Id, prepared.Root, prepared.ReviewRoot, [.. listed, entry]));
                    Directory.CreateDirectory(Path.GetDirectoryName(prepared.Target)!);
                    // moving becomes true only after both ancestor chains are pinned; a failure
                    // before that point leaves the copy out of the receipt.
                    var pins = CleanerFileSafety.PinAncestors(copy.SelectedPath);
                    try { pins.AddRange(CleanerFileSafety.PinAncestors(prepared.Target)); moving = true; File.Move(copy.SelectedPath, prepared.Target, false); }
                    finally { foreach (var pin in pins) pin.Dispose(); }
                    // A same-volume move keeps the file object, so anything else was swapped in.
                    if (!SameObject(CleanerFileSafety.Inspect(prepared.Target), copy.SelectedIdentity))
                    {
                        // The move back also refuses to overwrite. If it fails, the file stays at
                        // the target and is kept in the receipt below.
                        File.Move(prepared.Target, copy.SelectedPath, false);
                        throw new IOException("Copie remplacée pendant le déplacement : remise en place.");
                    }
                    moved++; details.Add($"MISE À L'ÉCART · {copy.SelectedPath} → {prepared.Target}");
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
                {
                    failed++; details.Add($"ÉCHEC · {copy.SelectedPath} · {e.Message}");
                }
                // A copy left in the review folder stays listed, even after a failure.
                if (moving && File.Exists(prepared.Target)) listed.Add(entry);
            }
            // The receipt is rewritten to the copies really set aside, or removed when none moved.
            if (listed.Count > 0) Save(new(proposal.Id, copies[0].Root, copies[0].ReviewRoot, listed.ToImmutableArray()));
            else if (File.Exists(ReceiptPath(proposal.Id))) File.Delete(ReceiptPath(proposal.Id));
            // Execution never restores, so the restored count is always 0 here.
            return new StorageReviewOutcome(proposal.Id, moved, 0, failed, details.ToImmutableArray());
        }, CancellationToken.None);
    }

    /// <summary>
    /// Reads at most 256 top-level review-*.json files; receipts that load with no copies are
    /// skipped, so only restorable ones are listed.
    /// </summary>
    public IReadOnlyList<StorageReviewReceipt> ReadReceipts()
    {
        if (!Directory.Exists(directory)) return [];
        var receipts = new List<StorageReviewReceipt>();
        foreach (var file in Directory.EnumerateFiles(directory, "review-*.json", SearchOption.TopDirectoryOnly).Take(256))
            // A receipt that fails its checks is left out; it is never restored from.
            try { if (Load(file) is { Copies.Count: > 0 } receipt) receipts.Add(receipt); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception) { }
        return receipts;
    }

    public Task<StorageReviewOutcome> RestoreAsync(StorageReviewReceipt receipt, bool consented)
    {
        if (!consented) throw new InvalidOperationException("Consentement à la restauration requis.");
        return Task.Run(() =>
        {
            var path = ReceiptPath(receipt.Id);
            // RestoreAsync deletes the receipt once nothing is left, so a missing file also covers
            // a second restore of the same receipt.
            var stored = File.Exists(path) ? Load(path) : throw new InvalidOperationException("Reçu absent ou déjà restauré.");
            // The copies shown for consent must still be exactly those of the stored receipt.
            if (JsonSerializer.Serialize(stored) != JsonSerializer.Serialize(receipt)) throw new InvalidOperationException("Reçu modifié depuis son affichage : rouvrir la liste.");
            var remaining = new List<StorageReviewedCopy>(); var details = new List<string>(); int restored = 0, failed = 0;
            foreach (var copy in stored.Copies)
            {
                try
                {
                    // The original path must be free; File.Move below also uses overwrite false.
                    if (Path.Exists(copy.Original)) throw new IOException("Original présent : aucun écrasement.");
                    // A rename changes the path and change time, not the file object or its content.
                    Verify(copy.Review, x => SameObject(x, copy.Identity), copy.Sha256);
                    var pins = CleanerFileSafety.PinAncestors(copy.Original);
                    try { pins.AddRange(CleanerFileSafety.PinAncestors(copy.Review)); File.Move(copy.Review, copy.Original, false); }
                    finally { foreach (var pin in pins) pin.Dispose(); }
                    // The file at the original path must be the object recorded at execution.
                    if (!SameObject(CleanerFileSafety.Inspect(copy.Original), copy.Identity)) throw new IOException("Copie restaurée non confirmée.");
                    restored++; details.Add($"RESTAURÉE · {copy.Review} → {copy.Original}");
                    // This runs only after a confirmed restore, and it deletes folders only when
                    // they are empty.
                    RemoveEmptyFolders(copy.Review, stored.ReviewRoot);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
                {
                    failed++; details.Add($"ÉCHEC · {copy.Original} · {e.Message}");
                }
                // Any copy still at its review path stays in the receipt, whether or not its
                // restore failed, so it can be retried.
                if (File.Exists(copy.Review)) remaining.Add(copy);
            }
            // If nothing remains, the receipt is deleted, which makes a repeated restore fail at
            // the existence check.
            if (remaining.Count > 0) Save(stored with { Copies = remaining.ToImmutableArray() });
            else File.Delete(path);
            return new StorageReviewOutcome(receipt.Id, 0, restored, failed, details.ToImmutableArray());
        }, CancellationToken.None);
    }

    private string ReceiptPath(Guid id) => Path.Combine(directory, "review-" + id.ToString("N") + ".json");

    private void Save(StorageReviewReceipt receipt) =>
        ShieldStorageLocations.WriteVerifiedText(ReceiptPath(receipt.Id), JsonSerializer.Serialize(receipt));

    /// <summary>
    /// Reads at most 8 MiB through ReadVerifiedText. Every rejection surfaces as IOException, which
    /// ReadReceipts skips and RestoreAsync reports to its caller.
    /// </summary>
    private StorageReviewReceipt Load(string path)
    {
        StorageReviewReceipt? receipt;
        // Callers catch IOException, not JsonException.
        try { receipt = JsonSerializer.Deserialize<StorageReviewReceipt>(ShieldStorageLocations.ReadVerifiedText(path, 8 * 1024 * 1024)); }
        catch (JsonException e) { throw new IOException("Reçu illisible : refusé.", e); }
        // The receipt must sit under its own name, keep its review folder under its root and only
        // move copies between those two places.
        if (receipt?.Root is null || receipt.Copies is null || !CleanerFileSafety.Same(path, ReceiptPath(receipt.Id))
            || !CleanerFileSafety.Same(receipt.ReviewRoot, Path.Combine(receipt.Root, ".fenlatra-review-" + receipt.Id.ToString("N")))
            || receipt.Copies.Any(x => x?.Original is null || x.Review is null || x.Identity is null || x.Sha256 is null
                || !CleanerFileSafety.Under(x.Original, receipt.Root) || CleanerFileSafety.Under(x.Original, receipt.ReviewRoot)
                || !CleanerFileSafety.Under(x.Review, receipt.ReviewRoot)))
            throw new IOException("Reçu incohérent : refusé.");
        return receipt;
    }

    /// <summary>
    /// The stamp and the hash both come from the one open handle, and the ancestors are pinned
    /// meanwhile, so both checks concern the same file. Convert.ToHexString gives upper-case hex,
    /// so a stored hash must use that form to match.
    /// </summary>
    private static void Verify(string path, Func<FileStamp, bool> expected, string? sha256)
    {
        var pins = CleanerFileSafety.PinAncestors(path);
        try
        {
            using var stream = CleanerFileSafety.OpenJournalRead(path);
            if (!expected(CleanerFileSafety.InspectHandle(stream.SafeFileHandle))) throw new IOException("Copie modifiée depuis la préparation.");
            if (sha256 is not null && Convert.ToHexString(SHA256.HashData(stream)) != sha256) throw new IOException("Contenu modifié depuis la préparation.");
        }
        finally { foreach (var pin in pins) pin.Dispose(); }
    }

    /// <summary>
    /// Compares the volume, both file id fields, creation and modification times and the length. A
    /// change time is not part of the comparison, so a rename still matches.
    /// </summary>
    private static bool SameObject(FileStamp a, FileStamp b) =>
        a.Volume == b.Volume && a.FileIdLow == b.FileIdLow && a.FileIdHigh == b.FileIdHigh &&
        a.Creation == b.Creation && a.Modified == b.Modified && a.Length == b.Length;

    /// <summary>
    /// Walks upward from the file's folder while the folder is the review root or lies under it,
    /// deleting each empty folder, and stops at the first one that is missing or not empty.
    /// Example: after restoring review\a\b\x.jpg, it removes b, then a, then review itself when all
    /// are empty. Errors are swallowed because the file is already restored.
    /// </summary>
    private static void RemoveEmptyFolders(string reviewed, string reviewRoot)
    {
        try
        {
            for (var folder = Path.GetDirectoryName(reviewed); folder is not null && (CleanerFileSafety.Same(folder, reviewRoot) || CleanerFileSafety.Under(folder, reviewRoot)); folder = Path.GetDirectoryName(folder))
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); else break;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
