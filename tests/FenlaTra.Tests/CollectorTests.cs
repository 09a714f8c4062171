/*
 * Runs the Windows collectors against the live process and the file system, and checks that a
 * source that fails reports Unavailable with a reason, or Partial, rather than throwing. It also
 * covers two-sample CPU timing, snapshot reuse, and the cache paths derived for selected browser
 * profiles.
 */
using FenlaTra.Core;
using FenlaTra.Windows;

namespace FenlaTra.Tests;

public class CollectorTests
{
    [Fact]
    public async Task Performance_read_lists_this_process_and_keeps_missing_values_unknown()
    {
        var collector = new PerformanceCollector();
        var read = await collector.ReadProcessesAsync(CancellationToken.None);
        var snapshot = Assert.IsType<ProcessSnapshot>(read.Value);
        // The test process itself must appear exactly once, with a non-zero working set.
        Assert.True(Assert.Single(snapshot.Processes, x => x.Id == Environment.ProcessId).WorkingSetBytes > 0);
        // A process without a CPU value is counted and never reported as fully available.
        var unmeasured = snapshot.Processes.Where(x => x.CpuPercent is null).ToList();
        Assert.Equal(unmeasured.Count, snapshot.CpuUnavailableCount);
        Assert.All(unmeasured, x => Assert.NotEqual(Availability.Available, x.State));
        // A token that is already cancelled must make the read throw rather than return a partial
        // result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => collector.ReadProcessesAsync(new CancellationToken(true)));
        // No registry or Startup folder here: every source fails, so the read is unavailable with its reasons.
        var startup = await collector.ReadStartupAsync(CancellationToken.None);
        Assert.Equal(Availability.Unavailable, startup.State);
        Assert.Null(startup.Value);
        // The detail names each failed source, such as the HKLM Run key.
        Assert.Contains("HKLM Run", startup.Detail);
    }

    [Fact]
    public void App_cost_has_cpu_only_from_the_second_sample()
    {
        var collector = new AppCostCollector();
        var first = collector.Sample();
        // The first sample has no earlier point to compare with, so CPU and interval are null
        // while the memory figures are already set.
        Assert.Null(first.Value!.CpuPercent);
        Assert.Null(first.Value.IntervalSeconds);
        Assert.True(first.Value.WorkingSetBytes > 0 && first.Value.PrivateBytes > 0);
        // A 200 ms pause puts the measured interval inside the 0.15 to 5 second range asserted
        // below.
        Thread.Sleep(200);
        var second = collector.Sample();
        Assert.Equal(Availability.Available, second.State);
        Assert.InRange(second.Value!.CpuPercent!.Value, 0, 100);
        Assert.InRange(second.Value.IntervalSeconds!.Value, 0.15, 5);
    }

    [Fact]
    public async Task Windows_collector_marks_each_failed_source_unavailable_and_reuses_a_fresh_snapshot()
    {
        var collector = new WindowsCollector();
        var snapshot = await collector.CollectAsync(CancellationToken.None, true);
        // kernel32, psapi and the registry are absent here; each failure stays in its own source.
        foreach (var (state, value, detail) in new (Availability, object?, string?)[]
                 { (snapshot.Cpu.State, snapshot.Cpu.Value, snapshot.Cpu.Detail), (snapshot.Memory.State, snapshot.Memory.Value, snapshot.Memory.Detail), (snapshot.Windows.State, snapshot.Windows.Value, snapshot.Windows.Detail) })
        {
            Assert.Equal(Availability.Unavailable, state);
            Assert.Null(value);
            Assert.False(string.IsNullOrWhiteSpace(detail));
        }
        Assert.NotEmpty(snapshot.Volumes.Value!);
        Assert.All(snapshot.Volumes.Value!, x => Assert.True(x.State == Availability.Available ? x.TotalBytes > 0 : x.Detail is not null));
        // Without a forced refresh, a fresh snapshot is returned as the same instance; forcing a
        // refresh builds a new one.
        Assert.Same(snapshot, await collector.CollectAsync(CancellationToken.None));
        Assert.NotSame(snapshot, await collector.CollectAsync(CancellationToken.None, true));
    }

    [Fact]
    public void Selected_browser_profiles_get_the_cache_path_the_cleaner_recognises()
    {
        // The temporary tree is deleted in the finally block even when an assertion fails.
        var root = Directory.CreateTempSubdirectory("fenlatra-browser-").FullName;
        try
        {
            var data = Path.Combine(root, "User Data");
            // Each profile folder gets a Preferences file and the data folder a Local State file,
            // which is the layout this test uses for a user-data folder.
            foreach (var name in new[] { "Default", "Guest Profile" }) { Directory.CreateDirectory(Path.Combine(data, name)); File.WriteAllText(Path.Combine(data, name, "Preferences"), "{}"); }
            File.WriteAllText(Path.Combine(data, "Local State"), "{}");
            var chrome = BrowserDiscovery.RegisterSelectedProfile("Chrome", Path.Combine(data, "Default"));
            Assert.Equal(Path.Combine(data, "Default", "Cache", "Cache_Data"), chrome.CachePath);
            Assert.True(BrowserGuidance.IsGuidableProfile(chrome));
            // A guest profile is registered but is not guidable.
            Assert.False(BrowserGuidance.IsGuidableProfile(BrowserDiscovery.RegisterSelectedProfile("Edge", Path.Combine(data, "Guest Profile"))));
            var firefox = Directory.CreateDirectory(Path.Combine(root, "abcd.default")).FullName;
            File.WriteAllText(Path.Combine(firefox, "prefs.js"), "");
            var profile = BrowserDiscovery.RegisterSelectedProfile("Firefox", firefox);
            // This profile layout uses cache2\entries instead of Cache\Cache_Data.
            Assert.Equal(Path.Combine(firefox, "cache2", "entries"), profile.CachePath);
            Assert.True(BrowserGuidance.IsGuidableProfile(profile));
            // A folder that is not the profile itself is refused.
            Assert.Throws<InvalidOperationException>(() => BrowserDiscovery.RegisterSelectedProfile("Chrome", data));
        }
        finally { Directory.Delete(root, true); }
    }
}
