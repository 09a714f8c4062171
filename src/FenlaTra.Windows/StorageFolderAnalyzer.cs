/*
 * Scans a chosen folder read-only to report where disk space goes: the largest files, the folders
 * holding the most bytes, totals per extension, and groups of byte-identical files. Analyze first
 * refuses drive roots, missing folders and protected paths, then walks the tree with an explicit
 * stack, pinning each directory's ancestors while listing it and recording each file that has a
 * single link and whose canonical path matches. Files that share a nonzero length are then hashed
 * with SHA-256, and groups with equal hashes are confirmed byte for byte against the group's first
 * member. The local functions share two 64 KiB buffers, the stopwatch and the contentBytes
 * counter, so hashing and comparing draw on one read budget of 30 seconds and 2 GiB.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using FenlaTra.Core;

namespace FenlaTra.Windows;

public static class StorageFolderAnalyzer
{
    /// <summary>
    /// Runs the scan on a thread-pool thread. The default threshold, 100 * 1024 * 1024 =
    /// 104,857,600 bytes, is the minimum size for a file to appear among the largest items.
    /// </summary>
    public static Task<LargeSpaceReport> AnalyzeAsync(
        string chosen,
        IProgress<CleanerProgress>? progress,
        CancellationToken token,
        long threshold = 100 * 1024 * 1024) => Task.Run(() => Analyze(chosen, progress, token, threshold));

    private static LargeSpaceReport Analyze(
        string chosen,
        IProgress<CleanerProgress>? progress,
        CancellationToken token,
        long threshold)
    {
        var full = CleanerFileSafety.Full(chosen);
        // For a drive root such as C:\ the path equals its own root, so scanning a whole drive is
        // refused.
        if (CleanerFileSafety.Same(full, Path.GetPathRoot(full)))
        {
            throw new InvalidOperationException("Choisissez un dossier précis.");
        }
        if (!Directory.Exists(full))
        {
            throw new IOException("Dossier absent ou inaccessible.");
        }
        if (Protected(full))
        {
            throw new InvalidOperationException("Projet, sauvegarde ou périmètre sensible protégé.");
        }
        // The check is made on a child path of the folder, so the folder itself is an ancestor of
        // the path that is checked.
        CleanerFileSafety.VerifyAncestors(Path.Combine(full, "__probe__"));

        var watch = Stopwatch.StartNew();
        var entries = new List<Entry>();
        // Maps every directory from a file's parent up to the chosen folder to the bytes found
        // beneath it; keys compare case-insensitively, as Windows paths do.
        var folders = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var types = new Dictionary<string, (int Count, long Bytes)>();
        // Depth counts levels below the chosen folder, which is depth 0.
        var stack = new Stack<(string Path, int Depth)>();
        stack.Push((full, 0));
        int visited = 0, excluded = 0, errors = 0;
        // Cleared once any limit is hit, a directory is skipped for depth, or an error occurs.
        bool complete = true;
        long totalBytes = 0;
        var bufferOne = new byte[64 * 1024];
        var bufferTwo = new byte[64 * 1024];
        // Counts file-content bytes read while hashing and comparing; the 2 GiB budget is measured
        // against it.
        long contentBytes = 0;
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            List<Microsoft.Win32.SafeHandles.SafeFileHandle>? pinned = null;
            try
            {
                // Pinned handles are released in the finally block even if enumeration throws.
                pinned = CleanerFileSafety.PinAncestors(Path.Combine(node.Path, "__probe__"));
                foreach (var item in Directory.EnumerateFileSystemEntries(node.Path))
                {
                    // visited grows for every entry, including directories and excluded ones, so
                    // the 50,000 cap counts entries seen, not files kept. Clearing the stack makes
                    // the outer loop end as well.
                    if (token.IsCancellationRequested || watch.Elapsed.TotalSeconds > 20 || ++visited > 50_000)
                    {
                        complete = false;
                        stack.Clear(); break;
                    }
                    try
                    {
                        var attrs = File.GetAttributes(item);
                        // Reparse points are never followed or counted.
                        if ((attrs & FileAttributes.ReparsePoint) != 0 || Protected(item))
                        {
                            excluded++; continue;
                        }
                        if ((attrs & FileAttributes.Directory) != 0)
                        {
                            // A directory found while listing depth 12 is not pushed, so the
                            // deepest directory ever listed is at depth 12.
                            if (node.Depth >= 12)
                            {
                                excluded++; complete = false;
                            }
                            else stack.Push((item, node.Depth + 1));
                            continue;
                        }
                        var stamp = CleanerFileSafety.Inspect(item);
                        // Skipping multi-link files and paths that resolve elsewhere keeps each
                        // file's bytes counted once, under the path where it was found.
                        if (!CleanerFileSafety.Same(item, stamp.CanonicalPath) || stamp.Links != 1)
                        {
                            excluded++;
                            continue;
                        }
                        entries.Add(new(item, stamp));
                        totalBytes += stamp.Length;
                        var type = Path.GetExtension(item).ToLowerInvariant();
                        // An extension longer than 24 characters, dot included, joins one shared
                        // bucket.
                        if (type.Length > 24) type = "[extension longue]";
                        if (type.Length == 0) type = "[sans extension]";
                        // Once 128 keys exist, new extensions go to a shared bucket, which can
                        // itself become the 129th key.
                        if (types.Count >= 128 && !types.ContainsKey(type))
                            type = "[autres extensions]";
                        var old = types.GetValueOrDefault(type);
                        types[type] = (old.Count + 1, old.Bytes + stamp.Length);
                        // For a 10-byte file C:\Data\a\b\f.bin with C:\Data chosen, 10 is added to
                        // C:\Data\a\b, C:\Data\a and C:\Data; the loop stops at the first parent
                        // that is neither the chosen folder nor under it.
                        for (var current = Path.GetDirectoryName(item);
                             current is not null && (CleanerFileSafety.Same(current, full) || CleanerFileSafety.Under(current, full));
                             current = Path.GetDirectoryName(current))
                        {
                            folders[current] = folders.GetValueOrDefault(current) + stamp.Length;
                        }
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
                    {
                        // A failure on one entry marks the scan incomplete but moves on to the
                        // next entry.
                        errors++; complete = false;
                    }
                    if (visited % 100 == 0)
                        progress?.Report(new(entries.Count, totalBytes, "Dossier choisi · tailles et types"));
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
            {
                // A failure here loses the rest of this directory's listing.
                errors++; complete = false;
            }
            finally
            {
                if (pinned is not null)
                {
                    foreach (var handle in pinned)
                    {
                        handle.Dispose();
                    }
                }
            }
        }

        // Keying on length as well as digest keeps files of different sizes apart.
        var duplicateGroups = new Dictionary<(long Length, string Digest), List<Entry>>();
        bool duplicateComplete = complete;
        // Only nonzero lengths shared by at least two files are hashed, so empty files are never
        // reported as duplicates.
        foreach (var candidate in entries.GroupBy(x => x.Stamp.Length)
                     .Where(g => g.Key > 0 && g.Count() > 1).SelectMany(g => g))
        {
            // Checks before reading whether the whole file would pass 2 GiB; if so, hashing stops
            // for all remaining candidates.
            if (token.IsCancellationRequested || watch.Elapsed.TotalSeconds > 30 ||
                contentBytes + candidate.Stamp.Length > 2L * 1024 * 1024 * 1024)
            {
                duplicateComplete = false; break;
            }
            // Files over 128 MiB are skipped one by one and so never appear in a duplicate group.
            if (candidate.Stamp.Length > 128L * 1024 * 1024)
            {
                duplicateComplete = false; continue;
            }
            try
            {
                // Digest throws OperationCanceledException from BudgetCheck partway through a
                // file; it is caught below and ends this phase.
                var key = (candidate.Stamp.Length, Digest(candidate));
                if (!duplicateGroups.TryGetValue(key, out var group)) duplicateGroups[key] = group = new();
                group.Add(candidate);
            }
            catch (OperationCanceledException)
            {
                duplicateComplete = false; break;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
            {
                errors++; duplicateComplete = false;
            }
            progress?.Report(new(entries.Count, totalBytes, "Dossier choisi · empreintes des tailles communes"));
        }
        var duplicates = new List<DuplicateGroup>();
        // Only hash groups with at least two members are confirmed.
        foreach (var group in duplicateGroups.Where(x => x.Value.Count > 1))
        {
            var verified = new List<DuplicateCopy>();
            // Members are compared only with the first one, so two later members that match each
            // other but not the first are not reported.
            var reference = group.Value[0];
            foreach (var other in group.Value.Skip(1))
            {
                try
                {
                    // The budget check counts both files' bytes, hence twice the length.
                    if (token.IsCancellationRequested || watch.Elapsed.TotalSeconds > 30 ||
                        contentBytes + 2L * other.Stamp.Length > 2L * 1024 * 1024 * 1024)
                    {
                        duplicateComplete = false; break;
                    }
                    if (SameBytes(reference, other))
                    {
                        // The reference is added once, on the first confirmed match.
                        if (verified.Count == 0)
                            verified.Add(new(reference.Path, reference.Stamp.Length, reference.Stamp));
                        verified.Add(new(other.Path, other.Stamp.Length, other.Stamp));
                    }
                }
                catch (OperationCanceledException)
                {
                    duplicateComplete = false; break;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
                {
                    errors++; duplicateComplete = false;
                }
            }
            if (verified.Count > 1)
            {
                duplicates.Add(new(group.Key.Digest, group.Key.Length, verified.ToArray()));
            }
        }

        // Verify runs before and after reading, so the hash is rejected if the open file's stamp
        // differs from the one recorded during the scan.
        string Digest(Entry entry)
        {
            var pinned = CleanerFileSafety.PinAncestors(entry.Path);
            try
            {
                using var stream = CleanerFileSafety.OpenJournalRead(entry.Path);
                Verify(stream, entry);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = bufferOne;
                int read;
                while ((read = stream.Read(buffer)) > 0)
                {
                    BudgetCheck();
                    hash.AppendData(buffer, 0, read);
                    contentBytes += read;
                }
                Verify(stream, entry);
                return Convert.ToHexString(hash.GetHashAndReset());
            }
            finally
            {
                if (pinned is not null)
                {
                    foreach (var handle in pinned)
                    {
                        handle.Dispose();
                    }
                }
            }
        }

        bool SameBytes(Entry first, Entry second)
        {
            // Equal volume and file ID mean both paths reach the same file, which must not count
            // as its own copy.
            if (first.Stamp.Volume == second.Stamp.Volume &&
                first.Stamp.FileIdLow == second.Stamp.FileIdLow &&
                first.Stamp.FileIdHigh == second.Stamp.FileIdHigh)
            {
                return false;
            }
            var pinnedFirst = CleanerFileSafety.PinAncestors(first.Path);
            List<Microsoft.Win32.SafeHandles.SafeFileHandle>? pinnedSecond = null;
            try
            {
                pinnedSecond = CleanerFileSafety.PinAncestors(second.Path);
                using var one = CleanerFileSafety.OpenJournalRead(first.Path);
                using var two = CleanerFileSafety.OpenJournalRead(second.Path);
                Verify(one, first); Verify(two, second);
                var firstBuffer = bufferOne;
                var secondBuffer = bufferTwo;
                int read;
                while ((read = one.Read(firstBuffer)) > 0)
                {
                    BudgetCheck();
                    // With throwOnEndOfStream false, a second file that ends early returns fewer
                    // bytes, which counts as a mismatch below.
                    var other = two.ReadAtLeast(secondBuffer.AsSpan(0, read), read, throwOnEndOfStream: false);
                    contentBytes += read + other;
                    if (other != read || !firstBuffer.AsSpan(0, read).SequenceEqual(secondBuffer.AsSpan(0, read)))
                        return false;
                }
                Verify(one, first); Verify(two, second);
                // After the first file ends, the second must also be at its end; a longer second
                // file is not a copy.
                return two.ReadByte() == -1;
            }
            finally
            {
                if (pinnedFirst is not null)
                {
                    foreach (var handle in pinnedFirst)
                    {
                        handle.Dispose();
                    }
                }
                if (pinnedSecond is not null)
                {
                    foreach (var handle in pinnedSecond)
                    {
                        handle.Dispose();
                    }
                }
            }
        }

        // Signals an exhausted budget with the same exception as cancellation, so callers handle
        // both alike.
        void BudgetCheck()
        {
            token.ThrowIfCancellationRequested();
            if (watch.Elapsed.TotalSeconds > 30 || contentBytes > 2L * 1024 * 1024 * 1024)
            {
                throw new OperationCanceledException("Budget de lecture atteint.");
            }
        }

        // Keeps at most 20 files at or above the threshold; the folder list includes the chosen
        // folder itself, which holds every counted byte.
        var items = entries.Where(x => x.Stamp.Length >= threshold)
            .OrderByDescending(x => x.Stamp.Length).Take(20)
            .Select(x => new LargeSpaceItem(x.Path, x.Stamp.Length, false)).ToArray();
        var folderItems = folders.OrderByDescending(x => x.Value).Take(20)
            .Select(x => new LargeSpaceItem(x.Key, x.Value, true)).ToArray();
        var typeItems = types.OrderByDescending(x => x.Value.Bytes).Select(x => new FileTypeTotal(x.Key, x.Value.Count, x.Value.Bytes)).ToArray();
        // Both completeness flags are also cleared if cancellation was requested by the end.
        return new LargeSpaceReport(DateTimeOffset.UtcNow, full, entries.Count, totalBytes, items,
            folderItems, errors, complete && !token.IsCancellationRequested, watch.Elapsed.TotalSeconds,
            $"Lecture seule. {excluded} chemins protégés/liés exclus. Limites 50 000 entrées, profondeur 12, 30 s ; empreintes ≤128 Mio/fichier et 2 Gio lus. Les copies peuvent être des sauvegardes. Aucun octet récupéré.")
        { Types = typeItems, Duplicates = duplicates, DuplicateCheckComplete = duplicateComplete && !token.IsCancellationRequested,
            ContentBytesRead = contentBytes };
    }

    private static void Verify(FileStream stream, Entry entry)
    {
        // Callers catch the resulting IOException as an error, so a changed file is left out of
        // the results.
        if (CleanerFileSafety.InspectHandle(stream.SafeFileHandle) != entry.Stamp)
        {
            throw new IOException("Identité modifiée pendant la lecture.");
        }
    }

    /// <summary>
    /// Returns true for paths the scan must skip. Paths under FixtureRoot bypass the fixed-root and
    /// path-segment rules but not the name and extension rules.
    /// </summary>
    internal static bool Protected(string path)
    {
        var test = CleanerFileSafety.Under(path, CleanerPilotReceipt.FixtureRoot);
        if (!test && (CleanerFileSafety.Same(path, ShieldStorageLocations.DevelopmentProject) || CleanerFileSafety.Under(path, ShieldStorageLocations.DevelopmentProject) || CleanerFileSafety.Same(path, @"C:\PulseOptimizer") || CleanerFileSafety.Under(path, @"C:\PulseOptimizer")))
        {
            return true;
        }
        var name = Path.GetFileName(path).ToLowerInvariant();
        // Matches the lowercased name: "backup" or "sauvegarde" anywhere, as in old-backup.zip, or
        // one of the listed extensions.
        if (name.StartsWith(".fenlatra-review-", StringComparison.Ordinal) ||
            name.Contains("backup") || name.Contains("sauvegarde") ||
            new[] { ".bak", ".pfx", ".pem", ".key", ".kdbx", ".wallet" }.Contains(Path.GetExtension(name)))
        {
            return true;
        }
        // Matches both a fixed drive prefix and any path segment containing the word, ignoring
        // case.
        if (!test && ((path.StartsWith(@"C:\TRINITY", StringComparison.OrdinalIgnoreCase)) ||
            path.Split('\\').Any(x => x.Contains("TRINITY", StringComparison.OrdinalIgnoreCase))))
        {
            return true;
        }
        // Exact lowercased names only, so "bin2" is not matched.
        if (new[] { ".git", ".codex", ".agents", "bin", "obj", "node_modules", "$recycle.bin", "system volume information", "backup", "backups", "sauvegarde", "wallets", "wallet", "login data", "cookies", "key4.db", "logins.json" }.Contains(name))
        {
            return true;
        }
        // A directory holding .git, .codex, package.json or any *.sln* file is treated as a
        // project; listing it can throw, which callers count as an error.
        return Directory.Exists(path) && (Directory.Exists(Path.Combine(path, ".git")) || Directory.Exists(Path.Combine(path, ".codex")) ||
               File.Exists(Path.Combine(path, "package.json")) || Directory.EnumerateFiles(path, "*.sln*").Any());
    }

    /// <summary>
    /// Pairs a path with the stamp taken during the scan, which later reads are verified against.
    /// </summary>
    private sealed record Entry(string Path, FileStamp Stamp);
}
