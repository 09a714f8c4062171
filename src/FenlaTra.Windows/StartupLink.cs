/*
 * Record of a startup entry: id, path, name, file stamp, SHA-256 hash and size.
 */
namespace FenlaTra.Windows;

public sealed record StartupLink(string Id, string Path, string Name,
    FenlaTra.Core.FileStamp Identity, string Sha256, long Bytes);
