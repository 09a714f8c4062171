using FenlaTra.Core;
namespace FenlaTra.Windows;

/// <summary>
/// Display state of the cleaner offer. PAID holds only until ConfirmedUntil, the end of the
/// two-minute freshness window of the licence check; every other state carries MinValue.
/// </summary>
public sealed record CleanerTrialStatus(string State, DateTimeOffset ConfirmedUntil, string Notice)
{
    public static CleanerTrialStatus Unknown => new("UNKNOWN", DateTimeOffset.MinValue, HubFreeTrial.Notice("UNKNOWN"));

    /// <summary>
    /// A stored licence is verified with the hub; without a fresh verification the trial state is
    /// asked instead. Hub failures surface as exceptions, which the caller turns into Unknown.
    /// </summary>
    public static async Task<CleanerTrialStatus> RefreshAsync(CancellationToken token)
    {
        var vault = new HubLicenseVault(Path.Combine(ShieldStorageLocations.DataRoot, "hub"));
        if (vault.Load() is not null)
        {
            using var client = new HubClient();
            var session = new HubLicenseSession(client, vault);
            var license = await session.VerifyStoredAsync(token);
            // The window also ends at the licence's own expiry, as HasFreshVerification does.
            var until = license.At + TimeSpan.FromMinutes(2);
            if (session.HasFreshVerification) return From(null, license, license.Expires < until ? license.Expires : until);
        }
        return From(await HubFreeTrial.RefreshAsync(token), null, null);
    }

    public static CleanerTrialStatus From(HubTrialState? trial, HubLicenseState? license, DateTimeOffset? confirmedUntil)
    {
        // PAID needs both a verified licence and the end of its confirmation window; a trial state
        // never shows as PAID.
        if (license is { Verified: true } && confirmedUntil is { } until)
            return new("PAID", until, HubFreeTrial.Notice("PAID"));
        return trial is null || trial.State == "PAID" ? Unknown : new(trial.State, DateTimeOffset.MinValue, HubFreeTrial.Notice(trial.State));
    }
}
