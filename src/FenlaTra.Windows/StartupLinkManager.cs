using System.Collections.Immutable;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenlaTra.Core;
namespace FenlaTra.Windows;

/// <summary>
/// Disables the current user's Startup-folder shortcuts by moving each one into a backup under the
/// data folder, with a durable undo record per shortcut and a journal line for every step.
/// </summary>
public sealed class StartupLinkManager
{
    private const int MaximumLinkBytes = 1024 * 1024;
    private readonly string journal, undoFolder, backupFolder;
    private IReadOnlyList<StartupLink> latest = [];
    private StartupLinkPlan? pending;

    public StartupLinkManager(string directory)
    {
        var root = CleanerFileSafety.Full(directory);
        if (!ShieldStorageLocations.AllowsData(root)) throw new InvalidOperationException("Sauvegardes du démarrage limitées aux données de l'application.");
        journal = Path.Combine(root, "startup-links.jsonl");
        undoFolder = Path.Combine(root, "undo");
        backupFolder = Path.Combine(root, "backups");
    }

    private static string StartupFolder => CleanerFileSafety.Full(Environment.GetFolderPath(Environment.SpecialFolder.Startup));

    public IReadOnlyList<StartupLink> Read()
    {
        var folder = StartupFolder; var links = new List<StartupLink>();
        if (Directory.Exists(folder))
            foreach (var path in Directory.EnumerateFiles(folder, "*.lnk", SearchOption.TopDirectoryOnly)
                .Where(x => Path.GetExtension(x).Equals(".lnk", StringComparison.OrdinalIgnoreCase)).Take(64))
                // An unreadable or refused shortcut is left out instead of failing the whole read.
                try { links.Add(Describe(path)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception) { }
        // Each read replaces the list that Prepare resolves ids against.
        return latest = links.ToImmutableArray();
    }

    public IReadOnlyList<StartupUndo> ReadUndo()
    {
        if (!Directory.Exists(undoFolder)) return [];
        var records = new List<StartupUndo>();
        foreach (var file in Directory.EnumerateFiles(undoFolder, "*.json", SearchOption.TopDirectoryOnly).Take(256))
            // A record whose backup never arrived (interrupted before the move) has nothing to restore.
            try { if (LoadUndo(Path.GetFileNameWithoutExtension(file)) is var undo && File.Exists(undo.Backup)) records.Add(undo); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception or JsonException or InvalidOperationException) { }
        return records;
    }

    public StartupLinkPlan Prepare(IReadOnlyCollection<string> ids)
    {
        if (ids.Count == 0 || ids.Distinct(StringComparer.Ordinal).Count() != ids.Count)
            throw new InvalidOperationException("Sélection explicite distincte requise.");
        ImmutableArray<StartupLink> links = [.. ids.Select(id => latest.SingleOrDefault(x => x.Id == id)
            ?? throw new InvalidOperationException("Raccourci absent de la dernière lecture."))];
        // Only the latest plan is kept, so preparing again makes any earlier plan unusable.
        return pending = new(Guid.NewGuid(), DateTimeOffset.UtcNow, links);
    }

    public Task<StartupLinkOutcome> DisableAsync(StartupLinkPlan plan, bool consent, CancellationToken token)
    {
        if (!consent || !ReferenceEquals(plan, pending)) throw new InvalidOperationException("Plan de démarrage actuel et consentement requis.");
        // Cleared before any work, so a plan runs at most once even when a step throws.
        pending = null;
        return Task.Run(() => Run(plan.Id, plan.Links, x => x.Name, Disable, token), CancellationToken.None);
    }

    public Task<StartupLinkOutcome> RestoreAsync(IReadOnlyList<string> undoIds, bool consent, CancellationToken token)
    {
        if (!consent || undoIds.Count == 0 || undoIds.Distinct(StringComparer.Ordinal).Count() != undoIds.Count)
            throw new InvalidOperationException("Retour arrière confirmé et distinct requis.");
        return Task.Run(() => Run(Guid.NewGuid(), undoIds, x => x, Restore, token), CancellationToken.None);
    }

    private StartupLinkOutcome Run<T>(Guid id, IReadOnlyList<T> items, Func<T, string> name, Func<Guid, T, string> step, CancellationToken token)
    {
        int changed = 0, failed = 0, ignored = 0; var details = new List<string>();
        foreach (var item in items)
        {
            // Once cancellation is seen, every remaining item is reported as ignored.
            if (token.IsCancellationRequested) { ignored++; details.Add(name(item) + " : annulé, inchangé."); continue; }
            try { details.Add(step(id, item)); changed++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception or JsonException or InvalidOperationException)
            {
                failed++; details.Add(name(item) + " : " + e.Message);
                try { Append(new { e = "FAILED", id, item = name(item), detail = e.Message }); }
                catch (Exception journalError) when (journalError is IOException or UnauthorizedAccessException or Win32Exception) { }
            }
        }
        return new(id, changed, failed, ignored, details.ToImmutableArray());
    }

    private string Disable(Guid planId, StartupLink link)
    {
        if (!CleanerFileSafety.Same(Path.GetDirectoryName(link.Path), StartupFolder)) throw new IOException("Raccourci hors du dossier Démarrage.");
        var current = Describe(link.Path);
        if (current.Identity != link.Identity || current.Sha256 != link.Sha256) throw new IOException("Raccourci modifié depuis la lecture : conservé.");
        var undoId = Guid.NewGuid().ToString("N");
        var backup = Path.Combine(backupFolder, undoId, Path.GetFileName(link.Path));
        var undoPath = Path.Combine(undoFolder, undoId + ".json");
        CleanerFileSafety.CreateOwnedDirectory(Path.GetDirectoryName(backup));
        // Intent and undo record are durable before the move, so an interrupted move stays restorable.
        Append(new { e = "PREPARED", id = planId, undo = undoId, path = link.Path, sha256 = link.Sha256, backup });
        var pins = CleanerFileSafety.PinAncestors(link.Path);
        try
        {
            pins.AddRange(CleanerFileSafety.PinAncestors(backup));
            ShieldStorageLocations.WriteVerifiedText(undoPath, JsonSerializer.Serialize(new StartupUndo(undoId, link, backup, link.Sha256)));
            File.Move(link.Path, backup, false);
            // A move across volumes that cannot delete its source still succeeds.
            if (File.Exists(link.Path)) throw new IOException("Raccourci toujours présent : non désactivé.");
            if (Hash(ReadFile(backup).Bytes) != link.Sha256) throw new IOException("Sauvegarde non conforme : raccourci remis en place.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // Without a verified backup the shortcut goes back where it was; once it is there, its
            // undo record goes (a leftover copy stays named by the journal).
            if (!File.Exists(link.Path) && File.Exists(backup)) File.Move(backup, link.Path, false);
            if (File.Exists(link.Path)) File.Delete(undoPath);
            throw;
        }
        finally { foreach (var pin in pins) pin.Dispose(); }
        Append(new { e = "RESULT", id = planId, undo = undoId, path = link.Path, sha256 = link.Sha256, backup });
        return link.Name + " : désactivé ; sauvegarde vérifiée, retour arrière disponible.";
    }

    private string Restore(Guid runId, string undoId)
    {
        var undo = LoadUndo(undoId);
        var target = undo.Original.Path;
        var pins = CleanerFileSafety.PinAncestors(target);
        try
        {
            pins.AddRange(CleanerFileSafety.PinAncestors(undo.Backup));
            if (File.Exists(target)) throw new IOException("Un raccourci existe déjà à cet emplacement : aucun écrasement.");
            var bytes = ReadFile(undo.Backup).Bytes;
            if (Hash(bytes) != undo.Hash) throw new IOException("Sauvegarde modifiée : restauration refusée.");
            Append(new { e = "RESTORE_PREPARED", id = runId, undo = undoId, path = target, sha256 = undo.Hash });
            // CreateNew refuses a file that appeared since the check instead of replacing it.
            using (var stream = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(bytes); stream.Flush(true); }
            if (Hash(ReadFile(target).Bytes) != undo.Hash) throw new IOException("Raccourci restauré non conforme : retour arrière conservé.");
            File.Delete(Path.Combine(undoFolder, undoId + ".json"));
        }
        finally { foreach (var pin in pins) pin.Dispose(); }
        Append(new { e = "RESTORE_RESULT", id = runId, undo = undoId, path = target, sha256 = undo.Hash });
        // The backup is only cleanup once its undo record is gone.
        try { File.Delete(undo.Backup); Directory.Delete(Path.GetDirectoryName(undo.Backup)!); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return undo.Original.Name + " : raccourci restauré et vérifié.";
    }

    private StartupUndo LoadUndo(string id)
    {
        if (!Regex.IsMatch(id, "^[a-f0-9]{32}$")) throw new InvalidOperationException("Retour arrière inconnu.");
        var undo = JsonSerializer.Deserialize<StartupUndo>(ShieldStorageLocations.ReadVerifiedText(Path.Combine(undoFolder, id + ".json"), 64 * 1024))
            ?? throw new IOException("Retour arrière vide.");
        // The record must name itself, keep its backup in its own folder and point to a shortcut
        // directly in the Startup folder.
        if (undo.Id != id || undo.Original?.Path is not { } original || undo.Backup is null || undo.Hash != undo.Original.Sha256
            || !Path.GetExtension(original).Equals(".lnk", StringComparison.OrdinalIgnoreCase)
            || !CleanerFileSafety.Same(Path.GetDirectoryName(original), StartupFolder)
            || !CleanerFileSafety.Same(undo.Backup, Path.Combine(backupFolder, id, Path.GetFileName(original))))
            throw new IOException("Retour arrière incohérent : refusé.");
        return undo;
    }

    private static StartupLink Describe(string path)
    {
        var (stamp, bytes) = ReadFile(path);
        // The id hashes the path only, so it stays the same across reads of the same shortcut.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant())))[..32];
        return new(id, path, Path.GetFileNameWithoutExtension(path), stamp, Hash(bytes), bytes.Length);
    }

    private static (FileStamp Stamp, byte[] Bytes) ReadFile(string path)
    {
        var pins = CleanerFileSafety.PinAncestors(path);
        try
        {
            using var stream = CleanerFileSafety.OpenJournalRead(path);
            var stamp = CleanerFileSafety.InspectHandle(stream.SafeFileHandle);
            if (CleanerFileSafety.RejectStamp(stamp) is { } reason) throw new IOException(reason);
            if (stream.Length > MaximumLinkBytes) throw new IOException("Raccourci hors limite.");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return (stamp, memory.ToArray());
        }
        finally { foreach (var pin in pins) pin.Dispose(); }
    }

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    private void Append(object entry)
    {
        CleanerFileSafety.CreateOwnedDirectory(Path.GetDirectoryName(journal));
        var pins = CleanerFileSafety.PinAncestors(journal);
        try
        {
            using var stream = CleanerFileSafety.OpenJournal(journal);
            // The cap is checked before writing; a full journal stops the step instead of trimming.
            if (stream.Length > 1024 * 1024) throw new IOException("Journal du démarrage plein.");
            stream.Position = stream.Length;
            stream.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry) + "\n"));
            stream.Flush(true);
        }
        finally { foreach (var pin in pins) pin.Dispose(); }
    }
}
