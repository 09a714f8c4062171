/*
 * Records one health check result as source, state and detail text.
 */
namespace FenlaTra.Core;
public sealed record HealthFinding(string Source, string State, string Detail);
