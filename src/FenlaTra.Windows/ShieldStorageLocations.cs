/*
 * Decides where per-user data lives and reads or writes text files only inside the allowed roots.
 * Configure accepts only the installed root, the development data folder or a disposable staging
 * folder. It creates the folder and switches the root only after ancestor checks pass. Reads and
 * writes pin the ancestors of the target through CleanerFileSafety for the whole operation.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace FenlaTra.Windows;

public static class ShieldStorageLocations
{
    public const string DevelopmentProject = @"D:\SAUVEGARDE\FENLATRA";
    /// <summary>
    /// Starts at the installed location; only Configure changes it, and only after its checks
    /// succeed.
    /// </summary>
    private static string configured = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENLATRA");
    public static string DataRoot => configured;
    public static bool IsDevelopment => CleanerFileSafety.Same(
        configured, Path.Combine(DevelopmentProject, ".data"));
    public static void Configure(string dataRoot)
    {
        string full = CleanerFileSafety.Full(dataRoot);
        string installed = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENLATRA");
        if (!CleanerFileSafety.Same(full, installed)
            && !CleanerFileSafety.Same(full, Path.Combine(DevelopmentProject, ".data"))
            && !IsDisposableInstallPath(full)) throw new InvalidOperationException("Emplacement de données utilisateur non autorisé.");
        string existing = full;
        // Climbs to the nearest existing ancestor; at a drive root GetDirectoryName yields null
        // and the loop throws instead of spinning.
        while (!Directory.Exists(existing))
            existing = Path.GetDirectoryName(existing) ?? throw new IOException("Ancêtre absent.");
        var ancestors = CleanerFileSafety.PinAncestors(Path.Combine(existing, "__probe__"),
            CleanerFileSafety.AllowedOwners.Elevation | CleanerFileSafety.AllowedOwners.LimitedUser);
        // Ancestors are pinned before the directory is created and checked again afterwards, and
        // configured is assigned only if both steps succeed.
        try { Directory.CreateDirectory(full); CleanerFileSafety.VerifyAncestors(Path.Combine(full, "__probe__")); }
        finally { foreach (var owned in ancestors) owned.Dispose(); }
        configured = full;
    }
    /// <summary>
    /// The development folder counts only for paths beneath it, while the configured root itself
    /// also qualifies.
    /// </summary>
    public static bool AllowsData(string path) =>
        CleanerFileSafety.Under(path, Path.Combine(DevelopmentProject, ".data"))
        || CleanerFileSafety.Same(path, configured)
        || CleanerFileSafety.Under(path, configured);
    public static void WriteVerifiedText(string path, string content)
    {
        // Content above 8 MiB of UTF-8 is refused before anything touches the disk.
        if (!AllowsData(path) || Encoding.UTF8.GetByteCount(content) > 8 * 1024 * 1024) throw new IOException("État hors périmètre.");
        CleanerFileSafety.CreateOwnedDirectory(Path.GetDirectoryName(path));
        var ancestors = CleanerFileSafety.PinAncestors(
            path, CleanerFileSafety.AllowedOwners.Elevation | CleanerFileSafety.AllowedOwners.LimitedUser);
        // The temporary file sits beside the target, so the move stays within one directory.
        string temp = Path.Combine(Path.GetDirectoryName(path)!, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // An existing target is opened and closed through OpenJournalRead first, so its checks
            // run before the file is replaced.
            if (File.Exists(path))
                using (CleanerFileSafety.OpenJournalRead(path)) { }
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(content));
                // Flush(true) pushes the bytes to disk before the move makes them visible under
                // the final name.
                stream.Flush(true);
            }
            File.Move(temp, path, true);
        }
        // A failed write or move leaves no temporary file behind.
        catch { File.Delete(temp); throw; }
        finally { foreach (var owned in ancestors) owned.Dispose(); }
    }
    /// <summary>
    /// Reads a whole text file while its ancestors stay pinned, detecting a byte-order mark if one
    /// is present.
    /// </summary>
    public static string ReadVerifiedText(string path, int maximumBytes)
    {
        var ancestors = CleanerFileSafety.PinAncestors(
            path, CleanerFileSafety.AllowedOwners.Elevation | CleanerFileSafety.AllowedOwners.LimitedUser);
        try
        {
            using var stream = CleanerFileSafety.OpenJournalRead(path);
            // The limit is checked against the stream length before any reading; for example, a
            // 1025-byte marker with maximumBytes 1024 is rejected.
            if (stream.Length > maximumBytes) throw new IOException("Fichier hors limite.");
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            return reader.ReadToEnd();
        }
        finally { foreach (var owned in ancestors) owned.Dispose(); }
    }
    /// <summary>
    /// True only when an ancestor inside the temp folder is its direct child named
    /// FENLATRA-INSTALLTEST- plus 32 lowercase hex digits, holds both marker files, and the
    /// staging marker reads exactly the expected text; a trailing newline fails it.
    /// </summary>
    public static bool IsDisposableInstallPath(string path)
    {
        string full = CleanerFileSafety.Full(path), temp = CleanerFileSafety.Full(Path.GetTempPath());
        // Walks upward from the path itself and stops once it leaves the temp folder, so only
        // folders inside temp are examined.
        for (string? current = full; current != null && CleanerFileSafety.Under(current, temp); current = Path.GetDirectoryName(current))
        {
            string name = Path.GetFileName(current) ?? "";
            if (CleanerFileSafety.Same(Path.GetDirectoryName(current), temp)
                && Regex.IsMatch(name, @"^FENLATRA-INSTALLTEST-[a-f0-9]{32}$")
                && File.Exists(Path.Combine(current, ".trinity-disposable-installation")))
            {
                // Ancestors stay pinned while the staging marker is read, so its folder cannot be
                // swapped during the check.
                var ancestors = CleanerFileSafety.PinAncestors(
                    Path.Combine(current, "__probe__"), CleanerFileSafety.AllowedOwners.Elevation | CleanerFileSafety.AllowedOwners.LimitedUser);
                try
                {
                    string marker = Path.Combine(current, ".fenlatra-staging");
                    return File.Exists(marker)
                    && ReadVerifiedText(marker, 1024) == "FENLATRA_STAGING_ONLY_V1";
                }
                finally { foreach (var owned in ancestors) owned.Dispose(); }
            }
        }
        // Reached when no ancestor inside temp has the required name and disposable marker.
        return false;
    }
}
