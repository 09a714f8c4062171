namespace FenlaTra.Core;

/// <summary>Contrat fin du collecteur de matériel.</summary>
public interface IHardwareReader
{
    Task<HardwareInfo> ReadAsync(CancellationToken token);
}

/// <summary>Surface asynchrone et annulable des collectes de processus/démarrage.</summary>
public interface IPerformanceCollector
{
    /// <summary>
    /// Separate calls, so each Measurement carries its own availability and one can fail alone.
    /// </summary>
    Task<Measurement<ProcessSnapshot>> ReadProcessesAsync(CancellationToken token);
    Task<Measurement<IReadOnlyList<StartupEntry>>> ReadStartupAsync(CancellationToken token);
}

/// <summary>Collecte le coût de l’application.</summary>
public interface IAppCostCollector
{
    /// <summary>
    /// Synchronous and takes no token, unlike the other collectors.
    /// </summary>
    Measurement<AppCostData> Sample();
}
