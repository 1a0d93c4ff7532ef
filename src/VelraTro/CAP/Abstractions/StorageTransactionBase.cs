using System.Threading;
using System.Threading.Tasks;
using DotNetCore.CAP;
using DotNetCore.CAP.Models;

namespace VelraTro.CAP.Abstractions
{
    /// <summary>
    /// Storage transaction that can also claim a message before it runs.
    /// </summary>
    public abstract class StorageTransactionBase : IStorageTransaction
    {
        public abstract Task UpdateMessageAsync(CapPublishedMessage message, CancellationToken cancellationToken = default);

        public abstract Task UpdateMessageAsync(CapReceivedMessage message, CancellationToken cancellationToken = default);

        /// <summary>
        /// Claims a Scheduled or Failed message by setting it to Running, and tells whether it
        /// must be skipped (already succeeded or claimed by another caller).
        /// </summary>
        public abstract Task<bool> IsSucceededAsync(CapPublishedMessage message, CancellationToken cancellationToken = default);

        /// <summary>
        /// Claims a Scheduled or Failed message by setting it to Running, and tells whether it
        /// must be skipped (already succeeded or claimed by another caller).
        /// </summary>
        public abstract Task<bool> IsSucceededAsync(CapReceivedMessage message, CancellationToken cancellationToken = default);

        public abstract Task CommitAsync();

        public abstract void Dispose();
    }
}
