/*
 * Positional records with value equality that hold a timestamped batch of startup links, per-batch
 * counts with detail strings, and an undo entry keeping an original link.
 */
using System;
using System.Collections.Generic;

namespace FenlaTra.Windows;

public sealed record StartupLinkPlan(
    Guid Id,
    DateTimeOffset At,
    IReadOnlyList<StartupLink> Links);

public sealed record StartupLinkOutcome(
    Guid Id,
    int Changed,
    int Failed,
    int Ignored,
    IReadOnlyList<string> Details);

public sealed record StartupUndo(
    string Id,
    StartupLink Original,
    string Backup,
    string Hash);
