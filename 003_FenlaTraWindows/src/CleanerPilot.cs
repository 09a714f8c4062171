using FenlaTra.Core;
namespace FenlaTra.Windows;

// SKELETON: to be written for real.
public static class CleanerPilotReceipt
{
    public static ApprovedPilotReceipt ReadValidated() => throw new NotImplementedException();
}
public static class FirstPilotPlanner
{
    public static FirstPilotProposal Prepare() => throw new NotImplementedException();
}
