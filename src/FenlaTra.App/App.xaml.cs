using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using FenlaTra.Core;
using FenlaTra.Windows;

namespace FenlaTra.App;

public partial class App : Application
{
    private ShieldInstanceLease? instance;
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            // Only the exact single argument triggers the self-check. It records the install and
            // runtime locations plus a SHA-256 of the executable, then exits with code 0. An I/O
            // or permission failure ends in the catch below with code 1 and no dialog.
            if (e.Args.AsSpan().SequenceEqual(["--installation-check"]))
            {
                ShieldStorageLocations.Configure(ApplicationPaths.ResolveDataRoot(ApplicationPaths.ResolveRoot(), e.Args));
                var executable = Path.Combine(AppContext.BaseDirectory, "FenlaTra.exe");
                ShieldStorageLocations.WriteVerifiedText(
                    Path.Combine(ShieldStorageLocations.DataRoot, "installation-health.json"),
                    JsonSerializer.Serialize(new
                    {
                        CheckedAt = DateTimeOffset.UtcNow,
                        Product = "FENLATRA",
                        Version = typeof(App).Assembly.GetName().Version?.ToString(),
                        InstallDirectory = AppContext.BaseDirectory,
                        ShieldStorageLocations.DataRoot,
                        RuntimeDirectory = RuntimeEnvironment.GetRuntimeDirectory(),
                        ExecutableSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(executable)))
                    }));
                Shutdown(0);
                return;
            }
            // After a language switch, the new process waits up to 30 s for the old one to exit so
            // it can take the instance lease. GetProcessById throws ArgumentException when that
            // process is already gone; after 30 s the wait throws TimeoutException. Both go on.
            if (e.Args is ["--language-restart", var processText] && int.TryParse(processText, out var resumedProcess))
            {
                try
                {
                    using var previous = Process.GetProcessById(resumedProcess);
                    await previous.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
                }
                catch (Exception exception) when (exception is ArgumentException or TimeoutException) { }
            }
            ShieldStorageLocations.Configure(ApplicationPaths.ResolveDataRoot(ApplicationPaths.ResolveRoot(), e.Args));
            instance = ShieldInstanceLease.TryAcquire();
            // A second instance closes without a message.
            if (instance is null)
            {
                Shutdown();
                return;
            }
            string dataDirectory = Path.Combine(ShieldStorageLocations.DataRoot, "app");
            Directory.CreateDirectory(dataDirectory);
            // The saved language must be applied before resources are installed and any window is
            // built.
            LocalText.Configure(new LocalStorage(dataDirectory).LoadSettings().Settings.Language);
            Localization.InstallResources();
            // --controlled-fixtures <folder> runs the analysis and its actions on a marked fixture, in
            // the development tree only; the engine itself refuses any other folder.
            ControlledMaintenanceSession? session = ShieldStorageLocations.IsDevelopment
                && e.Args.SkipWhile(x => x != "--controlled-fixtures").Skip(1).FirstOrDefault() is { } fixture ? new(fixture) : null;
            CleanerViewModel cleaner = new(session?.Engine ?? CleanerEngine.ForLocalPC(Path.Combine(ShieldStorageLocations.DataRoot, "cleaner")));
            var diagnosticCollector = new WindowsCollector();
            var performanceCollector = new PerformanceCollector();
            MainViewModel viewModel = new(diagnosticCollector, new WindowsSecurityAdapter(dataDirectory),
                new LocalStorage(dataDirectory), performanceCollector, new AppCostCollector(), cleaner);
            viewModel.ConfigureMaintenance(new MaintenanceCoordinator(
                diagnosticCollector, performanceCollector, () => cleaner.Engine, new MaintenanceHardwareReader()));
            if (session is not null) viewModel.Maintenance!.AttachControlledFixtures(session);
            if (e.Args.Contains("--open-cleaner")) viewModel.Navigate("Cleaner");
            var main = new MainWindow(viewModel);
            MainWindow = main;
            main.Show();
            // Started after Show so the window is already on screen while the first data loads.
            await viewModel.StartAsync();
            // A trial session left reserved, in progress or to reconcile is offered again once.
            if (HubFreeTrial.CanResume) await main.ResumeTrialAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            if (e.Args.Contains("--installation-check")) { Shutdown(1); return; }
            MessageBox.Show(LocalText.Display(
                "Le projet local ne peut pas démarrer.\n" + exception.Message),
                LocalText.Display("FENLATRA"), MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Releasing the lease lets the next launch, including a language restart, acquire it.
        instance?.Dispose();
        instance = null;
        base.OnExit(e);
    }
    /// <summary>
    /// Walks up from the base directory to the first folder holding global.json and
    /// src/FenlaTra.App. It accepts only one fixed root path, compared case-insensitively, and
    /// throws otherwise or when no such folder exists.
    /// </summary>
    internal static string FindProjectRoot()
    {
        DirectoryInfo? directory = new(AppContext.BaseDirectory);
        while (directory is not null)
        {
            if (File.Exists(Path.Combine(directory.FullName, "global.json")) &&
                Directory.Exists(Path.Combine(directory.FullName, "src", "FenlaTra.App")))
            {
                var root = Path.GetFullPath(directory.FullName).TrimEnd(Path.DirectorySeparatorChar);
                if (!string.Equals(root, ShieldStorageLocations.DevelopmentProject, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Développement limité au projet officiel sur D:.");
                return root;
            }
            directory = directory.Parent;
        }
        throw new InvalidOperationException("Projet local FENLATRA introuvable.");
    }
}
