/*
 * Immutable record of one license check result; Contract and HubResponded default to null and
 * false when callers omit them.
 */
using System.Text.Json;

namespace FenlaTra.Windows;

public sealed record HubLicenseState(
    bool Verified,
    string Status,
    string Reason,
    Guid? ActivationUuid,
    DateTimeOffset At,
    DateTimeOffset? Expires,
    HubLicenseContract? Contract = null,
    bool HubResponded = false);
