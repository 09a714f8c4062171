/*
 * Declares compile-time feature switches, all set to false, and three interfaces that each report
 * through a single boolean whether a capability is implemented or enabled.
 */
namespace FenlaTra.Core;

public static class Capabilities
{
    public const bool DestructiveCleaning = false;
    public const bool PermanentService = false;
    public const bool LicenseActivation = false;
    public const bool NetworkUpdates = false;
}

public interface IFutureLicenseProvider { bool IsImplemented { get; } }
public interface IFutureUpdateProvider { bool IsImplemented { get; } }
public interface IPrivilegedOperationGateway { bool IsEnabled { get; } }
