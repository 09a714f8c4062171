namespace FenlaTra.Windows;

// SKELETON: to be written for real.
public sealed class HubLicenseVault
{
    public HubLicenseVault(string directory) => throw new NotImplementedException();
    public string? Load() => throw new NotImplementedException();
    public void Save(string license) => throw new NotImplementedException();
    public string Fingerprint() => throw new NotImplementedException();
    public static byte[] Crypt(byte[] data, bool protect) => throw new NotImplementedException();
}
public static class HubCommercialPolicy
{
    public static Task RequireAsync(CancellationToken token = default) => throw new NotImplementedException();
}
