using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace FenlaTra.Core;

/// <summary>
/// Deleted bytes and observed free-space change are kept apart and may differ; the observed value
/// may be null.
/// </summary>
public sealed record CleanerRun(Guid Id,Guid PlanId,DateTimeOffset At,IReadOnlyList<CleanerItemResult> Results,double Seconds,long DeletedLogicalBytes,long? ObservedFreeSpaceChange,string Status,string Detail);
public sealed record CleanerHistoryEntry(DateTimeOffset At,string Kind,string Path,string Outcome,string Detail);
/// <summary>
/// Used for both the largest files and folders lists; Directory tells them apart.
/// </summary>
public sealed record LargeSpaceItem(string Path,long Bytes,bool Directory);
/// <summary>
/// Types and Duplicates default to empty arrays rather than null, so readers can enumerate them on
/// a report built without setting them.
/// </summary>
public sealed record LargeSpaceReport(DateTimeOffset At,string Root,int Files,long Bytes,IReadOnlyList<LargeSpaceItem> LargestFiles,IReadOnlyList<LargeSpaceItem> LargestFolders,int Inaccessible,bool Complete,double Seconds,string Detail)
{
    /// <summary>Per-extension file totals for the scanned location.</summary>
    public IReadOnlyList<FileTypeTotal> Types { get; init; } = Array.Empty<FileTypeTotal>();
    /// <summary>Duplicate-file groups.</summary>
    public IReadOnlyList<DuplicateGroup> Duplicates { get; init; } = Array.Empty<DuplicateGroup>();
    /// <summary>True when the duplicate check finished completely.</summary>
    public bool DuplicateCheckComplete { get; init; }
    /// <summary>Total file bytes read while confirming duplicates.</summary>
    public long ContentBytesRead { get; init; }
}
public sealed record FileTypeTotal(string Extension,int Files,long Bytes);
/// <summary>
/// Copies sharing one SHA-256 and one length; each copy keeps the identity it had when hashed.
/// </summary>
public sealed record DuplicateGroup(string Sha256,long BytesPerCopy,IReadOnlyList<DuplicateCopy> Copies);
public sealed record DuplicateCopy(string Path,long Bytes,FileStamp Identity);
