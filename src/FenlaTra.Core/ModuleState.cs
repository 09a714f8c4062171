namespace FenlaTra.Core;

/// <summary>Statut d’un module ou d’une mesure comportant un état réellement partiel/annulé.</summary>
public enum ModuleState { Complete, Partial, Unavailable, Canceled, NotStarted }
