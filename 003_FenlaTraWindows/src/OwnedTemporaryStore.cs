using FenlaTra.Core;
namespace FenlaTra.Windows;

// SKELETON: to be written for real.
public sealed record OwnedTemporaryReceipt(Guid Id, string Root, string Path, DateTimeOffset At, FileStamp Identity, string Sha256);
public sealed class OwnedTempCopy : IDisposable
{
    public OwnedTemporaryReceipt Receipt => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
public static class OwnedTemporaryStore
{
    public static IEnumerable<OwnedTemporaryReceipt> Read(string dataDirectory) => throw new NotImplementedException();
    public static bool Matches(string storeDirectory, string path, FileStamp stamp) => throw new NotImplementedException();
    public static Task<OwnedTempCopy> StageUpdateAsync(string dataDirectory, Func<Stream, CancellationToken, Task> write, CancellationToken token) => throw new NotImplementedException();
}
