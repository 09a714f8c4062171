using FenlaTra.Windows;

namespace FenlaTra.Tests;

public class TrialStatusTests
{
    [Fact]
    public void Trial_status_reads_paid_only_for_a_verified_licence_with_a_confirmation_window()
    {
        var until = DateTimeOffset.UtcNow.AddMinutes(2);
        var verified = new HubLicenseState(true, "ACTIVE", "VALID", Guid.NewGuid(), DateTimeOffset.UtcNow, null);
        var used = new HubTrialState("USED", null, null, 0, 0, 0, 0, "");
        var paid = CleanerTrialStatus.From(used, verified, until);
        Assert.Equal(("PAID", until), (paid.State, paid.ConfirmedUntil));
        // An unverified licence or a missing window falls back to the trial state, or to UNKNOWN.
        var trial = CleanerTrialStatus.From(used, verified with { Verified = false }, until);
        Assert.Equal(("USED", DateTimeOffset.MinValue, HubFreeTrial.Notice("USED")), (trial.State, trial.ConfirmedUntil, trial.Notice));
        Assert.Equal("UNKNOWN", CleanerTrialStatus.From(null, verified, null).State);
        // A trial answer reading PAID is never shown as paid without a verified licence.
        Assert.Equal("UNKNOWN", CleanerTrialStatus.From(used with { State = "PAID" }, null, null).State);
    }
}
