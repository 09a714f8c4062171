/*
 * Finds the current user's browser profile folders and turns each one into a BrowserProfileInfo
 * record, then builds manual cleanup guides for those records. Discover walks the fixed per-user
 * data folders, while RegisterSelectedProfile validates a folder the user picked. Both paths go
 * through Chromium and Firefox, which accept a folder only when its marker files exist and which
 * fix its cache path. BrowserGuidance.IsGuidableProfile recomputes that same layout from the
 * record, and Prepare refuses any profile that does not match. Prepare only produces instruction
 * text and a help page; nothing is deleted here.
 */
using FenlaTra.Core;
namespace FenlaTra.Windows;

/// <summary>
/// Finds Chrome, Edge and Firefox profiles of the current user. Cache paths follow the layouts that
/// CleanerEngine.FilePolicy recognises: Cache\Cache_Data for Chromium, cache2\entries for Firefox.
/// </summary>
public static class BrowserDiscovery
{
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// Each candidate subfolder must pass Chromium or Firefox. Folders that fail are skipped
    /// silently, and an unreadable or missing parent yields no profiles rather than an error.
    /// </summary>
    public static IReadOnlyList<BrowserProfileInfo> Discover()
    {
        var found = new List<BrowserProfileInfo>();
        // For Chrome and Edge, every non-link subfolder of User Data is tried; only those holding
        // Preferences become profiles.
        foreach (var (browser, data) in new[] { ("Chrome", Path.Combine(Local, "Google", "Chrome", "User Data")), ("Edge", Path.Combine(Local, "Microsoft", "Edge", "User Data")) })
            foreach (var folder in Folders(data)) if (Chromium(browser, folder, "Détecté") is { } profile) found.Add(profile);
        foreach (var folder in Folders(Path.Combine(Roaming, "Mozilla", "Firefox", "Profiles"))) if (Firefox(folder, "Détecté") is { } profile) found.Add(profile);
        return found;
    }
    /// <summary>
    /// Unlike Discover, a folder that is not accepted here throws InvalidOperationException, with a
    /// message meant for the user.
    /// </summary>
    public static BrowserProfileInfo RegisterSelectedProfile(string browser, string profileFolder)
    {
        var folder = CleanerFileSafety.Full(profileFolder);
        // The path is normalised first. A missing folder, or one that is a reparse point, is
        // refused before any of its contents are read.
        if (!Directory.Exists(folder) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Dossier de profil absent ou redirigé.");
        var profile = browser switch
        {
            "Chrome" or "Edge" => Chromium(browser, folder, "Sélectionné"),
            "Firefox" => Firefox(folder, "Sélectionné"),
            _ => throw new InvalidOperationException("Navigateur non pris en charge.")
        };
        // A null here means the marker files were absent. For example, choosing User Data itself
        // instead of a profile folder inside it gives null, because User Data has no Preferences
        // file.
        return profile ?? throw new InvalidOperationException($"Ce dossier n'est pas un profil {browser} reconnu : choisir le dossier du profil lui-même.");
    }
    private static IEnumerable<string> Folders(string parent)
    {
        // A relative or missing parent gives an empty list. ToArray forces the enumeration and the
        // attribute reads inside the try, so their IO and access errors are caught here.
        // Reparse-point subfolders are dropped.
        try { return Path.IsPathFullyQualified(parent) && Directory.Exists(parent) ? Directory.EnumerateDirectories(parent).Where(x => (File.GetAttributes(x) & FileAttributes.ReparsePoint) == 0).ToArray() : []; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return []; }
    }
    // A Chromium profile folder holds Preferences, and its parent (User Data) holds Local State.
    private static BrowserProfileInfo? Chromium(string browser, string folder, string source)
    {
        // data is null only for a volume root, which cannot be a profile folder.
        var data = Path.GetDirectoryName(folder);
        if (data is null || !File.Exists(Path.Combine(folder, "Preferences")) || !File.Exists(Path.Combine(data, "Local State"))) return null;
        // The profile name is the folder name; a folder named Profile 1 gives Name Profile 1 and
        // the cache path Profile 1\Cache\Cache_Data.
        return new(browser, Path.GetFileName(folder), folder, Path.Combine(folder, "Cache", "Cache_Data"), source, "");
    }
    // Profiles kept under the roaming Profiles folder have their cache in the local mirror;
    // any other profile keeps its cache inside its own folder.
    private static BrowserProfileInfo? Firefox(string folder, string source)
    {
        // prefs.js is the only marker tested for Firefox.
        if (!File.Exists(Path.Combine(folder, "prefs.js"))) return null;
        var roaming = Path.Combine(Roaming, "Mozilla", "Firefox", "Profiles");
        // A profile at Roaming\Mozilla\Firefox\Profiles\p1 gets its cache at
        // Local\Mozilla\Firefox\Profiles\p1\cache2\entries. A profile picked elsewhere, say
        // D:\ff\p1, uses D:\ff\p1\cache2\entries.
        var local = CleanerFileSafety.Same(Path.GetDirectoryName(folder), roaming) ? Path.Combine(Local, "Mozilla", "Firefox", "Profiles", Path.GetFileName(folder)) : folder;
        return new("Firefox", Path.GetFileName(folder), folder, Path.Combine(local, "cache2", "entries"), source, "");
    }
}

/// <summary>
/// Only IsGuidableProfile decides which profiles Prepare will build a guide for; the other members
/// turn a browser name into addresses and text.
/// </summary>
public static class BrowserGuidance
{
    /// <summary>
    /// User profiles of the three known browsers whose cache path matches the profile layout.
    /// Chromium technical and guest profiles are analysed only.
    /// </summary>
    public static bool IsGuidableProfile(BrowserProfileInfo profile)
    {
        // Blank paths are refused before any Path call is made on them.
        if (string.IsNullOrWhiteSpace(profile.ProfilePath) || string.IsNullOrWhiteSpace(profile.CachePath)) return false;
        // cache2 is the parent of the cache folder after trailing separators are trimmed. For
        // example, ...\p1\cache2\entries\ gives ...\p1\cache2.
        var cache2 = Path.GetDirectoryName(profile.CachePath.TrimEnd('\\', '/'));
        // Chromium needs a cache of exactly ProfilePath\Cache\Cache_Data and a name other than
        // System Profile or Guest Profile. Firefox needs a cache ending in cache2\entries whose
        // grandparent folder has the profile folder's name. That rule matches both the
        // local-mirror layout and the in-folder layout that Firefox() produces.
        return profile.Browser switch
        {
            "Chrome" or "Edge" => profile.Name is not ("System Profile" or "Guest Profile") && CleanerFileSafety.Same(profile.CachePath, Path.Combine(profile.ProfilePath, "Cache", "Cache_Data")),
            "Firefox" => string.Equals(Path.GetFileName(profile.CachePath.TrimEnd('\\', '/')), "entries", StringComparison.OrdinalIgnoreCase) && string.Equals(Path.GetFileName(cache2), "cache2", StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetFileName(Path.GetDirectoryName(cache2)), Path.GetFileName(profile.ProfilePath.TrimEnd('\\', '/')), StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }
    /// <summary>
    /// Throws for any other browser name. Prepare cannot reach it with an unknown browser, because
    /// IsGuidableProfile already returned false for one.
    /// </summary>
    public static string CacheSettingsAddress(string browser) => browser switch
    {
        "Chrome" => "chrome://settings/clearBrowserData",
        "Edge" => "edge://settings/clearBrowserData",
        "Firefox" => "about:preferences#privacy",
        _ => throw new InvalidOperationException("Navigateur non pris en charge.")
    };
    /// <summary>
    /// Throws unless IsGuidableProfile holds. The result carries a new Guid, a title, numbered
    /// steps, a warning, a fixed note and a help page chosen by browser.
    /// </summary>
    public static BrowserGuide Prepare(BrowserProfileInfo profile, BrowserCleanupKind kind)
    {
        if (!IsGuidableProfile(profile)) throw new InvalidOperationException("Profil technique ou invité : guidage réservé aux profils utilisateur.");
        var firefox = profile.Browser == "Firefox";
        var open = $"1. Ouvrir {profile.Browser} avec le profil « {profile.Name} » ({profile.ProfilePath}).\n";
        // Both kinds share step 1 and the settings-address step. Firefox and Chromium differ only
        // in the wording of steps 3 and 4, and any other kind throws.
        var (heading, steps, warning) = kind switch
        {
            BrowserCleanupKind.Cache => ("vider le cache", open + $"2. Saisir {CacheSettingsAddress(profile.Browser)} dans la barre d'adresse.\n" + (firefox
                ? "3. Section « Cookies et données de sites » : « Effacer des données… ».\n4. Cocher seulement « Contenu web en cache », décocher les cookies, puis « Effacer »."
                : "3. Période : « Toutes les périodes ».\n4. Cocher seulement « Images et fichiers en cache », décocher le reste, puis « Effacer les données »."),
                "Les pages se rechargeront plus lentement au début ; aucun gain de vitesse garanti."),
            BrowserCleanupKind.Cookies => ("effacer les cookies", open + $"2. Saisir {CacheSettingsAddress(profile.Browser)} dans la barre d'adresse.\n" + (firefox
                ? "3. Section « Cookies et données de sites » : « Effacer des données… ».\n4. Cocher seulement « Cookies et données de sites », décocher le cache, puis « Effacer »."
                : "3. Période : « Toutes les périodes ».\n4. Cocher seulement « Cookies et autres données de site », décocher le reste, puis « Effacer les données »."),
                "Vous serez déconnecté des sites : vérifiez vos identifiants et la double authentification avant d'effacer."),
            _ => throw new InvalidOperationException("Type de nettoyage non pris en charge.")
        };
        // Only Firefox reaches the default arm, since IsGuidableProfile admits just the three
        // browsers.
        var help = profile.Browser switch
        {
            "Chrome" => "https://support.google.com/chrome/answer/2392709?hl=fr&co=GENIE.Platform%3DDesktop",
            "Edge" => "https://support.microsoft.com/en-us/edge/view-and-delete-browser-history-in-microsoft-edge",
            _ => "https://support.mozilla.org/fr/kb/effacer-cookies-donnees-site-firefox"
        };
        return new(Guid.NewGuid(), profile, kind, $"{profile.Display} · {heading}", steps, warning,
            "Mots de passe, favoris, historique, formulaires et extensions ne sont pas concernés : laissez leurs cases décochées. L'effacement se fait dans le navigateur, rien n'est exécuté automatiquement.", help, false);
    }
}
