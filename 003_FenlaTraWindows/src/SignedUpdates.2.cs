namespace FenlaTra.Windows;

// SKELETON: to be written for real.
public static partial class SignedUpdates
{
    private static VerifiedUpdate VerifyCore(string envelope, UpdateAuthority authority, string currentVersion, DateTimeOffset? at, bool check) => throw new NotImplementedException();
}
