using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenlaTra.Core;
using Microsoft.Win32.SafeHandles;
namespace FenlaTra.Windows;

/// <summary>
/// Root is the FENLATRA-UPDATE-… folder created under %TEMP%, Path the file inside it, Identity its
/// stamp once written.
/// </summary>
public sealed record OwnedTemporaryReceipt(string Root, string Path, FileStamp Identity);

/// <summary>
/// Holds the staged file open for reading only (no write or delete sharing) and its ancestors
/// pinned. Dispose releases them and leaves the file and its receipt in place: the caller may still
/// read Receipt.Path, and the cleaner removes the file later on the strength of its receipt.
/// </summary>
public sealed class OwnedTempCopy : IDisposable
{
    private readonly List<SafeFileHandle> held;
    internal OwnedTempCopy(OwnedTemporaryReceipt receipt, List<SafeFileHandle> held) { Receipt = receipt; this.held = held; }
    public OwnedTemporaryReceipt Receipt { get; }
    public void Dispose() { foreach (var handle in held) handle.Dispose(); held.Clear(); }
}

public static class OwnedTemporaryStore
{
    private const string Folder = "owned-temp";
    private static readonly Regex RootName = new("^FENLATRA-UPDATE-[a-f0-9]{32}$");

    /// <summary>
    /// Unreadable or malformed receipts, and receipts whose file is not directly inside a
    /// FENLATRA-UPDATE-… folder, are skipped: their files are never proposed for deletion.
    /// </summary>
    public static IEnumerable<OwnedTemporaryReceipt> Read(string dataDirectory)
    {
        var store = Path.Combine(CleanerFileSafety.Full(dataDirectory), Folder);
        if (!Directory.Exists(store)) return [];
        var receipts = new List<OwnedTemporaryReceipt>();
        foreach (var file in Directory.EnumerateFiles(store, "FENLATRA-UPDATE-*.json").Take(1000))
        {
            try
            {
                if (JsonSerializer.Deserialize<OwnedTemporaryReceipt>(ShieldStorageLocations.ReadVerifiedText(file, 16 * 1024)) is { Root: { } root, Path: { } path, Identity: { } identity } receipt
                    && RootName.IsMatch(Path.GetFileName(root)) && CleanerFileSafety.Same(Path.GetDirectoryName(path), root) && CleanerFileSafety.Same(path, identity.CanonicalPath))
                    receipts.Add(receipt);
            }
            catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException or Win32Exception) { }
        }
        return receipts;
    }

    /// <summary>
    /// The whole stamp must match, so a file replaced or rewritten since staging has no receipt.
    /// </summary>
    public static bool Matches(string storeDirectory, string path, FileStamp stamp) =>
        Read(storeDirectory).Any(x => CleanerFileSafety.Same(x.Path, path) && x.Identity == stamp);

    public static async Task<OwnedTempCopy> StageUpdateAsync(string dataDirectory, Func<Stream, CancellationToken, Task> write, CancellationToken token)
    {
        var store = Path.Combine(CleanerFileSafety.Full(dataDirectory), Folder);
        if (!ShieldStorageLocations.AllowsData(store)) throw new IOException("Reçus hors du périmètre de données.");
        CleanerFileSafety.CreateOwnedDirectory(store);
        var name = "FENLATRA-UPDATE-" + Guid.NewGuid().ToString("N");
        var root = Path.Combine(CleanerFileSafety.Full(Path.GetTempPath()), name);
        var path = Path.Combine(root, "update.zip");
        var receiptFile = Path.Combine(store, name + ".json");
        if (Directory.Exists(root) || File.Exists(root)) throw new IOException("Dossier temporaire déjà présent.");
        var held = new List<SafeFileHandle>();
        bool created = false;
        try
        {
            Directory.CreateDirectory(root); created = true;
            held.AddRange(CleanerFileSafety.PinAncestors(path));
            FileStamp written;
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            {
                await write(output, token);
                await output.FlushAsync(token);
                output.Flush(true);
                written = CleanerFileSafety.InspectHandle(output.SafeFileHandle);
            }
            // Reopened read-only without write or delete sharing; the file id proves it is still the
            // file just written, and the stamp is taken from the handle that stays held.
            var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            held.Add(handle);
            var stamp = CleanerFileSafety.InspectHandle(handle);
            if (stamp.Volume != written.Volume || stamp.FileIdLow != written.FileIdLow || stamp.FileIdHigh != written.FileIdHigh || stamp.Length != written.Length)
                throw new IOException("Fichier temporaire remplacé pendant la préparation.");
            if (CleanerFileSafety.RejectStamp(stamp) is { } reason) throw new IOException(reason);
            var receipt = new OwnedTemporaryReceipt(Path.GetDirectoryName(stamp.CanonicalPath)!, stamp.CanonicalPath, stamp);
            ShieldStorageLocations.WriteVerifiedText(receiptFile, JsonSerializer.Serialize(receipt));
            return new OwnedTempCopy(receipt, held);
        }
        catch
        {
            foreach (var handle in held) handle.Dispose();
            if (created)
                try { File.Delete(path); Directory.Delete(root); }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }
}
