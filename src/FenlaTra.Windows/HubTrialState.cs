namespace FenlaTra.Windows;

/// <summary>
/// The trial state that the service returns under "trial" (snake_case JSON), also rebuilt from the
/// local session record for display.
/// </summary>
public sealed record HubTrialState(string State, Guid? SessionId, string? ManifestSha256, int Items, int Deleted, long DeletedBytes, int Remaining, string Detail);
/// <summary>
/// One trial call: the operation, this PC's fingerprint and secret, and the session's counts and
/// digests. No path, hostname or raw manifest is sent.
/// </summary>
public sealed record HubTrialRequest(string Op, string Fingerprint, string Secret, Guid? SessionId, string Manifest, string Nonce, int Items, int Deleted, long DeletedBytes, string DeletedDigest, bool Finished);
