using FenlaTra.Core;
namespace FenlaTra.Windows;

/// <summary>
/// The previewed real actions: files from the cleaner manifest, startup links to disable and undo
/// records to restore. The optional recycle part is attached only after every consent check.
/// </summary>
public sealed record RealMaintenancePlan(Guid Id, CleanerPlan? Cleaner, StartupLinkPlan? Startup, IReadOnlyList<string> Restore, string Detail)
{
    public SelectedRecycleCleaner? RecycleCleaner { get; init; }
    public RecycleSelection? Recycle { get; init; }
}
