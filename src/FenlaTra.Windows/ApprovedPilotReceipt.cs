/*
 * Carries a pilot status, a summary text and cleaner history entries.
 */
using FenlaTra.Core;

namespace FenlaTra.Windows;
public sealed record ApprovedPilotReceipt(string Status, string Summary, IReadOnlyList<CleanerHistoryEntry> Entries);
