/*
 * Bundles optional cleaner and startup plans under one id.
 */
namespace FenlaTra.Core;

public sealed record ControlledActionPlan(Guid Id, DateTimeOffset At, CleanerPlan? Cleaner, StartupChangePlan? Startup)
{
    /// <summary>
    /// A null Cleaner compares unequal to true, giving false.
    /// </summary>
    public bool IncludesCookies => Cleaner?.Items.Any(x => x.Category == CleanerCategory.Cookies) == true;
    public bool IncludesRecycle => Cleaner?.Items.Any(x => x.Category == CleanerCategory.RecycleBin) == true;
}
