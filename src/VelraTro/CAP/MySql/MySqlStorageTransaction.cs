/*
 * Updates and claims published and received rows over one MySqlConnection that this object creates
 * from the given connection's options and owns. The connection is opened on first use by Open or
 * BeginTransaction and stays open across calls. UpdateMessageAsync runs outside any explicit
 * transaction, while IsSucceededAsync runs its claim UPDATE and the following check in one.
 * CommitAsync commits nothing itself; it only closes and disposes the connection, as Dispose also
 * does.
 */
using System;
using System.Data;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using DotNetCore.CAP;
using DotNetCore.CAP.Models;
using VelraTro.CAP.Abstractions;
using MySql.Data.MySqlClient;

namespace VelraTro.CAP.MySql
{
    public class MySqlStorageTransaction : StorageTransactionBase
    {
        private readonly IDbConnection _dbConnection;
        private readonly string _prefix;

        public MySqlStorageTransaction(DotNetCore.CAP.MySql.MySqlStorageConnection connection)
        {
            var options = connection.Options;
            _prefix = options.TableNamePrefix;
            _dbConnection = new MySqlConnection(options.ConnectionString);
        }

        public override async Task UpdateMessageAsync(CapPublishedMessage message, CancellationToken cancellationToken = default)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // Dapper binds @Retries, @Content, @ExpiresAt, @StatusName and @Id from the message's
            // properties of the same names.
            var sql = $"UPDATE `{_prefix}.published` SET `Retries` = @Retries,`Content`= @Content,`ExpiresAt` = @ExpiresAt,`StatusName`=@StatusName WHERE `Id`=@Id;";

            Open();

            await _dbConnection.ExecuteAsync(new CommandDefinition(sql, message, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Claims the message by setting it to Running when it is Failed or Scheduled, then reports
        /// whether it must be skipped (already succeeded or claimed by another caller), in one
        /// transaction.
        /// </summary>
        public override async Task<bool> IsSucceededAsync(CapPublishedMessage message, CancellationToken cancellationToken = default)
        {
            // Starts as true, meaning "skip", so no path can report a message as claimable by
            // default.
            var result = true;
            if (message == null) throw new ArgumentNullException(nameof(message));

            var strSql = new StringBuilder();
            strSql.AppendLine($"UPDATE `{_prefix}.published` SET `StatusName`='Running'  WHERE `Id`=@Id AND (`StatusName`='{nameof(StatusName.Failed)}' OR `StatusName`='{nameof(StatusName.Scheduled)}');");
            // ROW_COUNT() reports the rows changed by the UPDATE just before it. A claimed row
            // gives 1, which maps to 0 (false, process it); a row already Succeeded or Running
            // gives 0, which maps to 1 (true, skip it).
            strSql.AppendLine($"SELECT (CASE ROW_COUNT() WHEN 0 THEN 1 ELSE 0 END) AS `IsSucceeded` FROM `{_prefix}.published` WHERE `Id`=@Id;");

            using (var trans = BeginTransaction())
            {
                try
                {
                    result = await _dbConnection.ExecuteScalarAsync<bool>(new CommandDefinition(strSql.ToString(),
                                new
                                {
                                    message.Id,
                                }, trans, cancellationToken: cancellationToken));

                    trans.Commit();
                }
                catch (Exception)
                {
                    // Any failure, including cancellation, rolls back the claim and reports true,
                    // so the message is not processed in this call.
                    result = true;

                    trans.Rollback();
                }
            }

            return result;
        }

        public override async Task UpdateMessageAsync(CapReceivedMessage message, CancellationToken cancellationToken = default)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // Unlike the published update, this one also stores the message's Cost.
            var sql = $"UPDATE `{_prefix}.received` SET `Retries` = @Retries,`Content`=@Content,`ExpiresAt`=@ExpiresAt,`Cost`=@Cost,`StatusName`=@StatusName WHERE `Id`=@Id;";

            Open();

            await _dbConnection.ExecuteAsync(new CommandDefinition(sql, message, cancellationToken: cancellationToken));
        }

        public override async Task<bool> IsSucceededAsync(CapReceivedMessage message, CancellationToken cancellationToken = default)
        {
            var result = true;

            if (message == null) throw new ArgumentNullException(nameof(message));

            var strSql = new StringBuilder();
            // Claiming a received row also resets Cost to 0 before the new run.
            strSql.AppendLine($"UPDATE `{_prefix}.received` SET `StatusName`='Running',`Cost`=0  WHERE `Id`=@Id AND (`StatusName`='{nameof(StatusName.Failed)}' OR `StatusName`='{nameof(StatusName.Scheduled)}');");
            strSql.AppendLine($"SELECT (CASE ROW_COUNT() WHEN 0 THEN 1 ELSE 0 END) AS `IsSucceeded` FROM `{_prefix}.received` WHERE `Id`=@Id;");

            using (var trans = BeginTransaction())
            {
                try
                {
                    result = await _dbConnection.ExecuteScalarAsync<bool>(new CommandDefinition(strSql.ToString(),
                                new
                                {
                                    message.Id,
                                }, trans, cancellationToken: cancellationToken));

                    trans.Commit();
                }
                catch (Exception)
                {
                    result = true;

                    trans.Rollback();
                }
            }

            return result;
        }

        public override Task CommitAsync()
        {
            // Close followed by Dispose releases the connection; later calls on this object would
            // use this same disposed connection.
            if (_dbConnection != null)
            {
                _dbConnection.Close();
                _dbConnection.Dispose();
            }

            return Task.CompletedTask;
        }

        public override void Dispose()
        {
            if (_dbConnection != null)
            {
                _dbConnection.Dispose();
            }
        }

        private IDbTransaction BeginTransaction()
        {
            // ADO.NET requires an open connection before BeginTransaction.
            Open();

            return _dbConnection.BeginTransaction();
        }

        private void Open()
        {
            // Opens only when not already open, so repeated calls share the single connection.
            if (_dbConnection.State != ConnectionState.Open) _dbConnection.Open();
        }
    }
}
