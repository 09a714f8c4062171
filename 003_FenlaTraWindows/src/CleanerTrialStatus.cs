using FenlaTra.Core;
namespace FenlaTra.Windows;

// SKELETON: to be written for real.
public sealed record CleanerTrialStatus(string State, DateTimeOffset ConfirmedUntil, string Notice)
{
    public static CleanerTrialStatus Unknown => throw new NotImplementedException();
    public static Task<CleanerTrialStatus> RefreshAsync(CancellationToken token) => throw new NotImplementedException();
    public static CleanerTrialStatus From(HubTrialState? trial, HubLicenseState? license, DateTimeOffset? confirmedUntil) => throw new NotImplementedException();
}
