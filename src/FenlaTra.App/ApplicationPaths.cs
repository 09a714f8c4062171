/*
 * Works out where the application runs from and where its data lives. ResolveRoot accepts three
 * layouts and throws IOException for anything else: a build output inside the development project,
 * the per-user install folder, or a path that ShieldStorageLocations treats as a disposable
 * install. Both install layouts must carry a receipt naming FENLATRA with schema 1.
 * ResolveDataRoot takes the root that ResolveRoot returned and maps each layout to its own data
 * folder.
 */
namespace FenlaTra.App;

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using FenlaTra.Windows;

internal static class ApplicationPaths
{
    internal static string ResolveRoot()
    {
        // TrimEnd strips the trailing separator that BaseDirectory carries, so "...\FENLATRA\" can
        // equal the install root and can be prefix-tested.
        var appDirectory = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\');
        // Appending "\" requires a real subfolder of the project, so a sibling such as
        // "ProjectOld" does not match.
        if (appDirectory.StartsWith(ShieldStorageLocations.DevelopmentProject + @"\", StringComparison.OrdinalIgnoreCase))
        {
            // Walks up through parent folders, but only the project folder itself can satisfy the
            // test, and only if it holds global.json.
            for (var d = new DirectoryInfo(appDirectory); d != null; d = d.Parent)
                if (d.FullName.Equals(ShieldStorageLocations.DevelopmentProject, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(Path.Combine(d.FullName, "global.json")))
                    return d.FullName;
            throw new IOException("Arbre de développement incomplet.");
        }
        var installRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FENLATRA");
        if (!appDirectory.Equals(installRoot, StringComparison.OrdinalIgnoreCase)
            && !ShieldStorageLocations.IsDisposableInstallPath(appDirectory))
            throw new IOException("Installation utilisateur non reconnue.");
        // Reads at most 8 MiB (8 * 1024 * 1024 = 8,388,608 bytes). A malformed receipt or a missing
        // property throws IOException instead of passing the check.
        try
        {
            using var receipt = JsonDocument.Parse(ShieldStorageLocations.ReadVerifiedText(Path.Combine(appDirectory, ".fenlatra-installation"), 8 * 1024 * 1024));
            // Both string comparisons are case-sensitive, so "fenlatra" or schema 2 is rejected.
            if (receipt.RootElement.GetProperty("product_code").GetString() != "FENLATRA"
                || receipt.RootElement.GetProperty("schema").GetInt32() != 1)
                throw new IOException("Reçu d’installation invalide.");
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or FormatException) { throw new IOException("Reçu d’installation invalide.", e); }
        return appDirectory;
    }
    internal static string ResolveDataRoot(string root, string[] args)
    {
        // Development data goes in ".data" beside global.json; this branch matches only the exact
        // root that ResolveRoot returns in development.
        if (root.Equals(ShieldStorageLocations.DevelopmentProject, StringComparison.OrdinalIgnoreCase)) return Path.Combine(root, ".data");
        if (ShieldStorageLocations.IsDisposableInstallPath(root))
        {
            var distribution = FenlaTra.Windows.DistributionConfiguration.Load(root);
            // The environment check is case-sensitive, so a disposable install whose distribution
            // is not exactly "STAGING" is refused.
            if (distribution.Environment != "STAGING") throw new IOException("STAGING_DISTRIBUTION_REQUIRED");
            var container = Path.GetDirectoryName(root);
            if (container == null || !ShieldStorageLocations.IsDisposableInstallPath(container))
                throw new IOException("Installation jetable non vérifiée.");
            return Path.Combine(container, "user-data");
        }
        // The prefix test catches both "--data-root" and "--data-root=path". Arguments are only
        // examined for a normal install.
        if (args.Any(x => x.StartsWith("--data-root", StringComparison.Ordinal))) throw new IOException("Redirection de données non autorisée.");
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENLATRA");
    }
}
