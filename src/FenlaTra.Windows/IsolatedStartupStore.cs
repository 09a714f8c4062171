/*
 * Disables entries in a JSON startup model that lives inside a marked fixture directory under the
 * pilot fixture root. Prepare reads and validates the file and stores one pending plan holding the
 * file identity and a SHA-256 of its bytes. Execute must receive that same plan within two
 * minutes; it checks identity and hash again under an exclusive handle, logs PREPARED, writes,
 * reads the file back, then logs RESULT and keeps one undo record. Rollback restores the original
 * bytes only while the file still matches that record. Ancestor directories are pinned for the
 * length of each file access.
 */
namespace FenlaTra.Windows;

using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using FenlaTra.Core;

public sealed class IsolatedStartupStore
{
    private readonly string path;
    private readonly string journal;
    /// <summary>
    /// Holds only the plan from the latest Prepare; calling Prepare again replaces it, so any older
    /// plan becomes unusable.
    /// </summary>
    private StartupChangePlan? pending;
    /// <summary>
    /// Holds the stamp after the write, the hash of the written bytes and the original bytes;
    /// Execute sets it and a successful Rollback clears it.
    /// </summary>
    private (FileStamp, string, byte[])? undo;

    public IsolatedStartupStore(string fixture)
    {
        var root = CleanerFileSafety.Full(fixture);
        if (!CleanerFileSafety.Under(root, CleanerPilotReceipt.FixtureRoot) ||
            !File.Exists(Path.Combine(root, ".trinity-cleaner-fixture")))
            throw new InvalidOperationException("Configuration isolée marquée requise.");
        path = Path.Combine(root, "fixture-startup.json");
        journal = Path.Combine(root, "startup-events.jsonl");
        CleanerFileSafety.VerifyAncestors(path);
    }

    public IReadOnlyList<StartupSetting> Read()
    {
        var pins = CleanerFileSafety.PinAncestors(path); try
        { using var stream = CleanerFileSafety.OpenJournalRead(path); return Decode(ReadBytes(stream)); }
        finally { foreach (var p in pins) p.Dispose(); }
    }

    public StartupChangePlan Prepare(IReadOnlyCollection<string> ids)
    {
        // Rejects an empty or repeated selection; for example, ["a","a"] has 1 distinct id against
        // a count of 2.
        if (ids.Count == 0 || ids.Count != ids.Distinct().Count())
            throw new InvalidOperationException("Sélection explicite distincte requise.");
        var pins = CleanerFileSafety.PinAncestors(path); try
        {
            using var stream = CleanerFileSafety.OpenJournalRead(path);
            var identity = CleanerFileSafety.InspectHandle(stream.SafeFileHandle);
            var bytes = ReadBytes(stream); var settings = Decode(bytes);
            // Each id must name an entry that is currently enabled, so entries that are already
            // disabled are refused.
            if (ids.Any(id => !settings.Any(x => x.Id == id && x.Enabled)))
                throw new InvalidOperationException("Entrée active inconnue.");
            // The changes follow the order of the file, not the order of the ids.
            ImmutableArray<StartupChange> changes = [.. settings.Where(x => ids.Contains(x.Id))
                .Select(x => new StartupChange(x.Id, x.Name, true, false))];
            return pending = new StartupChangePlan(
                Guid.NewGuid(), DateTimeOffset.UtcNow, path, identity, Hash(bytes), changes);
        }
        finally { foreach (var p in pins) p.Dispose(); }
    }

    public StartupChangeResult Execute(StartupChangePlan plan, bool consent, CancellationToken token)
    {
        if (!consent) throw new InvalidOperationException("Consentement au changement de démarrage isolé requis.");
        // The plan is matched by reference to the pending plan; a plan older than two minutes, or
        // stamped in the future, is refused.
        if (plan != pending || plan.Path != path ||
            DateTimeOffset.UtcNow - plan.At > TimeSpan.FromMinutes(2) || plan.At > DateTimeOffset.UtcNow)
            throw new InvalidOperationException("Plan de démarrage inconnu ou périmé.");
        // The pending plan is cleared before any I/O, so even a failed attempt uses it up and
        // Prepare must run again.
        pending = null; token.ThrowIfCancellationRequested();
        var pins = CleanerFileSafety.PinAncestors(path); byte[] before, desired;
        try
        {
            // FileShare.None keeps other openers out between the verification and the write.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            Verify(stream, plan.Identity, plan.BeforeHash);
            before = ReadBytes(stream);
            var settings = Decode(before);
            desired = JsonSerializer.SerializeToUtf8Bytes(settings.Select(
                x => plan.Changes.Any(c => c.Id == x.Id) ? x with { Enabled = false } : x));
            // PREPARED is logged before the write, so the journal has the intended output hash
            // even if the write fails.
            Append(new { e = "PREPARED", id = plan.Id, ids = plan.Changes, input = plan.BeforeHash, output = Hash(desired) });
            token.ThrowIfCancellationRequested();
            Write(stream, desired);
        }
        finally { foreach (var p in pins) p.Dispose(); }
        // This is checked after the handle is released; only volume, file id and creation are
        // compared, not full stamp equality as in Verify.
        var after = CleanerFileSafety.Inspect(path);
        if (!SameObject(after, plan.Identity)) throw new IOException("Identité après intervention non confirmée.");
        using (var check = CleanerFileSafety.OpenJournalRead(path))
            if (Hash(ReadBytes(check)) != Hash(desired)) throw new IOException("Résultat de démarrage modifié.");
        // The undo record keeps the stamp taken after the write, so the full-equality check in
        // Rollback's Verify matches the file as it now stands.
        undo = (after, Hash(desired), before);
        Append(new { e = "RESULT", id = plan.Id, count = plan.Changes.Count, before = Hash(before), after = Hash(desired) });
        return new StartupChangeResult(plan.Changes.Count, false, Hash(before), Hash(desired),
            "Modèle isolé vérifié. Aucun démarrage Windows modifié ; aucun gain de vitesse déduit.");
    }

    public StartupChangeResult Rollback(bool consent, CancellationToken token)
    {
        if (!consent || undo is not { } saved)
            throw new InvalidOperationException("Retour arrière confirmé et résultat connu requis.");
        var (expected, result, original) = saved;
        token.ThrowIfCancellationRequested();
        var pins = CleanerFileSafety.PinAncestors(path); try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            // Refuses to roll back if the file's identity or bytes changed after Execute.
            Verify(stream, expected, result);
            Append(new { e = "ROLLBACK_PREPARED", input = result, output = Hash(original) });
            token.ThrowIfCancellationRequested(); Write(stream, original);
            // The undo record is cleared only after the write and the read-back succeed.
            undo = null; Append(new { e = "ROLLBACK_RESULT", after = Hash(original) });
            return new StartupChangeResult(0, true, result, Hash(original),
                "Configuration factice restaurée et relue ; aucun gain de performance mesuré.");
        }
        finally { foreach (var p in pins) p.Dispose(); }
    }
    /// <summary>
    /// Compares the object's identity only and ignores any other stamp fields.
    /// </summary>
    private static bool SameObject(FileStamp a, FileStamp b) =>
        a.Volume == b.Volume && a.FileIdLow == b.FileIdLow &&
        a.FileIdHigh == b.FileIdHigh && a.Creation == b.Creation;

    private static void Verify(FileStream stream, FileStamp expected, string hash)
    {
        var identity = CleanerFileSafety.InspectHandle(stream.SafeFileHandle);
        // The read happens only after identity and stamp checks pass, thanks to short-circuit
        // evaluation.
        if (identity != expected || CleanerFileSafety.RejectStamp(identity) is not null ||
            Hash(ReadBytes(stream)) != hash)
            throw new IOException("Configuration remplacée, liée ou modifiée : intervention refusée.");
    }

    private static void Write(FileStream stream, byte[] bytes)
    {
        stream.Position = 0;
        stream.Write(bytes);
        // Truncates leftover bytes when the new content is shorter than the old.
        stream.SetLength(bytes.Length);
        stream.Flush(true);
        // Flush(true) forces the data to disk; ReadBytes then reads again from position 0 to
        // confirm the exact bytes.
        if (!ReadBytes(stream).AsSpan().SequenceEqual(bytes))
            throw new IOException("Relecture de configuration incohérente.");
    }

    private static byte[] ReadBytes(FileStream stream)
    {
        // The limit is 65,536 bytes; a larger file fails before anything is read.
        if (stream.Length > 64u * 1024) throw new IOException("Configuration isolée hors limite.");
        stream.Position = 0;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    private static StartupSetting[] Decode(byte[] bytes)
    {
        var settings = JsonSerializer.Deserialize<StartupSetting[]>(bytes) ??
            throw new IOException("Modèle absent.");
        // Allows at most 16 entries, with unique ids and the required id and name prefixes.
        if (settings.Length > 16 || settings.Select(x => x.Id).Distinct().Count() != settings.Length ||
            settings.Any(x => !x.Id.StartsWith("fixture-", StringComparison.Ordinal) ||
                              !x.Name.StartsWith("Application factice ", StringComparison.Ordinal)))
            throw new IOException("Seules les applications factices sont admises.");
        return settings;
    }

    /// <summary>
    /// Returns 64 uppercase hex characters.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    private void Append(object entry)
    {
        var pins = CleanerFileSafety.PinAncestors(journal); try
        {
            using var stream = CleanerFileSafety.OpenJournal(journal);
            // The journal is capped at 262,144 bytes; once it is full, Append throws and aborts
            // the operation that called it.
            if (stream.Length > 256u * 1024) throw new IOException("Journal plein.");
            // Each entry is appended at the end as one JSON line.
            stream.Position = stream.Length;
            stream.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry) + "\n"));
            stream.Flush(true);
        }
        finally { foreach (var p in pins) p.Dispose(); }
    }
}
