/*
 * Tracks the license check state for a hub client: before each verify or activate call, State
 * becomes a pending placeholder, and then it takes the client's result. Stored verification reads
 * its key from the vault, and activation saves the key to the vault only after a verified result.
 * A verification counts as fresh for two minutes, and only if its expiry has not passed.
 */
namespace FenlaTra.Windows;

public sealed class HubLicenseSession
{
    private readonly HubClient client;
    private readonly HubLicenseVault vault;

    public HubLicenseSession(HubClient client, HubLicenseVault vault)
    {
        this.client = client;
        this.vault = vault;
        State = new HubLicenseState(false, "UNVERIFIED", "NOT_CHECKED", null, DateTimeOffset.UtcNow, null, null, false);
    }

    public HubLicenseState State { get; private set; }

    /// <summary>
    /// Fresh means verified, stamped no later than now, at most two minutes old, and not expired;
    /// for example, a check stamped 10:00:00 is stale at 10:02:01.
    /// </summary>
    public bool HasFreshVerification =>
        State.Verified && State.At <= DateTimeOffset.UtcNow &&
        DateTimeOffset.UtcNow - State.At <= TimeSpan.FromMinutes(2) &&
        (State.Expires is null || State.Expires > DateTimeOffset.UtcNow);
    public bool NativeMaintenanceAvailable => HasFreshVerification;
    public bool HasStoredKey => vault.Load() != null;

    public async Task<HubLicenseState> VerifyStoredAsync(CancellationToken token)
    {
        State = new HubLicenseState(false, "UNVERIFIED", "CHECK_PENDING", null, DateTimeOffset.UtcNow, null, null, false);
        var key = vault.Load();
        if (key == null)
            return State = new HubLicenseState(
                false, "UNVERIFIED", "NO_STORED_LICENSE", null, DateTimeOffset.UtcNow, null, null, false);
        return State = await client.VerifyAsync(key, vault.Fingerprint(), token);
    }

    public async Task<HubLicenseState> ActivateAsync(string key, CancellationToken token)
    {
        State = new HubLicenseState(false, "UNVERIFIED", "CHECK_PENDING", null, DateTimeOffset.UtcNow, null, null, false);
        State = await client.ActivateAsync(key, vault.Fingerprint(), token);
        // An unverified activation leaves the vault as it was, so any key stored earlier is kept.
        if (State.Verified) vault.Save(key);
        return State;
    }
}
