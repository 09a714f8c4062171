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
/// <summary>
/// One duplicate copy proposed for review, beside the copy that is kept; both identities and the
/// shared hash are checked again before anything moves.
/// </summary>
public sealed record StorageCopyProposal(string SelectedPath, string KeptPath, long Bytes, string Sha256, FileStamp SelectedIdentity, FileStamp KeptIdentity);
