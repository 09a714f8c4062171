/*
 * Immutable record describing one update package offer, with its versions, channel, ids, byte
 * size, Sha256 text and signature status; Proof defaults to null.
 */
namespace FenlaTra.Windows;

public sealed record ShieldUpdateManifest(
    string Product,
    string Version,
    string CurrentVersion,
    string Channel,
    Guid CheckId,
    Guid PackageId,
    long Bytes,
    string Sha256,
    string SignatureStatus,
    bool Available,
    string Notes,
    VerifiedUpdate? Proof = null);
