// Stand-in for the CAP 2.x API, which the registry here does not serve: the publisher contracts,
// the publisher base and the caller's transaction holder.
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DotNetCore.CAP.Models;

namespace DotNetCore.CAP
{
    public interface ICapPublisher
    {
        Task PublishAsync<T>(string name, T contentObj, CancellationToken cancellationToken = default);
    }

    public interface ICallbackPublisher
    {
        Task PublishCallbackAsync(CapPublishedMessage message);
    }

    /// <summary>
    /// Holds the caller's database transaction (ADO.NET or EF Core) that a publish joins.
    /// </summary>
    public interface ICapTransaction
    {
        object DbTransaction { get; set; }
    }

    public abstract class CapTransactionBase : ICapTransaction
    {
        public object DbTransaction { get; set; }
    }

    public class MySqlCapTransaction : CapTransactionBase
    {
    }

    /// <summary>
    /// Builds the message to publish and hands it to the storage of the derived publisher.
    /// </summary>
    public abstract class CapPublisherBase : ICapPublisher
    {
        private static long _lastId = DateTime.UtcNow.Ticks;

        protected CapPublisherBase(IServiceProvider provider)
        {
        }

        public AsyncLocal<ICapTransaction> Transaction { get; } = new AsyncLocal<ICapTransaction>();

        public Task PublishAsync<T>(string name, T contentObj, CancellationToken cancellationToken = default)
        {
            var message = new CapPublishedMessage
            {
                Id = Interlocked.Increment(ref _lastId),
                Name = name,
                Content = JsonSerializer.Serialize(contentObj),
                Added = DateTime.Now,
                Retries = 0,
                StatusName = StatusName.Scheduled,
            };

            return PublishAsyncInternal(message, cancellationToken);
        }

        protected Task PublishAsyncInternal(CapPublishedMessage message, CancellationToken cancellationToken = default)
        {
            var transaction = Transaction.Value;

            return ExecuteAsync(message, transaction?.DbTransaction == null ? null : transaction, cancellationToken);
        }

        protected abstract Task ExecuteAsync(CapPublishedMessage message, ICapTransaction transaction = null, CancellationToken cancel = default);
    }
}
