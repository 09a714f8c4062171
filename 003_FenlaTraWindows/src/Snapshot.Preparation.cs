using System;
using System.Collections.Generic;
using FenlaTra.Core;
namespace FenlaTra.Windows;

/// <summary>
/// Each set-aside copy keeps its original and review-folder paths, plus its recorded identity and
/// hash.
/// </summary>
public sealed record StorageReviewedCopy(string Original, string Review, FileStamp Identity, string Sha256);
public sealed record StoragePreparedCopy(int Schema, Guid Id, string Root, string ReviewRoot, StorageCopyProposal Copy, string Target);
public sealed record StorageReviewReceipt(Guid Id, string Root, string ReviewRoot, IReadOnlyList<StorageReviewedCopy> Copies);
/// <summary>
/// Moved, restored and failed files are counted separately, with details alongside.
/// </summary>
public sealed record StorageReviewOutcome(Guid Id, int Moved, int Restored, int Failed, IReadOnlyList<string> Details);
