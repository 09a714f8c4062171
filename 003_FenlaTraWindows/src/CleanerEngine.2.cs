using FenlaTra.Core;
namespace FenlaTra.Windows;

// SKELETON: to be written for real.
public sealed partial class CleanerEngine
{
    private CleanerScan Scan(IProgress<CleanerProgress>? progress, CancellationToken token) => throw new NotImplementedException();
    private CleanerRun Execute(CleanerConfirmation confirmation, IProgress<int>? progress, CancellationToken token) => throw new NotImplementedException();
}
