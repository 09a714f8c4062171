using FenlaTra.Core;
namespace FenlaTra.Windows;

// SKELETON: to be written for real.
public sealed class StorageReviewService
{
    public StorageReviewService(string directory) => throw new NotImplementedException();
    public IReadOnlyList<StoragePreparedCopy> Prepare(StorageActionProposal proposal) => throw new NotImplementedException();
    public string Destination(StorageActionProposal proposal) => throw new NotImplementedException();
    public Task<StorageReviewOutcome> ExecuteAsync(StorageActionProposal proposal, bool consented) => throw new NotImplementedException();
    public IReadOnlyList<StorageReviewReceipt> ReadReceipts() => throw new NotImplementedException();
    public Task<StorageReviewOutcome> RestoreAsync(StorageReviewReceipt receipt, bool consented) => throw new NotImplementedException();
}
