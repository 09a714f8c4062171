using System.Windows;
using System.Windows.Controls;
using FenlaTra.Core;
namespace FenlaTra.App;

// SKELETON: to be written for real and split into proper files.
public sealed record TrendRow(TrendPoint Point);
public sealed record ProviderRow(string Name, string State, string Signatures, string RealTime, string Timestamp);
public static class AppStrings { public static string MaintenanceEventDetail => throw new NotImplementedException(); }
public static class Localization { public static void InstallResources() => throw new NotImplementedException(); }
public sealed class SpaceBackdrop : Canvas { }
public sealed class ShootingStarsLayer : Canvas { }
