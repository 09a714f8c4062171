using System.Windows;
namespace FenlaTra.App;

// SKELETON: to be written for real.
public sealed class HubAccountWindow : Window { }
