/*
 * Keeps a single instance per Windows user by holding a named mutex in the session-local
 * namespace; a disposable staging data root gets its own separate name. TryAcquire returns a lease
 * or null, and Dispose releases the mutex, which must happen on the acquiring thread.
 */
using System.Security.Cryptography;
using System.Text;
using System.Security.Principal;

namespace FenlaTra.Windows;

public sealed class ShieldInstanceLease : IDisposable
{
    private readonly Mutex mutex;
    private ShieldInstanceLease(Mutex mutex) { this.mutex = mutex; }
    public static ShieldInstanceLease? TryAcquire()
    {
        string userSid = WindowsIdentity.GetCurrent().User?.Value
            ?? throw new InvalidOperationException("Session Windows non identifiée.");
        // Staging roots add an upper-cased, SHA-256-hashed path, so each test install locks
        // independently of the normal one.
        string scope = userSid + (ShieldStorageLocations.IsDisposableInstallPath(ShieldStorageLocations.DataRoot)
            ? "_STAGING_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                ShieldStorageLocations.DataRoot.ToUpperInvariant()))) : "");
        var created = new Mutex(false, @"Local\FENLATRA_" + scope);
        bool owned;
        // An abandoned mutex means the previous holder exited without releasing it, so ownership
        // passes to this caller.
        try { owned = created.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
        if (owned) return new(created);
        created.Dispose();
        return null;
    }
    public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
}
