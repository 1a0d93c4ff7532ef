// Stand-in for the CAP 2.x API, which the registry here does not serve: the storage contracts and
// the MySQL storage base classes.
using System;
using System.Threading;
using System.Threading.Tasks;
using DotNetCore.CAP.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MySql.Data.MySqlClient;

namespace DotNetCore.CAP
{
    public interface IStorage
    {
        Task InitializeAsync(CancellationToken cancellationToken);
    }

    public interface IStorageConnection
    {
        void StoreReceivedMessage(CapReceivedMessage message);

        IStorageTransaction CreateTransaction();
    }

    public interface IStorageTransaction : IDisposable
    {
        Task UpdateMessageAsync(CapPublishedMessage message, CancellationToken cancellationToken = default);

        Task UpdateMessageAsync(CapReceivedMessage message, CancellationToken cancellationToken = default);

        Task CommitAsync();
    }
}

namespace DotNetCore.CAP.MySql
{
    /// <summary>
    /// Runs the tables script of the derived storage on the configured database.
    /// </summary>
    public abstract class MySqlStorage : IStorage
    {
        private readonly MySqlOptions _options;

        /// <summary>
        /// This stub ignores the logger and CAP options; CAP's MySqlStorage keeps them and logs
        /// while it initializes.
        /// </summary>
        protected MySqlStorage(ILogger logger, IOptions<MySqlOptions> options, IOptions<CapOptions> capOptions)
        {
            _options = options.Value;
        }

        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            using var connection = new MySqlConnection(_options.ConnectionString);
            await connection.OpenAsync(cancellationToken);
            using var command = new MySqlCommand(CreateDbTablesScript(_options.TableNamePrefix), connection);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        protected abstract string CreateDbTablesScript(string prefix);
    }

    /// <summary>
    /// This stub does not implement IStorageConnection and has no storage methods, unlike CAP's
    /// MySqlStorageConnection.
    /// </summary>
    public class MySqlStorageConnection
    {
        public MySqlStorageConnection(IOptions<MySqlOptions> options, IOptions<CapOptions> capOptions)
        {
            Options = options.Value;
        }

        public MySqlOptions Options { get; }
    }
}
