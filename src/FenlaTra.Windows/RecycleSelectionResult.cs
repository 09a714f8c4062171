namespace FenlaTra.Windows;

public sealed record RecycleSelectionResult(
    Guid Id,
    int Deleted,
    int Failed,
    int Skipped,
    long LogicalBytes,
    IReadOnlyList<string> Details)
{
    /// <summary>
    /// Per-target engine results for the batch, alongside the flattened <see cref="Details"/> messages.
    /// </summary>
    public IReadOnlyList<FenlaTra.Core.CleanerItemResult> Results { get; init; } = Array.Empty<FenlaTra.Core.CleanerItemResult>();
}
