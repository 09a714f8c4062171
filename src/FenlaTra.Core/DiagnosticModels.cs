namespace FenlaTra.Core;

/// <summary>Contrat de lecture seule de l’état de sécurité.</summary>
public interface IReadOnlySecurityAdapter
{
    Task<SecuritySnapshot> ReadAsync(CancellationToken cancellationToken);
}

/// <summary>Point d’entrée du diagnostic consolidé protégé contre les doublons.</summary>
public interface IDiagnosticCollector
{
    /// <summary>
    /// Leaving forceRefresh false lets the collector avoid repeating a collection.
    /// </summary>
    Task<DiagnosticSnapshot> CollectAsync(CancellationToken cancellationToken, bool forceRefresh = false);
}

/// <summary>Moteur d’explication future : jamais de commande ni de nettoyage.</summary>
public interface IRecommendationEngine
{
    /// <summary>
    /// Returns text only and exposes no way to act on the snapshot.
    /// </summary>
    IReadOnlyList<string> Explain(DiagnosticSnapshot snapshot);
}
