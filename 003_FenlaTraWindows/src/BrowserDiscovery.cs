using FenlaTra.Core;
namespace FenlaTra.Windows;

// SKELETON: to be written for real.
public static class BrowserDiscovery
{
    public static IReadOnlyList<BrowserProfileInfo> Discover() => throw new NotImplementedException();
    public static BrowserProfileInfo RegisterSelectedProfile(string browser, string profileFolder) => throw new NotImplementedException();
}
public static class BrowserGuidance
{
    public static bool IsGuidableProfile(BrowserProfileInfo profile) => throw new NotImplementedException();
    public static string CacheSettingsAddress(string browser) => throw new NotImplementedException();
    public static BrowserGuide Prepare(BrowserProfileInfo profile, BrowserCleanupKind kind) => throw new NotImplementedException();
}
