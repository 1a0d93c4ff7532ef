/*
 * Writes outgoing messages into the MySQL "published" table without duplicating them, and loads
 * the stored row back onto the message. The base publisher calls ExecuteAsync. It builds
 * parameters from the message and its idempotence data, then runs PrepareSql in one of three ways.
 * If the provider yields a MySqlDBHelper, it uses that; otherwise it uses a fresh connection when
 * there is no transaction, or the connection of the caller's transaction. PublishCallbackAsync
 * sends an already stored message through the base's PublishAsyncInternal. The options and packer
 * are resolved once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using DotNetCore.CAP;
using DotNetCore.CAP.Models;
using VelraTro.CAP.Abstractions;
using VelraTro.CAP.Models;
using VelraTro.DataAccess;
using VelraTro.DataAccess.MySql;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MySql.Data.MySqlClient;

// ReSharper disable once CheckNamespace
namespace VelraTro.CAP.MySql
{
    public abstract class MySqlPublisherBase : CapPublisherBase, ICallbackPublisher
    {
        private readonly IMessagePacker _msgPacker;
        private readonly IServiceProvider _provider;

        public MySqlPublisherBase(IServiceProvider provider) : base(provider)
        {
            _provider = provider;
            // GetService returns null for an unregistered service, so building the publisher fails
            // if either options type is missing.
            Options = provider.GetService<IOptions<MySqlOptions>>().Value;
            CapOptions = provider.GetService<IOptions<CapOptions>>().Value;
            _msgPacker = provider.GetService<IMessagePacker>();
        }

        /// <summary>
        /// Gets the value of Options.
        /// </summary>
        protected MySqlOptions Options { get; private set; }

        /// <summary>
        /// Gets the value of CapOptions.
        /// </summary>
        protected CapOptions CapOptions { get; private set; }

        /// <summary>
        /// The PublishCallbackAsync.
        /// </summary>
        /// <param name="message">The message<see cref="CapPublishedMessage"/>.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        public Task PublishCallbackAsync(CapPublishedMessage message)
        {
            return PublishAsyncInternal(message);
        }

        /// <summary>
        /// The ExecuteAsync.
        /// </summary>
        /// <param name="message">The message<see cref="CapPublishedMessage"/>.</param>
        /// <param name="transaction">The transaction<see cref="ICapTransaction"/>.</param>
        /// <param name="cancel">The cancel<see cref="CancellationToken"/>.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        protected override async Task ExecuteAsync(CapPublishedMessage message, ICapTransaction transaction = null, CancellationToken cancel = default)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // Null message or null idempotence data throws before anything is written.
            var idempotence = message.ToIdempotence(_msgPacker);

            if (idempotence == null)
            {
                throw new ArgumentNullException(nameof(idempotence));
            }

            var param = new
            {
                message.Id,
                message.Name,
                message.Content,
                message.Retries,
                message.Added,
                ExpiresAt = message.ExpiresAt ?? DateTime.Now.AddMonths(1),
                message.StatusName,
                Delay = idempotence.Delay > TimeSpan.Zero ? idempotence.Delay.TotalMilliseconds : 0,
                idempotence.BatchNo,
                idempotence.BodyMD5,
            };

            CapPublishedMessage result;

            try
            {
                // When a MySqlDBHelper is available the query goes through it and the transaction
                // argument is not used at all.
                var db = _provider.GetDBHelper<MySqlDBHelper>();

                if (db != null)
                {
                    result = await db.GetAsync<CapPublishedMessage>(PrepareSql(), param, cancellationToken: cancel);
                }
                else
                {
                    if (transaction == null)
                    {
                        // The using declaration disposes the connection when this block ends;
                        // Dapper opens a closed connection for the call and closes it again.
                        using var connection = new MySqlConnection(Options.ConnectionString);
                        result = await connection
                            .QueryFirstOrDefaultAsync<CapPublishedMessage>(new CommandDefinition(PrepareSql(), param, flags: CommandFlags.None, cancellationToken: cancel));
                    }
                    else
                    {
                        // DbTransaction may hold a plain ADO.NET transaction or an EF Core
                        // IDbContextTransaction; the latter is unwrapped with GetDbTransaction.
                        // The insert then joins the caller's transaction and commits or rolls back
                        // with the caller's work.
                        var dbTrans = transaction.DbTransaction as IDbTransaction;

                        if (dbTrans == null && transaction.DbTransaction is IDbContextTransaction dbContextTrans)
                        {
                            dbTrans = dbContextTrans.GetDbTransaction();
                        }

                        var conn = dbTrans?.Connection;

                        result = await conn
                            .QueryFirstOrDefaultAsync<CapPublishedMessage>(new CommandDefinition(PrepareSql(), param, dbTrans, flags: CommandFlags.None, cancellationToken: cancel));
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // A returned row is either the new row or an earlier eligible duplicate, whose Id and
            // stored Content replace those on the message.
            if (result != null)
            {
                message.Id = result.Id;
                message.Name = result.Name;
                message.Content = result.Content;
                message.Retries = result.Retries;
                message.Added = result.Added;
                message.ExpiresAt = result.ExpiresAt;
                message.StatusName = result.StatusName;
            }
            else
            {
                // No eligible row, such as a duplicate that already succeeded or is Running,
                // leaves Id 0 and Content empty.
                message.Id = 0;
                message.Content = string.Empty;
            }
        }

        /// <summary>
        /// The PrepareSql.
        /// </summary>
        /// <returns>The <see cref="string"/>.</returns>
        protected virtual string PrepareSql()
        {
            var sbSql = new StringBuilder();
            sbSql.AppendFormat("INSERT INTO `{0}.published` (`Id`,`Version`,`Name`,`Content`,`Retries`,`Added`,`ExpiresAt`,`Delay`,`BatchNo`,`BodyMD5`,`StatusName`)",
                Options.TableNamePrefix);
            sbSql.AppendLine();
            sbSql.AppendFormat("SELECT @Id,'{0}',@Name,@Content,@Retries,@Added,@ExpiresAt,@Delay,@BatchNo,@BodyMD5,@StatusName", CapOptions.Version);
            sbSql.AppendLine();
            // Published rows are matched on BatchNo, Name and BodyMD5 only; unlike received rows,
            // there is no Group.
            sbSql.AppendFormat("FROM dual WHERE NOT EXISTS (SELECT `Id` FROM `{0}.published` WHERE `BatchNo`=@BatchNo AND `Name`=@Name AND `BodyMD5`=@BodyMD5)", Options.TableNamePrefix);
            sbSql.AppendLine(";");
            // Only rows still Failed or Scheduled with Retries below FailedRetryCount are read
            // back, using the PublishedFullField columns.
            sbSql.AppendFormat("SELECT {0} FROM `{1}.published` WHERE `BatchNo`=@BatchNo AND `Name`=@Name AND `BodyMD5`=@BodyMD5 AND `Retries`<{2} AND (`StatusName`='{3}' OR `StatusName`='{4}');",
                new object[]
                {
                    MySqlStorage.PublishedFullField,
                    Options.TableNamePrefix,
                    CapOptions.FailedRetryCount,
                    nameof(StatusName.Failed),
                    nameof(StatusName.Scheduled),
                });

            return sbSql.ToString().Trim();
        }
    }
}
