/*
 * Builds a proposal for duplicate copies chosen from a duplicate report, without deleting
 * anything. The selection is checked against the report first. Then each selected copy is paired
 * with one unselected copy from its group. Both files are compared byte by byte, and their SHA-256
 * and file identity are checked again. One failed check aborts the whole preparation with an
 * exception. Otherwise the caller gets every verified pair in a single proposal.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using FenlaTra.Core;

namespace FenlaTra.Windows;

/// <summary>
/// Each entry in Copies pairs a selected copy with the kept copy it was verified against.
/// </summary>
public sealed record StorageActionProposal(Guid Id, DateTimeOffset At, string Root, IReadOnlyList<StorageCopyProposal> Copies, string Detail);

public static class StorageActionPreparation {
    /// <summary>
    /// Task.Run gets CancellationToken.None, so the token only takes effect through the explicit
    /// ThrowIfCancellationRequested checks in the loops.
    /// </summary>
    public static Task<StorageActionProposal> PrepareAsync(LargeSpaceReport report, IReadOnlyCollection<string> selected, CancellationToken token) => Task.Run(() => {
        // Paths are compared case-insensitively, so "A.txt" and "a.txt" together count as a
        // repeated selection and are rejected.
        if (selected.Count == 0 || selected.Distinct(StringComparer.OrdinalIgnoreCase).Count() != selected.Count || StorageFolderAnalyzer.Protected(report.Root)) throw new InvalidOperationException("Sélection distincte dans un dossier autorisé requise.");
        var groups = report.Duplicates.Where(g => g.Copies.Any(x => selected.Contains(x.Path, StringComparer.OrdinalIgnoreCase))).ToArray();
        // Every selected path must belong to some reported duplicate group.
        if (selected.Any(path => !groups.Any(g => g.Copies.Any(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase))))) throw new InvalidOperationException("Copie hors résultat.");
        var pairs = new List<StorageCopyProposal>();
        long bytesRead = 0;
        var watch = Stopwatch.StartNew();
        foreach (var group in groups) {
            var selectedCopies = group.Copies.Where(c => selected.Contains(c.Path, StringComparer.OrdinalIgnoreCase)).ToArray();
            // The kept copy is the first unselected copy in group order; if every copy of a group
            // is selected, preparation fails, so no group is emptied.
            var kept = group.Copies.FirstOrDefault(c => !selected.Contains(c.Path, StringComparer.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("Conserver au moins une copie dans chaque groupe.");
            foreach (var choice in selectedCopies) {
                // Both files are read, so each copy costs twice its size against a 2 GiB budget:
                // with 1.5 GiB already read, a 300 MiB copy gives 2136 MiB > 2048 MiB and stops.
                token.ThrowIfCancellationRequested(); if (watch.Elapsed.TotalSeconds > 30 || bytesRead + choice.Bytes * 2 > 2_147_483_648) throw new IOException("Préparation interrompue à sa limite ; aucun effacement.");
                if (StorageFolderAnalyzer.Protected(choice.Path) || StorageFolderAnalyzer.Protected(kept.Path) || !CleanerFileSafety.Under(choice.Path, report.Root) || !CleanerFileSafety.Under(kept.Path, report.Root)) throw new IOException("Copie protégée.");
                // Ancestor handles stay open until the finally block; safeKeptParents starts null
                // so cleanup still works if pinning the kept path throws.
                var safeParents = CleanerFileSafety.PinAncestors(choice.Path); List<SafeFileHandle>? safeKeptParents = null;
                try {
                    safeKeptParents = CleanerFileSafety.PinAncestors(kept.Path);
                    using var selectedStream = CleanerFileSafety.OpenJournalRead(choice.Path); using var keptStream = CleanerFileSafety.OpenJournalRead(kept.Path);
                    if (CleanerFileSafety.InspectHandle(selectedStream.SafeFileHandle) != choice.Identity || CleanerFileSafety.InspectHandle(keptStream.SafeFileHandle) != kept.Identity) throw new IOException("Copie modifiée depuis l'analyse.");
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var left = new byte[65536]; var right = new byte[65536]; int read;
                    // ReadExactly on the kept stream throws EndOfStreamException, an IOException,
                    // if it is shorter. Only the selected side is hashed, since the chunks are
                    // equal.
                    while ((read = selectedStream.Read(left)) > 0) { token.ThrowIfCancellationRequested(); keptStream.ReadExactly(right.AsSpan(0, read)); if (!left.AsSpan(0, read).SequenceEqual(right.AsSpan(0, read))) throw new IOException("Contenu différent."); hash.AppendData(left, 0, read); bytesRead += read * 2; }
                    // The end-of-stream test catches a longer kept file. Identities are checked
                    // again after reading to catch changes made during the read.
                    if (keptStream.ReadByte() != -1 || Convert.ToHexString(hash.GetHashAndReset()) != group.Sha256 || CleanerFileSafety.InspectHandle(selectedStream.SafeFileHandle) != choice.Identity || CleanerFileSafety.InspectHandle(keptStream.SafeFileHandle) != kept.Identity) throw new IOException("Copie non stable.");
                    pairs.Add(new StorageCopyProposal(choice.Path, kept.Path, choice.Bytes, group.Sha256, choice.Identity, kept.Identity));
                } finally { foreach (var handle in safeParents) handle.Dispose(); foreach (var handle in safeKeptParents ?? []) handle.Dispose(); }
            }
        }
        return new StorageActionProposal(Guid.NewGuid(), DateTimeOffset.UtcNow, report.Root, pairs.ToImmutableArray(), "Préparation uniquement. Copies choisies et copies conservées revalidées par identité, SHA256 et octets. Aucun doublon déclaré inutile ; aucune suppression exécutée ou autorisée par ce document.");
    }, CancellationToken.None);
}
