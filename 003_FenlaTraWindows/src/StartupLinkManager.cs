using FenlaTra.Core;
namespace FenlaTra.Windows;

// SKELETON: to be written for real.
public sealed class StartupLinkManager
{
    public StartupLinkManager(string directory) => throw new NotImplementedException();
    public IReadOnlyList<StartupLink> Read() => throw new NotImplementedException();
    public IReadOnlyList<StartupUndo> ReadUndo() => throw new NotImplementedException();
    public StartupLinkPlan Prepare(IReadOnlyCollection<string> ids) => throw new NotImplementedException();
    public Task<StartupLinkOutcome> DisableAsync(StartupLinkPlan plan, bool consent, CancellationToken token) => throw new NotImplementedException();
    public Task<StartupLinkOutcome> RestoreAsync(IReadOnlyList<string> undoIds, bool consent, CancellationToken token) => throw new NotImplementedException();
}
