/*
 * Immutable records for cleaner data: a file identity and metadata snapshot, an item that embeds
 * that snapshot with its deletion verdict, per-category counts, and a progress report.
 */
namespace FenlaTra.Core;

/// <summary>
/// Record equality compares every field, so two stamps match only when path, volume, both file-id
/// halves, times, sizes, attributes and link count all agree.
/// </summary>
public sealed record FileStamp(
    string CanonicalPath,
    ulong Volume,
    ulong FileIdLow,
    ulong FileIdHigh,
    long Creation,
    long Modified,
    long Changed,
    long Length,
    long Allocated,
    uint Attributes,
    uint Links);

/// <summary>
/// Bytes and Modified are nullable, so they may be absent while Stamp is still required.
/// </summary>
public sealed record CleanerItem(
    Guid Id,
    CleanerCategory Category,
    string Profile,
    string Path,
    long? Bytes,
    DateTimeOffset? Modified,
    bool CanDelete,
    string Reason,
    FileStamp Stamp);

public sealed record CleanerCategoryResult(
    CleanerCategory Category,
    string Name,
    string Location,
    string Risk,
    string Status,
    int Examined,
    int Eligible,
    long EligibleBytes,
    long? ObservedBytes,
    int Excluded,
    int Inaccessible,
    string Detail);

/// <summary>
/// Carries a running count, a byte total and an activity text.
/// </summary>
public sealed record CleanerProgress(int Examined, long MetadataBytes, string Activity);
