/*
 * Appends each TrendPoint as one JSON line to measurements.jsonl under the given directory, and
 * reads back the latest 60 parseable lines, newest first. One SemaphoreSlim per instance
 * serializes AppendAsync and ReadRecent, so reads and writes through the same object never
 * overlap.
 */
using System.Text.Json;

namespace FenlaTra.Core;

/// <summary>Privacy-minimal numeric measurement without process names or paths.</summary>
public sealed record TrendPoint(
    DateTimeOffset At,
    double? SystemCpuPercent,
    double? MemoryUsedPercent,
    ulong? PhysicalAvailableBytes,
    double? AppCpuPercent,
    long? AppWorkingSetBytes);

/// <summary>Bounded local NDJSON trend storage with a local writer gate.</summary>
public sealed class TrendStorage
{
    public const int MaximumBytes = 262_144;
    private readonly string path;
    private readonly SemaphoreSlim gate;

    public TrendStorage(string directory)
    {
        path = Path.Combine(Path.GetFullPath(directory), "measurements.jsonl");
        gate = new SemaphoreSlim(1, 1);
    }

    public async Task<bool> AppendAsync(TrendPoint point, CancellationToken token)
    {
        // If the token cancels while waiting, the exception leaves before the try, so Release runs
        // only after a successful acquire.
        await gate.WaitAsync(token);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var line = JsonSerializer.Serialize(point) + Environment.NewLine;
            var current = File.Exists(path) ? new FileInfo(path).Length : 0;
            // A write that would push the file past MaximumBytes is refused, not rotated, so once
            // the file is full every later append returns false.
            if (current + System.Text.Encoding.UTF8.GetByteCount(line) > MaximumBytes)
            {
                return false;
            }
            await File.AppendAllTextAsync(path, line, token);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    public IReadOnlyList<TrendPoint> ReadRecent()
    {
        // A file already over the limit also yields an empty list, without being read.
        if (!File.Exists(path) || new FileInfo(path).Length > MaximumBytes)
        {
            return [];
        }
        // Reading takes the writer gate, so an append never meets the open reader.
        gate.Wait();
        try
        {
            var result = new Queue<TrendPoint>();
            foreach (var line in File.ReadLines(path))
            {
                // Lines longer than 4096 characters are skipped before parsing.
                if (line.Length > 4096)
                {
                    continue;
                }
                try
                {
                    if (JsonSerializer.Deserialize<TrendPoint>(line) is { } point)
                    {
                        result.Enqueue(point);
                        // Only the last 60 valid points stay queued, so the 61st drops the oldest.
                        if (result.Count > 60)
                        {
                            result.Dequeue();
                        }
                    }
                }
                catch (JsonException)
                {
                    // Corrupt trend lines are ignored.
                }
            }
            // Reversing puts the most recently appended point first.
            return result.Reverse().ToArray();
        }
        finally
        {
            gate.Release();
        }
    }
}
