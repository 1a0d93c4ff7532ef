/*
 * Stores an incoming message in the MySQL "received" table without duplicating it, then loads the
 * stored row back onto the message. StoreReceivedMessage builds query parameters from the message
 * and from the idempotence data that ToIdempotence derives with the injected packer. It runs the
 * SQL from PrepareStoreReceivedMessageSql on a new connection and blocks until it finishes. It
 * then either copies the returned row onto the message, or sets Id to 0 and empties Content.
 * CapOptions is captured in the constructor and supplies the version and retry limit that are
 * written into that SQL. CreateTransaction passes this connection to MySqlStorageTransaction,
 * which reads its Options.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dapper;
using DotNetCore.CAP;
using DotNetCore.CAP.Models;
using VelraTro.CAP.Abstractions;
using VelraTro.CAP.Models;
using Microsoft.Extensions.Options;
using MySql.Data.MySqlClient;

// ReSharper disable once CheckNamespace
namespace VelraTro.CAP.MySql.Abstractions
{
    public abstract class MySqlStorageConnectionBase : DotNetCore.CAP.MySql.MySqlStorageConnection, IStorageConnection
    {
        private readonly IMessagePacker _msgPacker;

        public MySqlStorageConnectionBase(IOptions<MySqlOptions> options, IOptions<CapOptions> capOptions, IMessagePacker msgPacker)
            : base(options, capOptions)
        {
            CapOptions = capOptions.Value;
            _msgPacker = msgPacker;
        }

        /// <summary>
        /// Gets the value of CapOptions.
        /// </summary>
        protected CapOptions CapOptions { get; private set; }

        /// <summary>
        /// The CreateTransaction.
        /// </summary>
        /// <returns>The <see cref="IStorageTransaction"/>.</returns>
        public IStorageTransaction CreateTransaction()
        {
            return new MySqlStorageTransaction(this);
        }

        /// <summary>
        /// The StoreReceivedMessage.
        /// </summary>
        /// <param name="message">The message<see cref="CapReceivedMessage"/>.</param>
        public void StoreReceivedMessage(CapReceivedMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // Both a null message and a null idempotence result stop the store with
            // ArgumentNullException before any database work.
            var idempotence = message.ToIdempotence(_msgPacker);

            if (idempotence == null)
            {
                throw new ArgumentNullException(nameof(idempotence));
            }

            var param = new
            {
                message.Id,
                message.Name,
                message.Group,
                message.Content,
                message.Retries,
                message.Added,
                ExpiresAt = message.ExpiresAt ?? DateTime.Now.AddMonths(1),
                message.StatusName,
                idempotence.BatchNo,
                idempotence.BodyMD5,
                UserId = idempotence.UserId ?? string.Empty,
            };

            // Stays null when the trailing SELECT finds no row that is still eligible.
            CapReceivedMessage result = null;

            using (var connection = new MySqlConnection(Options.ConnectionString))
            {
                // The method is synchronous, so the async query is waited on. The INSERT yields no
                // rows, so the row read back comes from the trailing SELECT in the same batch.
                result = connection.QueryFirstOrDefaultAsync<CapReceivedMessage>(PrepareStoreReceivedMessageSql(), param).GetAwaiter().GetResult();
            }

            // A row comes back when a row with this BatchNo, Name, Group and BodyMD5 is Failed or
            // Scheduled with retries left. That may be an earlier duplicate, in which case its Id
            // and Content replace the incoming values.
            if (result != null)
            {
                message.Id = result.Id;
                message.Name = result.Name;
                message.Group = result.Group;
                message.Content = result.Content;
                message.Retries = result.Retries;
                message.Added = result.Added;
                message.ExpiresAt = result.ExpiresAt;
                message.StatusName = result.StatusName;
            }
            else
            {
                // No eligible row means the duplicate already ran, is Running, or has used up its
                // retries; Id 0 and empty Content are left on the message in that case.
                message.Id = 0;
                message.Content = string.Empty;
            }
        }

        /// <summary>
        /// The PrepareStoreReceivedMessageSql.
        /// </summary>
        /// <returns>The <see cref="string"/>.</returns>
        protected virtual string PrepareStoreReceivedMessageSql()
        {
            var sbSql = new StringBuilder();
            // INSERT ... SELECT FROM dual WHERE NOT EXISTS inserts only when no row shares the
            // four idempotence columns. Version is written in as a literal, and Cost always starts
            // at 0.
            sbSql.AppendFormat("INSERT INTO `{0}.received` (`Id`,`Version`,`Name`,`Group`,`Content`,`Retries`,`Added`,`ExpiresAt`,`BatchNo`,`BodyMD5`,`UserId`,`Cost`,`StatusName`)",
                Options.TableNamePrefix);
            sbSql.AppendLine();
            sbSql.AppendFormat("SELECT @Id,'{0}',@Name,@Group,@Content,@Retries,@Added,@ExpiresAt,@BatchNo,@BodyMD5,@UserId,0,@StatusName", CapOptions.Version);
            sbSql.AppendLine();
            sbSql.AppendLine("FROM dual WHERE");
            sbSql.AppendFormat("NOT EXISTS (SELECT `Id` FROM `{0}.received` WHERE `BatchNo`=@BatchNo AND `Name`=@Name AND `Group`=@Group AND `BodyMD5`=@BodyMD5)", Options.TableNamePrefix);
            sbSql.AppendLine(";");
            // With FailedRetryCount 50 the filter is Retries<50, so a row on its 50th retry is no
            // longer returned; only ReceivedFullField columns are read back.
            sbSql.AppendFormat("SELECT {0} FROM `{1}.received` WHERE `BatchNo`=@BatchNo AND `Name`=@Name AND `Group`=@Group AND `BodyMD5`=@BodyMD5 AND `Retries`<{2} AND (`StatusName`='{3}' OR `StatusName`='{4}');",
                new object[]
                {
                    MySqlStorage.ReceivedFullField,
                    Options.TableNamePrefix,
                    CapOptions.FailedRetryCount,
                    nameof(StatusName.Failed),
                    nameof(StatusName.Scheduled),
                });

            // Trim drops the trailing newline left by the last AppendLine.
            return sbSql.ToString().Trim();
        }
    }
}
