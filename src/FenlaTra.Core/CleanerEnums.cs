namespace FenlaTra.Core;

/// <summary>Catégories issues du catalogue de nettoyage.</summary>
public enum CleanerCategory
{
    UserTemp,
    WindowsTemp,
    BrowserCache,
    ApplicationCache,
    Cookies,
    RecycleBin,
    LargeFiles,
    WindowsAdvanced,
    BrowserBackups,
    LegacyWindowsRestore
}

/// <summary>Type de données de navigateur à nettoyer.</summary>
public enum BrowserCleanupKind
{
    Cache,
    Cookies,
    Network
}

/// <summary>
/// Résultat d’une opération de suppression/déplacement vers la corbeille.
/// Le reporting s’appuie jamais sur une estimation préalable, seulement sur le résultat observé.
/// </summary>
public enum CleanOutcome
{
    /// <summary>
    /// Set only from the observed result, never from a prior estimate.
    /// </summary>
    Deleted,
    Skipped,
    Failed,
    Canceled,
    /// <summary>
    /// Kept apart from Failed and Canceled so that these three cases report differently.
    /// </summary>
    Refused,
    NotFound,
    Changed
}
