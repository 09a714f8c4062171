using FenlaTra.Core;
using Microsoft.Win32.SafeHandles;
namespace FenlaTra.Windows;

// SKELETON: to be written for real.
public static class CleanerFileSafety
{
    public static class AllowedOwners { public const uint Elevation = 1; public const uint LimitedUser = 2; }
    public static string Full(string path) => throw new NotImplementedException();
    public static bool Same(string? left, string? right) => throw new NotImplementedException();
    public static bool Under(string path, string root) => throw new NotImplementedException();
    public static List<SafeFileHandle> PinAncestors(string path, uint owners = AllowedOwners.Elevation | AllowedOwners.LimitedUser) => throw new NotImplementedException();
    public static void VerifyAncestors(string path) => throw new NotImplementedException();
    public static FileStream OpenJournalRead(string path) => throw new NotImplementedException();
    public static FileStream OpenJournal(string path) => throw new NotImplementedException();
    public static FileStamp Inspect(string path) => throw new NotImplementedException();
    public static FileStamp InspectHandle(SafeFileHandle handle) => throw new NotImplementedException();
    public static string? RejectStamp(FileStamp stamp) => throw new NotImplementedException();
    public static void CreateOwnedDirectory(string? path) => throw new NotImplementedException();
}
