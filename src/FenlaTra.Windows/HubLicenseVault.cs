using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace FenlaTra.Windows;

/// <summary>
/// Holds the licence key protected by DPAPI for the current Windows user in license.dpapi.
/// </summary>
public sealed class HubLicenseVault
{
    private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("FENLATRA_HUB_VAULT_V1");
    private readonly string directory;

    public HubLicenseVault(string directory) => this.directory = directory;
    private string KeyPath => Path.Combine(directory, "license.dpapi");

    /// <summary>
    /// Null only when no key was ever saved; an unreadable or foreign file throws IOException.
    /// </summary>
    public string? Load()
    {
        if (!File.Exists(KeyPath)) return null;
        byte[] clear;
        try { clear = Crypt(Convert.FromBase64String(ShieldStorageLocations.ReadVerifiedText(KeyPath, 16 * 1024)), false); }
        catch (FormatException exception) { throw new IOException("HUB_LICENSE_VAULT_UNREADABLE", exception); }
        try { return Encoding.UTF8.GetString(clear); } finally { CryptographicOperations.ZeroMemory(clear); }
    }
    public void Save(string license)
    {
        byte[] clear = Encoding.UTF8.GetBytes(license);
        try { ShieldStorageLocations.WriteVerifiedText(KeyPath, Convert.ToBase64String(Crypt(clear, true))); }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }
    /// <summary>
    /// "sha256-v1": lower-case hex SHA-256 of the machine GUID (64-bit registry view) and the
    /// current user's SID, so it is stable per PC and Windows account.
    /// </summary>
    public string Fingerprint()
    {
        using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        if (cryptography?.GetValue("MachineGuid") is not string guid || string.IsNullOrWhiteSpace(guid))
            throw new IOException("Identifiant de machine introuvable.");
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        string sid = identity.User?.Value ?? throw new IOException("Identité Windows introuvable.");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "FENLATRA|sha256-v1|" + guid.Trim().ToUpperInvariant() + "|" + sid))).ToLowerInvariant();
    }
    /// <summary>
    /// DPAPI for the current user with a fixed entropy; a blob from another user, PC or entropy
    /// fails as IOException.
    /// </summary>
    public static byte[] Crypt(byte[] data, bool protect)
    {
        try
        {
            return protect ? ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser)
                : ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException exception) { throw new IOException("Données protégées illisibles pour cet utilisateur.", exception); }
    }
}
public static class HubCommercialPolicy
{
    /// <summary>
    /// Passes only when the stored licence has just been verified by the hub; there is no offline
    /// grant, so an unconfigured or unreachable hub refuses.
    /// </summary>
    public static async Task RequireAsync(CancellationToken token = default)
    {
        using var client = new HubClient();
        var session = new HubLicenseSession(client, new HubLicenseVault(Path.Combine(ShieldStorageLocations.DataRoot, "hub")));
        HubLicenseState state = await session.VerifyStoredAsync(token);
        if (!session.HasFreshVerification)
            throw new InvalidOperationException("Licence active requise : vérification refusée (" + state.Reason + ").");
    }
}
