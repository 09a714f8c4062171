/*
 * Reads Windows system state through P/Invoke, WMI, the registry and System.Diagnostics, and wraps
 * each reading in a Measurement that carries its own availability, source label and failure text.
 * WindowsRead holds the shared pieces: Guard and the local catch blocks turn an exception into a
 * Missing measurement but let cancellation through, Check turns a false Win32 return into an
 * exception carrying the last error, and Query runs WQL with a 15 s timeout. WindowsCollector
 * caches a whole snapshot behind a semaphore. PerformanceCollector samples processes twice about a
 * second apart and lists startup declarations. AppCostCollector keeps the previous sample of its
 * own process between calls, while the hardware and security readers query WMI and the registry
 * once per call.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using FenlaTra.Core;
using Microsoft.Win32;
namespace FenlaTra.Windows;

/// <summary>
/// Static helpers shared by every reader below, so failure text and error handling look the same
/// across sources.
/// </summary>
internal static class WindowsRead
{
    // Any failure, a missing DLL or entry point included, marks only its own source unavailable;
    // cancellation still propagates.
    public static Measurement<T> Guard<T>(string source, Func<Measurement<T>> read) where T : class
    {
        // The when filter lets OperationCanceledException and its subclasses escape, so a
        // cancelled collection is never reported as a missing source.
        try { return read(); }
        catch (Exception exception) when (exception is not OperationCanceledException) { return Measurement<T>.Missing(source, Failure(exception)); }
    }
    /// <summary>
    /// Keeps the exception type name as well as its message; a Win32Exception raised by Check, for
    /// example, reads as "Lecture impossible (Win32Exception) : " followed by the system message.
    /// </summary>
    public static string Failure(Exception exception) => $"Lecture impossible ({exception.GetType().Name}) : {exception.Message}";
    /// <summary>
    /// Must be called directly on the P/Invoke result, because GetLastPInvokeError returns the
    /// error saved through SetLastError = true on the import, and a later P/Invoke call could
    /// overwrite it.
    /// </summary>
    public static void Check(bool succeeded) { if (!succeeded) throw new Win32Exception(Marshal.GetLastPInvokeError()); }
    /// <summary>
    /// Results are copied into a list so callers can still enumerate them after the searcher and
    /// the collection are disposed on return; a query that runs past the 15 s timeout throws, and
    /// callers catch that as a failed source.
    /// </summary>
    public static List<ManagementBaseObject> Query(string scope, string wql)
    {
        using var searcher = new ManagementObjectSearcher(scope, wql, new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(15) });
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>().ToList();
    }
}

/// <summary>CPU, mémoire, volumes fixes et identification Windows ; chaque source porte son propre état.</summary>
public sealed class WindowsCollector : IDiagnosticCollector
{
    /// <summary>
    /// Each label is stored with its measurement as provenance; the CPU label matches the 500 ms
    /// delay used in ReadCpuAsync.
    /// </summary>
    private const string CpuSource = "GetSystemTimes · échantillon 500 ms", MemorySource = "GlobalMemoryStatusEx · GetPerformanceInfo",
        VolumeSource = "DriveInfo · volumes fixes", WindowsSource = @"Registre HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    /// <summary>
    /// Single-slot semaphore: only one CollectAsync runs at a time, so last and lastAt are never
    /// read and written concurrently.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private DiagnosticSnapshot? last;
    /// <summary>
    /// A Stopwatch timestamp rather than a wall-clock time, so the 2 s reuse window is not affected
    /// by clock changes; it is set only after a collection completes.
    /// </summary>
    private long lastAt;

    public async Task<DiagnosticSnapshot> CollectAsync(CancellationToken cancellationToken, bool forceRefresh = false)
    {
        // Collections never overlap: an unforced call waits for the one in flight and reuses any
        // snapshot finished under 2 s ago; a forced call always collects anew.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Example: an unforced call 1.2 s after the last collection finished returns that same
            // snapshot object without touching Windows; at 2 s or later it collects again.
            if (!forceRefresh && last is not null && Stopwatch.GetElapsedTime(lastAt) < TimeSpan.FromSeconds(2)) return last;
            // Volumes are re-read every 15 s unless forced; a failed reading is always retried.
            var volumes = !forceRefresh && last?.Volumes is { State: Availability.Available } known
                && DateTimeOffset.UtcNow - known.MeasuredAt < TimeSpan.FromSeconds(15) ? known : null;
            // CPU sampling starts first and spends most of its 500 ms in Task.Delay, so the
            // memory, volume and registry reads below overlap with it instead of adding to it.
            var cpu = ReadCpuAsync(cancellationToken);
            // The three reads run one after another on a single pool task, and each is guarded, so
            // one failure doesn't stop the others; a reused volume measurement keeps its own
            // MeasuredAt, so its 15 s age counts from the actual read.
            var others = Task.Run(() => (Memory: ReadMemory(), Volumes: volumes ?? ReadVolumes(cancellationToken), Windows: ReadWindows()), cancellationToken);
            await Task.WhenAll(cpu, others);
            var (memory, disks, windows) = await others;
            // last is replaced only by a complete snapshot; a cancelled collection throws before
            // this point and leaves the previous snapshot for the next call.
            last = new DiagnosticSnapshot(await cpu, memory, disks, windows);
            lastAt = Stopwatch.GetTimestamp();
            return last;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Computes system-wide CPU use from two GetSystemTimes readings taken 500 ms apart; because
    /// those times are summed over all logical processors, the percentage covers the whole machine.
    /// </summary>
    private static async Task<Measurement<CpuData>> ReadCpuAsync(CancellationToken token)
    {
        try
        {
            var (idle, total) = SystemTimes();
            var watch = Stopwatch.StartNew();
            await Task.Delay(500, token);
            var (idleAfter, totalAfter) = SystemTimes();
            // The delta is in 100 ns units summed over processors; a zero or negative delta would
            // divide by zero or give a meaningless ratio, so it yields Missing instead.
            var elapsed = totalAfter - total;
            if (elapsed <= 0) return Measurement<CpuData>.Missing(CpuSource, "Aucun temps processeur écoulé pendant l'échantillon.");
            // Example: total rises by 40,000,000 and idle by 30,000,000, so busy time is
            // 10,000,000 and usage is 100 × 10,000,000 / 40,000,000 = 25 %; Clamp keeps the result
            // within 0 to 100.
            var used = Math.Clamp(100.0 * (elapsed - (idleAfter - idle)) / elapsed, 0, 100);
            // The duration reported is the measured wall time of the sample, which can exceed 500
            // ms when the delay resumes late.
            return new(new CpuData(used, Environment.ProcessorCount, watch.Elapsed.TotalMilliseconds), Availability.Available, DateTimeOffset.UtcNow, CpuSource);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return Measurement<CpuData>.Missing(CpuSource, WindowsRead.Failure(exception));
        }
    }

    // Kernel time includes idle time, so busy time is kernel + user - idle.
    private static (long Idle, long Total) SystemTimes()
    {
        WindowsRead.Check(GetSystemTimes(out var idle, out var kernel, out var user));
        return (idle, kernel + user);
    }

    /// <summary>
    /// Physical memory is required, while the commit and cache figures are optional: a
    /// GetPerformanceInfo failure downgrades the result to Partial but keeps total and used RAM,
    /// and a GlobalMemoryStatusEx failure throws out to Guard so the whole source is Missing.
    /// </summary>
    private static Measurement<MemoryData> ReadMemory() => WindowsRead.Guard<MemoryData>(MemorySource, () =>
    {
        // GlobalMemoryStatusEx requires Length to hold the structure size before the call.
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        WindowsRead.Check(GlobalMemoryStatusEx(ref status));
        // Used RAM is total minus available; 16 GiB total with 6 GiB available, for example, gives
        // 10 GiB used.
        var memory = new MemoryData(status.TotalPhys, status.TotalPhys - status.AvailPhys);
        try
        {
            WindowsRead.Check(GetPerformanceInfo(out var info, (uint)Marshal.SizeOf<PerformanceInformation>()));
            ulong page = info.PageSize;
            // The performance counts are in pages, so multiplying by PageSize gives bytes; for
            // example, 2,000,000 pages × 4096 = 8,192,000,000 bytes, computed in ulong.
            memory = memory with { CommitTotalBytes = info.CommitTotal * page, CommitLimitBytes = info.CommitLimit * page, SystemCacheBytes = info.SystemCache * page };
            return new(memory, Availability.Available, DateTimeOffset.UtcNow, MemorySource);
        }
        catch (Exception exception)
        {
            return new(memory, Availability.Partial, DateTimeOffset.UtcNow, MemorySource, "Engagement et cache système indisponibles · " + WindowsRead.Failure(exception));
        }
    });

    /// <summary>
    /// Lists only fixed drives. A drive that is not ready or throws becomes its own Unavailable
    /// entry with zero sizes instead of failing the list, and the overall state follows how many
    /// entries are unavailable.
    /// </summary>
    private static Measurement<IReadOnlyList<VolumeData>> ReadVolumes(CancellationToken token) => WindowsRead.Guard<IReadOnlyList<VolumeData>>(VolumeSource, () =>
    {
        var volumes = new List<VolumeData>();
        foreach (var drive in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed))
        {
            // Checked between drives, so a cancelled collection stops before it reads any further
            // drive.
            token.ThrowIfCancellationRequested();
            try
            {
                // IsReady, VolumeLabel and the sizes are each queried when accessed, so any of
                // them can throw and land in the catch below.
                volumes.Add(drive.IsReady
                    ? new(drive.Name, drive.VolumeLabel, drive.TotalSize, drive.TotalFreeSpace, Availability.Available)
                    : new(drive.Name, "", 0, 0, Availability.Unavailable, "Volume non prêt ; capacité non affichée."));
            }
            catch (Exception exception) { volumes.Add(new(drive.Name, "", 0, 0, Availability.Unavailable, WindowsRead.Failure(exception))); }
        }
        // Finding no fixed drive at all is reported as Missing rather than as an empty Available
        // list.
        if (volumes.Count == 0) return Measurement<IReadOnlyList<VolumeData>>.Missing(VolumeSource, "Aucun volume fixe détecté.");
        var failed = volumes.Count(x => x.State != Availability.Available);
        // Example: three drives with one unreadable gives Partial; two of two unreadable gives
        // Unavailable, and the result still carries both entries.
        var state = failed == 0 ? Availability.Available : failed < volumes.Count ? Availability.Partial : Availability.Unavailable;
        return new(volumes, state, DateTimeOffset.UtcNow, VolumeSource, failed == 0 ? null : $"{failed} volume(s) illisible(s) sur {volumes.Count} ; aucune capacité supposée.");
    });

    /// <summary>
    /// Opens the 64-bit registry view so the same key is read whether the process is 32- or 64-bit;
    /// ProductName is required, while the processor model is optional and only downgrades the
    /// result to Partial.
    /// </summary>
    private static Measurement<WindowsData> ReadWindows() => WindowsRead.Guard<WindowsData>(WindowsSource, () =>
    {
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion") ?? throw new IOException("Clé CurrentVersion absente.");
        var name = key.GetValue("ProductName") as string ?? throw new IOException("ProductName absent.");
        var build = key.GetValue("CurrentBuild") as string;
        // Windows 11 still reports "Windows 10" in ProductName; its builds start at 22000.
        if (int.TryParse(build, out var number) && number >= 22000) name = name.Replace("Windows 10", "Windows 11");
        // DisplayVersion is preferred and ReleaseId is the fallback; when both are missing, the
        // version string begins directly with the build.
        var release = key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string;
        // Example: DisplayVersion 23H2, CurrentBuild 22631 and UBR 4169 give "23H2 · build
        // 22631.4169"; a missing CurrentBuild shows "build ?", and UBR is appended only when
        // GetValue returns it as an int.
        var version = (release is null ? "" : release + " · ") + "build " + (build ?? "?") + (key.GetValue("UBR") is int ubr ? "." + ubr : "");
        string? cpuName = null, detail = null;
        try
        {
            using var processor = hive.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // A blank or whitespace-only ProcessorNameString is treated the same as a missing key,
            // because the ?. chain and the length pattern both end in null.
            cpuName = (processor?.GetValue("ProcessorNameString") as string)?.Trim() is { Length: > 0 } text ? text : null;
            if (cpuName is null) detail = "Modèle de processeur non renseigné par le registre.";
        }
        catch (Exception exception) { detail = "Modèle de processeur · " + WindowsRead.Failure(exception); }
        // The architecture comes from the runtime rather than the registry and is lowercased, for
        // example "x64" or "arm64".
        var windows = new WindowsData(name, version, RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), cpuName);
        return new(windows, detail is null ? Availability.Available : Availability.Partial, DateTimeOffset.UtcNow, WindowsSource, detail);
    });

    /// <summary>
    /// The sequential layout must keep these field widths and this order, because the native call
    /// writes each field by offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus { public uint Length, MemoryLoad; public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual; }
    [StructLayout(LayoutKind.Sequential)]
    private struct PerformanceInformation
    {
        public uint Size;
        /// <summary>
        /// nuint fields are pointer-sized, so both their width and the size passed to
        /// GetPerformanceInfo follow the bitness of the process.
        /// </summary>
        public nuint CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable, SystemCache, KernelTotal, KernelPaged, KernelNonpaged, PageSize;
        public uint HandleCount, ProcessCount, ThreadCount;
    }
    /// <summary>
    /// The three times are FILETIME values, read here as 64-bit counts of 100 ns units so they can
    /// be added and subtracted directly.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    [DllImport("psapi.dll", SetLastError = true)] private static extern bool GetPerformanceInfo(out PerformanceInformation information, uint size);
}

/// <summary>Processus et déclarations de démarrage, en lecture seule.</summary>
public sealed class PerformanceCollector : IPerformanceCollector
{
    private const string ProcessSource = "Process.GetProcesses · deux relevés à 1 s", StartupSource = "Registre Run/RunOnce · dossiers Démarrage";
    /// <summary>
    /// RunRoot is joined with "Run" or "RunOnce", and ApprovedRoot with the StartupApproved subkey
    /// named in the key table.
    /// </summary>
    private const string RunRoot = @"Software\Microsoft\Windows\CurrentVersion\", ApprovedRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    /// <summary>
    /// Enumerates all processes twice about a second apart. For each process, the before and after
    /// start-time identity and processor time go to PerformanceMath.ProcessCpu with the measured
    /// seconds and the processor count, and a null result is recorded as unconfirmed CPU. Working
    /// set and name are read only in the second pass.
    /// </summary>
    public async Task<Measurement<ProcessSnapshot>> ReadProcessesAsync(CancellationToken token)
    {
        try
        {
            // The interval runs from the start of one enumeration to the start of the next, so each
            // process is read at about the same offset in both.
            var watch = Stopwatch.StartNew();
            // Keyed by PID; a process absent from the first pass comes back from GetValueOrDefault
            // as a tuple of two nulls.
            var before = new Dictionary<int, (long? Identity, double? Cpu)>();
            await Task.Run(() => Enumerate(p => before[p.Id] = (Identity(p), CpuMs(p)), token), token);
            // Example: if the first pass took 300 ms, the delay is 700 ms; if it took longer than
            // 1 s, there is no delay and seconds is simply larger.
            var wait = TimeSpan.FromSeconds(1) - watch.Elapsed;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, token);
            // The interval is measured rather than assumed, so the CPU average uses the real
            // elapsed time.
            var seconds = watch.Elapsed.TotalSeconds;
            var processors = Environment.ProcessorCount;
            var processes = new List<ProcessUsage>();
            // Enumerate calls the callback sequentially on one pool thread, so adding to processes
            // needs no lock.
            await Task.Run(() => Enumerate(p =>
            {
                var previous = before.GetValueOrDefault(p.Id);
                var cpu = PerformanceMath.ProcessCpu(previous.Identity, Identity(p), previous.Cpu, CpuMs(p), seconds, processors);
                long? workingSet = null;
                string name;
                // Each property read can throw for a process that cannot be opened or has exited;
                // failures become a null working set or a "PID n" name instead of dropping the
                // process.
                try { workingSet = p.WorkingSet64; } catch (Exception) { }
                try { name = p.ProcessName; } catch (Exception) { name = $"PID {p.Id}"; }
                // The state follows which values are known: both gives Available, only one gives
                // Partial, and neither gives Unavailable.
                var (state, detail) = (workingSet, cpu) switch
                {
                    ({ }, { }) => (Availability.Available, "Lecture disponible"),
                    ({ }, null) => (Availability.Partial, "CPU non confirmé : accès refusé ou processus démarré pendant l'intervalle"),
                    (null, { }) => (Availability.Partial, "Mémoire résidente non lisible"),
                    _ => (Availability.Unavailable, "Processus inaccessible : valeurs inconnues")
                };
                processes.Add(new(p.Id, name, workingSet, cpu, state, detail));
            }, token), token);
            // Example: 250 processes with 40 lacking CPU is still Available; the result is Partial
            // only if all of them lack it, and also when the list is empty, since 0 < 0 is false.
            var missing = processes.Count(x => x.CpuPercent is null);
            // Protected processes always lack a CPU value; only a reading without any CPU value is partial.
            return new(new ProcessSnapshot(processes, processes.Count, missing, seconds), missing < processes.Count ? Availability.Available : Availability.Partial,
                DateTimeOffset.UtcNow, ProcessSource,
                $"CPU moyen sur {seconds:0.0} s, normalisé à {processors} processeurs logiques ; {missing} processus sans CPU confirmé (accès refusé, démarrés ou arrêtés pendant l'intervalle). La RAM résidente inclut des pages partagées.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return Measurement<ProcessSnapshot>.Missing(ProcessSource, WindowsRead.Failure(exception));
        }
    }

    /// <summary>
    /// Every Process from GetProcesses is disposed in finally, including those not yet visited when
    /// the callback throws or cancellation is requested, so a callback must not keep a Process
    /// after it returns.
    /// </summary>
    private static void Enumerate(Action<Process> read, CancellationToken token)
    {
        var all = Process.GetProcesses();
        try { foreach (var process in all) { token.ThrowIfCancellationRequested(); read(process); } }
        finally { foreach (var process in all) process.Dispose(); }
    }
    // The start time tells a reused PID apart from the process first seen under it.
    private static long? Identity(Process process) { try { return process.StartTime.ToUniversalTime().Ticks; } catch (Exception) { return null; } }
    /// <summary>
    /// Returns null when the process cannot be queried, which leaves ProcessCpu without one of its
    /// two CPU times for that process.
    /// </summary>
    private static double? CpuMs(Process process) { try { return process.TotalProcessorTime.TotalMilliseconds; } catch (Exception) { return null; } }

    /// <summary>
    /// Collects Run and RunOnce values from the current user and the 64- and 32-bit machine views,
    /// then the files in the per-user and common Startup folders, tagging each with its activation
    /// state. Each key or folder is a separate source: a failure is recorded by name and the rest
    /// are still read, so the result is Partial on some failures and Missing only when every
    /// attempted source failed.
    /// </summary>
    public Task<Measurement<IReadOnlyList<StartupEntry>>> ReadStartupAsync(CancellationToken token) => Task.Run(() =>
    {
        var entries = new List<StartupEntry>();
        var failed = new List<string>();
        var attempted = 0;
        // Counts each attempt before running it, so attempted and failed stay comparable;
        // cancellation is rethrown rather than counted as a failed source.
        void Source(string origin, Action read)
        {
            token.ThrowIfCancellationRequested();
            attempted++;
            try { read(); }
            catch (Exception exception) when (exception is not OperationCanceledException) { failed.Add($"{origin} ({exception.Message})"); }
        }
        (RegistryHive Hive, RegistryView View, string Key, string? Approved, string Origin)[] keys =
        [
            (RegistryHive.CurrentUser, RegistryView.Default, "Run", "Run", "HKCU Run"),
            (RegistryHive.CurrentUser, RegistryView.Default, "RunOnce", null, "HKCU RunOnce"),
            (RegistryHive.LocalMachine, RegistryView.Registry64, "Run", "Run", "HKLM Run"),
            (RegistryHive.LocalMachine, RegistryView.Registry64, "RunOnce", null, "HKLM RunOnce"),
            (RegistryHive.LocalMachine, RegistryView.Registry32, "Run", "Run32", "HKLM Run (32 bits)")
        ];
        // The 32-bit machine view is skipped on a 32-bit OS, where it is the same key as HKLM Run
        // already read; the current-user keys use the default view.
        foreach (var (hive, view, key, approved, origin) in keys.Where(x => x.View != RegistryView.Registry32 || Environment.Is64BitOperatingSystem))
            Source(origin, () =>
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var run = root.OpenSubKey(RunRoot + key);
                // A missing Run key is not a failure: the source counts as attempted, succeeds and
                // adds no entries.
                if (run is null) return;
                // Activation state is loaded once per key into a lookup, not once per value.
                var activation = Activation(hive, approved);
                // A value with null data becomes an entry with an empty command.
                foreach (var name in run.GetValueNames()) entries.Add(new(name, origin, run.GetValue(name)?.ToString() ?? "", activation(name)));
            });
        foreach (var (folder, hive, origin) in new[] { (Environment.SpecialFolder.Startup, RegistryHive.CurrentUser, "Dossier Démarrage (utilisateur)"), (Environment.SpecialFolder.CommonStartup, RegistryHive.LocalMachine, "Dossier Démarrage (tous les utilisateurs)") })
            Source(origin, () =>
            {
                var path = Environment.GetFolderPath(folder);
                // An empty path means the folder could not be resolved and counts as a failed
                // source, while a resolved folder that doesn't exist simply yields no entries.
                if (path.Length == 0) throw new DirectoryNotFoundException("Dossier Démarrage non résolu.");
                if (!Directory.Exists(path)) return;
                var activation = Activation(hive, "StartupFolder");
                // desktop.ini is skipped; the entry name drops the file extension, but the
                // activation lookup uses the full file name.
                foreach (var file in Directory.EnumerateFiles(path).Where(x => !Path.GetFileName(x).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                    entries.Add(new(Path.GetFileNameWithoutExtension(file), origin, file, activation(Path.GetFileName(file))));
            });
        var detail = failed.Count == 0 ? null : "Sources illisibles : " + string.Join(" ; ", failed);
        // At least six sources are always attempted, so failed.Count equals attempted only when
        // detail has been built, which makes the null-forgiving operator hold.
        if (failed.Count == attempted) return Measurement<IReadOnlyList<StartupEntry>>.Missing(StartupSource, detail!);
        return new Measurement<IReadOnlyList<StartupEntry>>(entries, failed.Count == 0 ? Availability.Available : Availability.Partial, DateTimeOffset.UtcNow, StartupSource, detail);
    }, token);

    // StartupApproved holds one binary value per entry disabled or re-enabled in Windows: an odd
    // first byte means disabled; no value means enabled.
    private static Func<string, string> Activation(RegistryHive hive, string? approved)
    {
        // RunOnce keys pass no StartupApproved subkey, so all of their entries get a fixed
        // one-time label.
        if (approved is null) return _ => "Exécution unique au prochain démarrage";
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = root.OpenSubKey(ApprovedRoot + approved);
            // Names are matched case-insensitively; a value that is not binary is stored as null
            // and therefore reads as enabled.
            var values = (key?.GetValueNames() ?? []).ToDictionary(x => x, x => key!.GetValue(x) as byte[], StringComparer.OrdinalIgnoreCase);
            // Example: a value whose first byte is 0x03 reads as disabled, and one whose first
            // byte is 0x02 reads as enabled.
            return name => values.GetValueOrDefault(name) is { Length: > 0 } value && (value[0] & 1) == 1 ? "Désactivé dans Windows" : "Activé";
        }
        catch (Exception) { return _ => "État d'activation illisible"; }
    }
}

/// <summary>Coût propre de l’application : CPU depuis l’échantillon précédent et mémoire.</summary>
public sealed class AppCostCollector : IAppCostCollector
{
    private const string Source = "Processus courant · Process.GetCurrentProcess";
    /// <summary>
    /// The lock ensures one Sample reads and advances the baseline at a time, so a CPU time is
    /// never paired with another call's timestamp.
    /// </summary>
    private readonly Lock sync = new();
    private double? previousMs;
    private long previousAt;

    /// <summary>
    /// CPU use is the change in this process's total processor time since the previous call,
    /// divided by the elapsed Stopwatch time through PerformanceMath.CpuPercent; the first call has
    /// no baseline and returns Partial with memory figures only.
    /// </summary>
    public Measurement<AppCostData> Sample()
    {
        lock (sync)
        {
            try
            {
                using var self = Process.GetCurrentProcess();
                var cpuMs = self.TotalProcessorTime.TotalMilliseconds;
                var now = Stopwatch.GetTimestamp();
                double? interval = previousMs is null ? null : Stopwatch.GetElapsedTime(previousAt, now).TotalSeconds;
                var processors = Environment.ProcessorCount;
                var cpu = previousMs is { } before ? PerformanceMath.CpuPercent(before, cpuMs, interval!.Value, processors) : null;
                (previousMs, previousAt) = (cpuMs, now);
                // A null cpu once a baseline exists means CpuPercent rejected this interval, and
                // the detail text says so.
                var detail = cpu is not null ? null : interval is null ? "Premier échantillon : CPU mesuré au relevé suivant." : "CPU hors plage sur cet intervalle ; valeur non retenue.";
                return new(new AppCostData(cpu, interval, processors, self.WorkingSet64, self.PrivateMemorySize64),
                    cpu is null ? Availability.Partial : Availability.Available, DateTimeOffset.UtcNow, Source, detail);
            }
            catch (Exception exception) { return Measurement<AppCostData>.Missing(Source, WindowsRead.Failure(exception)); }
        }
    }
}

/// <summary>Cœurs physiques, support de chaque volume local et marqueurs de redémarrage, lus sans élévation.</summary>
public sealed class MaintenanceHardwareReader : IHardwareReader
{
    /// <summary>
    /// Indexed by the BusType number from MSFT_PhysicalDisk; index 0, and any value outside the
    /// array, is reported as "Inconnu".
    /// </summary>
    private static readonly string[] Buses = ["Inconnu", "SCSI", "ATAPI", "ATA", "IEEE 1394", "SSA", "Fibre Channel", "USB", "RAID", "iSCSI", "SAS", "SATA", "SD", "MMC", "Virtuel", "Virtuel (fichier)", "Espaces de stockage", "NVMe", "SCM", "UFS"];

    /// <summary>
    /// Works in three independent steps: physical cores from Win32_Processor, then one disk per
    /// fixed volume from the Storage WMI namespace, then reboot markers. Each step adds one
    /// HealthFinding; a failed step records DONNÉE INDISPONIBLE and the next step still runs.
    /// Cancellation is checked between steps and is never swallowed, and the summary joins the
    /// findings one per line as "source · state · detail".
    /// </summary>
    public Task<HardwareInfo> ReadAsync(CancellationToken token) => Task.Run(() =>
    {
        var findings = new List<HealthFinding>();
        int? cores = null;
        try
        {
            var processors = WindowsRead.Query(@"root\cimv2", "SELECT NumberOfCores FROM Win32_Processor");
            // Cores are summed over all sockets, so two processors with 8 cores each give 16; a
            // sum of zero or less is treated as a failure and leaves cores null.
            var count = processors.Sum(x => Convert.ToInt32(x["NumberOfCores"]));
            if (count <= 0) throw new InvalidDataException("Aucun cœur déclaré par Win32_Processor.");
            cores = count;
            findings.Add(new("Processeur", "CONFIRMÉ", $"{count} cœurs physiques sur {processors.Count} processeur(s) · Win32_Processor."));
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { findings.Add(new("Processeur", "DONNÉE INDISPONIBLE", "Cœurs physiques · " + WindowsRead.Failure(exception))); }
        token.ThrowIfCancellationRequested();
        var disks = new List<HardwareDisk>();
        try
        {
            const string storage = @"root\Microsoft\Windows\Storage";
            // Physical disks are keyed by DeviceId, keeping the first object when two share an id;
            // a partition's DiskNumber text is then looked up among these keys.
            var physical = WindowsRead.Query(storage, "SELECT DeviceId, FriendlyName, Model, BusType, MediaType FROM MSFT_PhysicalDisk")
                .GroupBy(x => x["DeviceId"]?.ToString() ?? "").ToDictionary(x => x.Key, x => x.First());
            // Partitions without a drive letter give a non-letter character and are filtered out;
            // a letter found on several partitions keeps its first disk number.
            var letters = WindowsRead.Query(storage, "SELECT DriveLetter, DiskNumber FROM MSFT_Partition")
                .Select(x => (Letter: char.ToUpperInvariant(Convert.ToChar(x["DriveLetter"])), Disk: x["DiskNumber"]?.ToString() ?? ""))
                .Where(x => char.IsLetter(x.Letter)).DistinctBy(x => x.Letter).ToDictionary(x => x.Letter, x => x.Disk);
            foreach (var drive in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed))
            {
                // The first character of the volume root, for example 'C' from "C:\", is the join
                // key; a volume with no matching partition or disk gets null, so every field falls
                // back to "Inconnu".
                var disk = letters.TryGetValue(char.ToUpperInvariant(drive.Name[0]), out var number) ? physical.GetValueOrDefault(number) : null;
                var model = (disk?["FriendlyName"] as string ?? disk?["Model"] as string)?.Trim() is { Length: > 0 } text ? text : "Inconnu";
                // Example: BusType 17 selects "NVMe" and 11 selects "SATA", while 0 or a value
                // past the end of Buses gives "Inconnu".
                var bus = disk?["BusType"] is { } b && Convert.ToInt32(b) is var index && index > 0 && index < Buses.Length ? Buses[index] : "Inconnu";
                // Only MediaType 3, 4 and 5 are named; any other value counts as unknown and flags
                // the volume below.
                var medium = disk?["MediaType"] is { } m ? Convert.ToInt32(m) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Inconnu" } : "Inconnu";
                disks.Add(new(drive.Name, model, bus, medium));
            }
            // A volume with any of its three fields unknown is listed by root and turns the whole
            // disk finding into INCONNU, but the disks themselves are still returned.
            var unknown = disks.Where(x => x.Model == "Inconnu" || x.Connection == "Inconnu" || x.Medium == "Inconnu").Select(x => x.Root).ToList();
            findings.Add(unknown.Count == 0
                ? new("Disques", "CONFIRMÉ", $"{disks.Count} volume(s) local(aux) rattaché(s) à leur disque · MSFT_PhysicalDisk.")
                : new("Disques", "INCONNU", $"Modèle, connexion ou support non déterminé pour : {string.Join(", ", unknown)}."));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // After a failed query the partly built list is cleared, so no disk is reported from
            // an incomplete join.
            disks.Clear();
            findings.Add(new("Disques", "DONNÉE INDISPONIBLE", "Stockage Windows · " + WindowsRead.Failure(exception)));
        }
        token.ThrowIfCancellationRequested();
        // The reboot sentence is also passed to HardwareInfo; it is null when none of the markers
        // could be read.
        var (rebootState, reboot) = Reboot();
        findings.Add(new("Redémarrage", rebootState, reboot ?? "Marqueurs de redémarrage illisibles."));
        return new HardwareInfo(cores, disks, reboot, string.Join("\n", findings.Select(x => $"{x.Source} · {x.State} · {x.Detail}"))) { Findings = findings };
    }, token);

    // A marker key that cannot be opened is unknown, not absent.
    private static (string State, string? Sentence) Reboot()
    {
        var found = new List<string>();
        var unreadable = new List<string>();
        // Each marker opens its own hive handle inside its own try, so one unreadable marker
        // doesn't hide the others.
        void Marker(string label, Func<RegistryKey, bool> present)
        {
            try { using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); if (present(hive)) found.Add(label); }
            catch (Exception) { unreadable.Add(label); }
        }
        static bool Exists(RegistryKey hive, string path) { using var key = hive.OpenSubKey(path); return key is not null; }
        Marker("maintenance des composants", x => Exists(x, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"));
        Marker("Windows Update", x => Exists(x, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"));
        Marker("renommages de fichiers en attente", x =>
        {
            using var key = x.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
            // PendingFileRenameOperations is a multi-string value; it counts only when at least
            // one entry is non-empty, so a present but empty list is not a marker.
            return key?.GetValue("PendingFileRenameOperations") is string[] operations && operations.Any(y => y.Length > 0);
        });
        // A found marker wins even when other markers were unreadable; the 3 below equals the
        // number of Marker calls above and must follow it if markers are added.
        if (found.Count > 0) return ("REQUIS", $"Redémarrage requis : oui ({string.Join(", ", found)}).");
        if (unreadable.Count == 3) return ("DONNÉE INDISPONIBLE", null);
        // With no marker found, some unreadable markers give INCONNU, and only all markers read
        // cleanly gives AUCUN MARQUEUR.
        return unreadable.Count > 0
            ? ("INCONNU", $"Redémarrage requis : inconnu (marqueurs illisibles : {string.Join(", ", unreadable)}).")
            : ("AUCUN MARQUEUR", "Redémarrage requis : non, aucun marqueur Windows présent.");
    }
}

/// <summary>Fournisseurs antivirus et santé globale déclarés à Windows Security Center, en lecture seule.</summary>
public sealed class WindowsSecurityAdapter : IReadOnlySecurityAdapter
{
    private const string Source = @"Windows Security Center · root\SecurityCenter2 AntiVirusProduct";
    /// <summary>
    /// Passed unchanged as the provider argument to WscGetSecurityProviderHealth.
    /// </summary>
    private const int AllProviders = 127;

    // Every read goes to Windows and nothing is stored, so the data directory is only checked.
    public WindowsSecurityAdapter(string dataDirectory) => ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);

    /// <summary>
    /// The antivirus list is read through WMI and guarded as one measurement; overall health comes
    /// from a separate native call, whose failure doesn't affect the list, and its return code is
    /// kept in the snapshot whether or not it is zero.
    /// </summary>
    public Task<SecuritySnapshot> ReadAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        var providers = WindowsRead.Guard<IReadOnlyList<AntivirusProvider>>(Source, () =>
        {
            // Each WMI object is mapped by Provider; an empty list is Available with a count of 0.
            var list = WindowsRead.Query(@"root\SecurityCenter2", "SELECT displayName, productState, timestamp FROM AntiVirusProduct").Select(Provider).ToList();
            var unknown = list.Count(x => x.State == AntivirusState.Unknown);
            return new(list, unknown == 0 ? Availability.Available : Availability.Partial, DateTimeOffset.UtcNow, Source,
                unknown == 0 ? $"{list.Count} fournisseur(s) déclaré(s) à Windows · lecture seule." : $"{unknown} état(s) de fournisseur non décodé(s).");
        });
        cancellationToken.ThrowIfCancellationRequested();
        SecurityHealth health = SecurityHealth.Unknown;
        int? result = null;
        try
        {
            result = WscGetSecurityProviderHealth(AllProviders, out var value);
            // Health is mapped only when the call returns 0; any other return value is kept in
            // result while health stays Unknown, and a health value outside 0 to 3 also maps to
            // Unknown.
            if (result == 0) health = value switch { 0 => SecurityHealth.Good, 1 => SecurityHealth.NotMonitored, 2 => SecurityHealth.Poor, 3 => SecurityHealth.Snoozed, _ => SecurityHealth.Unknown };
        }
        catch (Exception) { } // A failed call leaves Health Unknown and the HRESULT null.
        return new SecuritySnapshot(providers, health, result, DateTimeOffset.UtcNow);
    }, cancellationToken);

    // productState: bits 12-15 hold the scanner state (0 off, 1 on, 2 snoozed, 3 expired), bits
    // 4-7 the signatures (0 current, 1 out of date).
    private static AntivirusProvider Provider(ManagementBaseObject item)
    {
        var name = item["displayName"] as string is { Length: > 0 } text ? text : "Fournisseur sans nom";
        var timestamp = item["timestamp"] as string is { Length: > 0 } stamp ? stamp : null;
        // A missing productState gives an Unknown scanner and null signatures, which counts toward
        // the Partial state in ReadAsync.
        if (item["productState"] is not { } raw) return new(name, AntivirusState.Unknown, null, timestamp);
        var state = Convert.ToUInt32(raw);
        // Example: productState 0x61100 gives (0x61100 >> 12) & 0xF = 1, so the scanner is On, and
        // (0x61100 >> 4) & 0xF = 0, so signatures are current.
        var scanner = ((state >> 12) & 0xF) switch { 0 => AntivirusState.Off, 1 => AntivirusState.On, 2 => AntivirusState.Snoozed, 3 => AntivirusState.Expired, _ => AntivirusState.Unknown };
        bool? signatures = ((state >> 4) & 0xF) switch { 0 => true, 1 => false, _ => null };
        return new(name, scanner, signatures, timestamp);
    }

    /// <summary>
    /// SetLastError is not set because failure is read from the returned code, not from the last
    /// Win32 error.
    /// </summary>
    [DllImport("wscapi.dll")] private static extern int WscGetSecurityProviderHealth(int providers, out int health);
}
