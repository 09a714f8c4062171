namespace FenlaTra.Core;

/// <summary>États exposés volontairement simplifie depuis les valeurs Windows Security Center.</summary>
public enum AntivirusState
{
    On,
    Off,
    Snoozed,
    Expired,
    /// <summary>
    /// Labels and summaries turn this into "Inconnu" or unconfirmed.
    /// </summary>
    Unknown
}

/// <summary>Santé globale exposée par Windows Security Center sans forger d’état optimiste.</summary>
public enum SecurityHealth
{
    Good,
    NotMonitored,
    Poor,
    Snoozed,
    /// <summary>
    /// Summary falls back to the unconfirmed text here.
    /// </summary>
    Unknown
}
