namespace FenlaTra.Core;

/// <summary>Sécurité relative de chaque action proposée.</summary>
public enum InterventionRisk
{
    /// <summary>Opération sans perte connue, réversible ou nulle.</summary>
    Low,
    /// <summary>Action basse nécessitant encore une sélection utilisateur explicite.</summary>
    UserSelectionRequired,
    Sensitive,
    Refused,
}

/// <summary>Cycle de vie d’une décision d’intervention.</summary>
public enum InterventionState
{
    Proposed,
    AwaitingConfirmation,
    RevalidationRequired,
    Completed,
    /// <summary>
    /// Partial stays apart from Completed and Failed, so mixed outcomes are never reported as
    /// either.
    /// </summary>
    Partial,
    Failed,
}

/// <summary>Jalon non persistant permettant de suivre une session d’intervention.</summary>
public enum ActivityKind
{
    /// <summary>
    /// Not persisted, so nothing outside the session can rely on these milestones.
    /// </summary>
    Started,
    Activity,
    Count,
    Completed,
    Skipped,
}
