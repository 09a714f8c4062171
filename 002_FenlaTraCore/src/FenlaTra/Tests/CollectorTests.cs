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
        Assert.True(Assert.Single(snapshot.Processes, x => x.Id == Environment.ProcessId).WorkingSetBytes > 0);
        // A process without a CPU value is counted and never reported as fully available.
        var unmeasured = snapshot.Processes.Where(x => x.CpuPercent is null).ToList();
        Assert.Equal(unmeasured.Count, snapshot.CpuUnavailableCount);
        Assert.All(unmeasured, x => Assert.NotEqual(Availability.Available, x.State));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => collector.ReadProcessesAsync(new CancellationToken(true)));
        // No registry or Startup folder here: every source fails, so the read is unavailable with its reasons.
        var startup = await collector.ReadStartupAsync(CancellationToken.None);
        Assert.Equal(Availability.Unavailable, startup.State);
        Assert.Null(startup.Value);
        Assert.Contains("HKLM Run", startup.Detail);
    }

    [Fact]
    public void App_cost_has_cpu_only_from_the_second_sample()
    {
        var collector = new AppCostCollector();
        var first = collector.Sample();
        Assert.Null(first.Value!.CpuPercent);
        Assert.Null(first.Value.IntervalSeconds);
        Assert.True(first.Value.WorkingSetBytes > 0 && first.Value.PrivateBytes > 0);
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
        Assert.Same(snapshot, await collector.CollectAsync(CancellationToken.None));
        Assert.NotSame(snapshot, await collector.CollectAsync(CancellationToken.None, true));
    }
}
