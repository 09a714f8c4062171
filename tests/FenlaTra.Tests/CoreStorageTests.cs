/*
 * Tests LocalStorage settings and its event journal, and TrendStorage's measurement history, all
 * against real files. Each instance works in its own fresh temporary folder that Dispose deletes.
 * The tests check that fields are clamped and defaulted on load, that oversized, empty or corrupt
 * files fall back with a warning, that reads return the newest entries first with a fixed count
 * while skipping bad lines, and that an append past the size cap is refused without writing.
 */
using System.Text.Json;
using FenlaTra.Core;

namespace FenlaTra.Tests;

public sealed class CoreStorageTests : IDisposable
{
    /// <summary>
    /// A new GUID-named folder per instance keeps concurrent tests from sharing files.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "fenlatra-h8-" + Guid.NewGuid().ToString("N"));
    private string File_(string name) => Path.Combine(dir, name);

    public CoreStorageTests() => Directory.CreateDirectory(dir);
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public async Task Settings_missing_file_gives_defaults_silently_and_save_validates()
    {
        var storage = new LocalStorage(dir);
        // A missing file gives the defaults with a null warning, not an error.
        Assert.Equal(new SettingsLoad(new AppSettings(true, 10, "fr"), null), storage.LoadSettings());

        await storage.SaveSettingsAsync(new AppSettings(false, 90, "de"), CancellationToken.None);
        // The saved 90 comes back as 60 and the unsupported "de" as "fr", so out-of-range values
        // never survive.
        Assert.Equal(new SettingsLoad(new AppSettings(false, 60, "fr"), null), storage.LoadSettings());

        // A hand-edited file is validated on load too.
        File.WriteAllText(File_("settings.json"), """{"RefreshSeconds":1,"Language":"en"}""");
        // The missing flag defaults to true, and 1 second is raised to the minimum of 5.
        Assert.Equal(new SettingsLoad(new AppSettings(true, 5, "en"), null), storage.LoadSettings());
    }

    [Fact]
    public void Settings_oversized_empty_or_corrupt_fall_back_to_defaults_with_a_warning()
    {
        var storage = new LocalStorage(dir);
        var defaults = new AppSettings(true, 10, "fr");
        // Valid JSON, but over 64 KiB: refused before parsing.
        File.WriteAllText(File_("settings.json"), """{"RefreshSeconds":30}""" + new string(' ', 65536));
        var load = storage.LoadSettings();
        Assert.Equal(defaults, load.Settings);
        Assert.Contains("volumineux", load.Warning);

        File.WriteAllText(File_("settings.json"), "null");
        // JSON "null" parses but yields no object, so it gets its own "vides" warning.
        Assert.Contains("vides", storage.LoadSettings().Warning);

        File.WriteAllText(File_("settings.json"), "{oops");
        load = storage.LoadSettings();
        Assert.Equal(defaults, load.Settings);
        Assert.Contains("impossible", load.Warning);
    }

    [Fact]
    public async Task Journal_reads_newest_first_keeps_last_100_and_skips_bad_lines()
    {
        var storage = new LocalStorage(dir);
        var at = DateTimeOffset.UnixEpoch;
        Assert.Empty(storage.ReadRecent());
        for (var i = 0; i < 105; i++)
        {
            Assert.True(await storage.AppendAsync(new JournalEntry(at, "k", "m" + i), CancellationToken.None));
            if (i == 102)
            {
                // A corrupt line and an overlong but valid line must both be skipped.
                File.AppendAllText(File_("events.jsonl"), "{broken" + Environment.NewLine
                    + JsonSerializer.Serialize(new JournalEntry(at, "k", new string('x', 17000))) + Environment.NewLine);
            }
        }
        var recent = storage.ReadRecent();
        Assert.Equal(100, recent.Count);
        Assert.Equal("m104", recent[0].Message);
        // Of 105 good entries, the newest 100 are kept (m104 down to m5); the two bad lines count
        // toward neither.
        Assert.Equal("m5", recent[^1].Message);
    }

    [Fact]
    public async Task Journal_refuses_appends_once_it_reaches_1_MiB()
    {
        var storage = new LocalStorage(dir);
        Assert.True(await storage.AppendAsync(new JournalEntry(DateTimeOffset.UnixEpoch, "k", "first"), CancellationToken.None));
        // Padding past 1 MiB triggers the cap; the padding itself is not a readable entry.
        File.AppendAllText(File_("events.jsonl"), new string('x', 1048576));
        var length = new FileInfo(File_("events.jsonl")).Length;

        Assert.False(await storage.AppendAsync(new JournalEntry(DateTimeOffset.UnixEpoch, "k", "refused"), CancellationToken.None));
        // A refused append writes nothing, so the length is unchanged.
        Assert.Equal(length, new FileInfo(File_("events.jsonl")).Length);
        Assert.Equal("first", Assert.Single(storage.ReadRecent()).Message);
    }

    [Fact]
    public async Task Trends_read_newest_first_keep_60_and_skip_bad_lines()
    {
        var trends = new TrendStorage(dir);
        var start = DateTimeOffset.UnixEpoch;
        for (var i = 0; i < 65; i++)
        {
            Assert.True(await trends.AppendAsync(new TrendPoint(start.AddMinutes(i), 10, 20, 1024, null, null), CancellationToken.None));
            // The padding line is 5000 spaces before "{}", and it is skipped along with the broken
            // line.
            if (i == 62) File.AppendAllText(File_("measurements.jsonl"), "{broken" + Environment.NewLine + new string(' ', 5000) + "{}" + Environment.NewLine);
        }
        var recent = trends.ReadRecent();
        Assert.Equal(60, recent.Count);
        Assert.Equal(start.AddMinutes(64), recent[0].At);
        Assert.Equal(start.AddMinutes(5), recent[^1].At);
        // A point saved with null values reads back as null, not zero.
        Assert.Null(recent[0].AppCpuPercent);
    }

    [Fact]
    public async Task Trends_refuse_appends_past_the_cap_and_ignore_an_oversized_file()
    {
        var trends = new TrendStorage(dir);
        var point = new TrendPoint(DateTimeOffset.UnixEpoch, 1, 2, 3, 4, 5);
        Assert.True(await trends.AppendAsync(point, CancellationToken.None));
        Assert.Equal(point, Assert.Single(trends.ReadRecent()));

        // Fills the file to 10 bytes under MaximumBytes; the next point is refused, and the
        // history keeps the first one.
        File.AppendAllText(File_("measurements.jsonl"), new string('x', TrendStorage.MaximumBytes - (int)new FileInfo(File_("measurements.jsonl")).Length - 10));
        Assert.False(await trends.AppendAsync(point, CancellationToken.None));
        Assert.Single(trends.ReadRecent());

        // Past the cap the whole file counts as no history, valid first line included.
        File.AppendAllText(File_("measurements.jsonl"), new string('x', 100));
        Assert.Empty(trends.ReadRecent());
    }
}
