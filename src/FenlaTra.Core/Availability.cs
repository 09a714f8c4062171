namespace FenlaTra.Core;

/// <summary>
/// État commun des mesures : un échec partiel reste distinct d’une annulation volontaire et d’une donnée périmée.
/// </summary>
public enum Availability
{
    /// <summary>Mesure complète et disponible.</summary>
    Available,
    /// <summary>Mesure utilisable mais incomplète.</summary>
    Partial,
    /// <summary>Mesure indisponible.</summary>
    Unavailable,
    /// <summary>Mesure datée mais expirée.</summary>
    Stale
}
