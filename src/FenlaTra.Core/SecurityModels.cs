/*
 * Turns a security snapshot into one French summary sentence and maps antivirus states and
 * nullable booleans to fixed French labels. The summary checks checks in a fixed order: freshness
 * first, then availability and the health query result, then whether any provider exists, and only
 * then the reported health.
 */
namespace FenlaTra.Core;

/// <summary>Snapshot lisible par réflexion sans API d’écriture.</summary>
public sealed record SecuritySnapshot(
    Measurement<IReadOnlyList<AntivirusProvider>> Providers,
    SecurityHealth Health,
    int? HealthHResult,
    DateTimeOffset CompletedAt)
{
    /// <summary>
    /// A null HealthHResult also yields "non confirmé", because null != 0 is true. Example:
    /// Available, HResult 0, two providers, Health Poor gives "Protection à vérifier".
    /// </summary>
    public string Summary(DateTimeOffset now) => Providers.EffectiveState(now, TimeSpan.FromSeconds(90)) switch
    {
        Availability.Stale => "Informations de sécurité périmées",
        _ when Providers.State == Availability.Unavailable || HealthHResult != 0 => "État de sécurité non confirmé",
        _ when Providers.Value is not { Count: > 0 } => "Aucun fournisseur détecté",
        _ when Providers.State == Availability.Partial => "État de sécurité partiel",
        _ => Health switch
        {
            SecurityHealth.Good => "État favorable déclaré par Windows",
            SecurityHealth.Poor => "Protection à vérifier",
            SecurityHealth.Snoozed => "Protection temporairement suspendue",
            SecurityHealth.NotMonitored => "Protection non surveillée par Windows",
            _ => "État de sécurité non confirmé"
        }
    };
}

/// <summary>Libellés français stables pour l’interface.</summary>
public static class SecurityLabels
{
    public static string State(AntivirusState state) => state switch
    {
        AntivirusState.On => "Actif", AntivirusState.Off => "Désactivé", AntivirusState.Snoozed => "Suspendu",
        AntivirusState.Expired => "Expiré", _ => "Inconnu"
    };
    /// <summary>
    /// Null maps to "Inconnu", so a missing reading is never shown as "Non".
    /// </summary>
    public static string Boolean(bool? value) => value is null ? "Inconnu" : value.Value ? "Oui" : "Non";
}
