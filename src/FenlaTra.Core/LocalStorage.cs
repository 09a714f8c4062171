/*
 * Stores application settings as indented JSON in settings.json and an event journal as one JSON
 * object per line in events.jsonl, both under a directory fixed at construction. Loading settings
 * never throws for I/O, access or JSON errors. A missing file yields defaults with no warning,
 * while an oversized, null or unreadable file yields defaults plus a French warning. Settings
 * writes, journal appends and journal reads share one semaphore. The journal stops growing at 1
 * MiB, and reading returns at most the 100 newest parsed entries, newest first.
 */
using System.Text.Json;

namespace FenlaTra.Core;
/// <summary>
/// Warning is null when the file loaded or was absent, and holds a user-facing message when
/// defaults replaced an unusable file.
/// </summary>
public sealed record SettingsLoad(AppSettings Settings, string? Warning);
public sealed record JournalEntry(DateTimeOffset At, string Kind, string Message);
public sealed class LocalStorage
{
    /// <summary>
    /// Only settings writes use these options; journal entries use default serialization, which is
    /// not indented, so each entry stays on a single line.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly string root;
    /// <summary>
    /// The directory is resolved to a full path once, so a later change of working directory does
    /// not move the storage.
    /// </summary>
    public LocalStorage(string directory) => root = Path.GetFullPath(directory);
    public string Root => root;
    public SettingsLoad LoadSettings()
    {
        var path = Path.Combine(root, "settings.json");
        if (!File.Exists(path)) return new(new AppSettings(true, 10, "fr"), null);
        try
        {
            // The 64 KiB limit is checked before reading, so an oversized file is never loaded
            // into memory.
            if(new FileInfo(path).Length > 65536) return new(new(true, 10, "fr"), "Paramètres trop volumineux ; valeurs par défaut.");
            // A file holding the JSON literal null deserializes to null and takes the
            // empty-settings branch; otherwise the loaded value goes through Validate before it is
            // returned.
            var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)); if(loaded is null) return new(new(true, 10, "fr"), "Paramètres vides ; valeurs par défaut."); return new(loaded.Validate(), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(new(true, 10, "fr"), "Lecture des paramètres impossible ; valeurs par défaut."); }
    }
    public async Task SaveSettingsAsync(AppSettings settings, CancellationToken token)
    {
        // This gate serializes settings writes, journal appends and journal reads on one instance.
        await gate.WaitAsync(token);
        // CreateDirectory does nothing if the directory exists; the settings are passed through
        // Validate before they are serialized.
        try { Directory.CreateDirectory(root); await File.WriteAllTextAsync(Path.Combine(root, "settings.json"), JsonSerializer.Serialize(settings.Validate(), Options), token); }
        finally { gate.Release(); }
    }
    public async Task<bool> AppendAsync(JournalEntry entry, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
            Directory.CreateDirectory(root); var path = Path.Combine(root, "events.jsonl");
            // The size check runs before writing, so the file can pass 1048576 bytes by one entry:
            // a 1048575-byte file still accepts one more. After that, false tells the caller the
            // entry was dropped.
            if (File.Exists(path) && new FileInfo(path).Length >= 1048576) return false;
            // The newline terminator keeps one entry per line, which ReadRecent relies on when it
            // calls ReadLine.
            await File.AppendAllTextAsync(path, JsonSerializer.Serialize(entry) + Environment.NewLine, token);
            return true;
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Uses the blocking Wait, so the calling thread waits while a save or append holds the gate.
    /// </summary>
    public IReadOnlyList<JournalEntry> ReadRecent()
    {
        var path = Path.Combine(root, "events.jsonl");
        if (!File.Exists(path)) return [];
        // Reading takes the same gate, so an append never meets the open reader.
        gate.Wait();
        try
        {
            // The queue acts as a sliding window over the file, so memory stays bounded however
            // long the file is.
            var recent = new Queue<JournalEntry>(); using var stream = new StreamReader(path); string? line;
            // Lines longer than 16384 characters, null entries and lines that fail to parse as
            // JSON are skipped without ending the read.
            while ((line = stream.ReadLine()) is not null)
                if(line.Length <= 16384)
                    try
                    {
                        var parsed = JsonSerializer.Deserialize<JournalEntry>(line);
                        if (parsed is not null)
                        {
                            recent.Enqueue(parsed);
                            // Once a 101st entry is queued, the oldest one is dropped, so only the
                            // last 100 valid entries survive.
                            if (recent.Count > 100) recent.Dequeue();
                        }
                    }
                    catch (JsonException) { continue; }
            // The file is in append order, so reversing the queue gives newest-first.
            return recent.Reverse().ToArray();
        }
        finally { gate.Release(); }
    }
}
