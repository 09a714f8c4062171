using System.Windows;
namespace FenlaTra.App;

// SKELETON: to be written for real.
public sealed class RealMaintenanceWindow : Window { public RealMaintenanceWindow(MaintenanceViewModel model) { } }
