using Microsoft.EntityFrameworkCore.Storage;

namespace Lantavex.Entity
{
    /// <summary>A transaction on the context: Commit commits it, disposing it without a commit rolls it back.</summary>
    public sealed class TransactionForNotifications : IDisposable
    {
        private readonly IDbContextTransaction _transaction;

        public TransactionForNotifications(IDbContextTransaction transaction) => _transaction = transaction;

        public void Commit() => _transaction.Commit();

        public void Dispose() => _transaction.Dispose();
    }
}
