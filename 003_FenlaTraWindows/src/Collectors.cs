using FenlaTra.Core;
namespace FenlaTra.Windows;

// SKELETON: to be written for real.
public sealed class WindowsCollector : IDiagnosticCollector
{
    public Task<DiagnosticSnapshot> CollectAsync(CancellationToken cancellationToken, bool forceRefresh = false) => throw new NotImplementedException();
}
public sealed class PerformanceCollector : IPerformanceCollector
{
    public Task<Measurement<ProcessSnapshot>> ReadProcessesAsync(CancellationToken token) => throw new NotImplementedException();
    public Task<Measurement<IReadOnlyList<StartupEntry>>> ReadStartupAsync(CancellationToken token) => throw new NotImplementedException();
}
public sealed class AppCostCollector : IAppCostCollector
{
    public Measurement<AppCostData> Sample() => throw new NotImplementedException();
}
public sealed class MaintenanceHardwareReader : IHardwareReader
{
    public Task<HardwareInfo> ReadAsync(CancellationToken token) => throw new NotImplementedException();
}
public sealed class WindowsSecurityAdapter : IReadOnlySecurityAdapter
{
    public WindowsSecurityAdapter(string dataDirectory) => throw new NotImplementedException();
    public Task<SecuritySnapshot> ReadAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
}
