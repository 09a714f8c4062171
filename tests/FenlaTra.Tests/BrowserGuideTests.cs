/*
 * Checks that a browser guide built with AutonomousAvailable set to false keeps it false and
 * carries the profile path through unchanged.
 */
using System.Security.Cryptography;
using FenlaTra.Core;

namespace FenlaTra.Tests;

public class BrowserGuideTests
{
    [Fact]
    public void Browser_guide_is_informational_and_never_runtime_authorized()
    {
        var profile = new BrowserProfileInfo("Chrome", "Default", @"C:\ProfileOnly", @"C:\ProfileOnly\Cache", "Known", null);
        var guide = new BrowserGuide(Guid.Empty, profile, BrowserCleanupKind.Network, "h", "s", "w", "p", "https://support.google.com", false);
        Assert.False(guide.AutonomousAvailable);
        Assert.Equal(@"C:\ProfileOnly", guide.Profile.ProfilePath);
    }
}
