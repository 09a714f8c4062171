namespace FenlaTra.Core;

/// <summary>One local volume's hardware attribution: its model, connection and medium.</summary>
/// <param name="Root">The local volume root, e.g. "C:\\".</param>
public sealed record HardwareDisk(string Root, string Model, string Connection, string Medium);
