using FenlaTra.Core;
namespace FenlaTra.Windows;

/// <summary>
/// One Recycle Bin entry read through the Shell: its shell path, display name, original folder and
/// the identity stamped at read time.
/// </summary>
public sealed record RecycleTarget(string Id, string ShellPath, string Name, string OriginalFolder, FileStamp Identity);
/// <summary>
/// The exact entries chosen from the latest read; only the instance from the latest Prepare runs.
/// </summary>
public sealed record RecycleSelection(Guid Id, DateTimeOffset At, IReadOnlyList<RecycleTarget> Items);
