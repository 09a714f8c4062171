/*
 * Records carry the outcome of maintenance work. A ModuleResult gathers a module's state, counts,
 * messages and offered MaintenanceActions. A MaintenanceEvent logs one numbered operation.
 * MaintenanceProgress reports a running step and can attach a result, event or diagnostic
 * snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;

namespace FenlaTra.Core
{
    public sealed record MaintenanceAction(string Id, string Title, string Detail, bool Available, string Risk, string Validation);

    public sealed record ModuleResult(
        string Module,
        ModuleState State,
        DateTimeOffset At,
        int Elements,
        string Unit,
        string Summary,
        IReadOnlyList<string> Results,
        IReadOnlyList<string> Exclusions,
        IReadOnlyList<string> Errors,
        IReadOnlyList<MaintenanceAction> Actions)
    {
        /// <summary>
        /// CountKnown is true unless an initializer sets it, and Seconds is 0 unless one sets it.
        /// </summary>
        public bool CountKnown { get; init; } = true;
        public double Seconds { get; init; }
    }

    public sealed record MaintenanceEvent(
        int Sequence,
        DateTimeOffset At,
        string Module,
        string Operation,
        int Elements,
        string Unit,
        bool CountKnown,
        ActivityKind Kind,
        string Status);

    public sealed record MaintenanceProgress(string Module, string Operation, int Elements, string Unit, int FinishedModules)
    {
        /// <summary>
        /// Confirmed, Event and Diagnostic stay null unless an initializer sets them, so readers
        /// must check them before use.
        /// </summary>
        public ModuleResult Confirmed { get; init; }
        public MaintenanceEvent Event { get; init; }
        public DiagnosticSnapshot Diagnostic { get; init; }
    }
}
