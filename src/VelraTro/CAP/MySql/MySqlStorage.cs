/*
 * Extends CAP's MySQL storage so that it hands out this project's connection type and creates
 * received and published tables with idempotence columns. The two column-list constants are the
 * fields that the store SQL in MySqlStorageConnectionBase and MySqlPublisherBase selects back
 * after inserting. CreateDbTablesScript returns one batch. For each table, the batch creates the
 * table if it is absent, then moves rows left in Running back to Scheduled.
 */
using System;
using System.Text;
using DotNetCore.CAP;
using VelraTro.CAP.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace VelraTro.CAP.MySql
{
    public class MySqlStorage : DotNetCore.CAP.MySql.MySqlStorage
    {
        /// <summary>
        /// Omits Delay, BatchNo and BodyMD5, so those columns are never copied back onto a
        /// published message.
        /// </summary>
        internal const string PublishedFullField = "`Id`,`Version`,`Name`,`Content`,`Retries`,`Added`,`ExpiresAt`,`StatusName`";
        /// <summary>
        /// Adds Group but omits BatchNo, BodyMD5, UserId and Cost, so these are not read back onto
        /// received messages.
        /// </summary>
        internal const string ReceivedFullField = "`Id`,`Version`,`Name`,`Group`,`Content`,`Retries`,`Added`,`ExpiresAt`,`StatusName`";

        private readonly IOptions<CapOptions> _capOptions;
        private readonly IOptions<MySqlOptions> _options;
        private readonly IMessagePacker _msgPacker;

        public MySqlStorage(
            ILogger<MySqlStorage> logger,
            IOptions<MySqlOptions> options,
            IOptions<CapOptions> capOptions,
            IMessagePacker msgPacker)
            : base(logger, options, capOptions)
        {
            _options = options;
            _capOptions = capOptions;
            _msgPacker = msgPacker;
        }

        /// <summary>
        /// Each call creates a new connection object that shares the same options and packer.
        /// </summary>
        public IStorageConnection GetConnection()
        {
            return new MySqlStorageConnection(_options, _capOptions, _msgPacker);
        }

        /// <summary>
        /// The CreateDbTablesScript.
        /// </summary>
        /// <param name="prefix"><see cref="string"/>.</param>
        /// <returns>The <see cref="string"/>.</returns>
        protected override string CreateDbTablesScript(string prefix)
        {
            // The prefix is inserted into table names as given, so the tables are named
            // "<prefix>.received" and "<prefix>.published".
            var sbSql = new StringBuilder();

            #region Received
            sbSql.Append("CREATE TABLE IF NOT EXISTS `");
            sbSql.Append(prefix);
            sbSql.AppendLine(".received` (");
            // Id is the primary key with no auto-increment, so every row takes its Id from the @Id
            // parameter supplied by the store SQL.
            sbSql.AppendLine("`Id` BIGINT NOT NULL DEFAULT 0 COMMENT '主键',");
            sbSql.AppendLine("`Version` VARCHAR(16) NOT NULL DEFAULT '' COMMENT '版本号',");
            sbSql.AppendLine("`Name` VARCHAR(512) NOT NULL DEFAULT '' COMMENT '名称',");
            sbSql.AppendLine("`Group` VARCHAR(256) NOT NULL DEFAULT '' COMMENT '组别',");
            sbSql.AppendLine("`Content` LONGTEXT NOT NULL COMMENT '消息内容',");
            sbSql.AppendLine("`Retries` INT(11) NOT NULL DEFAULT 0 COMMENT '重试次数',");
            sbSql.AppendLine("`Added` DATETIME NOT NULL COMMENT '创建时间',");
            sbSql.AppendLine("`ExpiresAt` DATETIME NOT NULL COMMENT '过期时间',");
            sbSql.AppendLine("`BatchNo` VARCHAR(36) NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000' COMMENT '批次号',");
            sbSql.AppendLine("`BodyMD5` VARCHAR(32) NOT NULL DEFAULT '' COMMENT '消息内容 MD5',");
            sbSql.AppendLine("`UserId` VARCHAR(32) NOT NULL DEFAULT '' COMMENT '当前用户 Id',");
            sbSql.AppendLine("`Cost` BIGINT NOT NULL DEFAULT 0 COMMENT '执行耗时',");
            sbSql.AppendLine("`StatusName` VARCHAR(16) NOT NULL COMMENT '过期时间',");
            sbSql.AppendLine("PRIMARY KEY (`Id`),");
            // These indexes serve lookups by retry count, version, time and status, by expiry, and
            // by status alone.
            sbSql.AppendLine("INDEX `idx_key`(`Retries` ASC,`Version` ASC,`Added` ASC,`StatusName` ASC),");
            sbSql.AppendLine("INDEX `idx_expires_at`(`ExpiresAt` ASC),");
            sbSql.AppendLine("INDEX `idx_status`(`StatusName` ASC),");
            // This unique key backs the NOT EXISTS check in the store SQL, which cannot exclude
            // concurrent inserts by itself. Each group keeps its own row; Group is keyed by its
            // first 188 characters so the key stays within InnoDB's 3072 bytes.
            sbSql.AppendLine("UNIQUE INDEX `idx_ide_key`(`BatchNo` ASC,`Name` ASC,`Group`(188) ASC,`BodyMD5` ASC)");
            sbSql.AppendLine(") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");
            // The store SELECT and the claim UPDATE accept only Failed or Scheduled. Resetting
            // Running rows each time the script runs makes rows stuck in Running eligible again.
            sbSql.AppendLine($"UPDATE `{prefix}.received` SET `StatusName`='{nameof(StatusName.Scheduled)}' WHERE `StatusName`='Running';");
            #endregion Received

            #region Published
            sbSql.Append("CREATE TABLE IF NOT EXISTS `");
            sbSql.Append(prefix);
            sbSql.AppendLine(".published` (");
            sbSql.AppendLine("`Id` BIGINT NOT NULL DEFAULT 0 COMMENT '主键',");
            sbSql.AppendLine("`Version` VARCHAR(16) NOT NULL DEFAULT '' COMMENT '版本号',");
            sbSql.AppendLine("`Name` VARCHAR(512) NOT NULL DEFAULT '' COMMENT '名称',");
            sbSql.AppendLine("`Content` LONGTEXT NOT NULL COMMENT '消息内容',");
            sbSql.AppendLine("`Retries` INT(11) NOT NULL DEFAULT 0 COMMENT '重试次数',");
            sbSql.AppendLine("`Added` DATETIME NOT NULL COMMENT '创建时间',");
            sbSql.AppendLine("`ExpiresAt` DATETIME NOT NULL COMMENT '过期时间',");
            sbSql.AppendLine("`Delay` BIGINT NOT NULL DEFAULT 0 COMMENT '延时入队时间(毫秒)',");
            sbSql.AppendLine("`BatchNo` VARCHAR(36) NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000' COMMENT '批次号',");
            sbSql.AppendLine("`BodyMD5` VARCHAR(32) NOT NULL DEFAULT '' COMMENT '消息内容 MD5',");
            sbSql.AppendLine("`StatusName` VARCHAR(16) NOT NULL COMMENT '过期时间',");
            sbSql.AppendLine("PRIMARY KEY (`Id`),");
            // Leads with Name, unlike the received table's idx_key, which leads with Retries.
            sbSql.AppendLine("INDEX `idx_key`(`Name` ASC,`Version` ASC,`StatusName` ASC,`Retries` ASC,`Added` ASC),");
            sbSql.AppendLine("INDEX `idx_expires_at`(`ExpiresAt` ASC),");
            sbSql.AppendLine("INDEX `idx_status`(`StatusName` ASC),");
            // At four bytes per utf8mb4 character, BatchNo, Name and BodyMD5 take 144, 2048 and
            // 128 bytes (2320 in all), which fits under the 3072-byte limit without a prefix
            // length.
            sbSql.AppendLine("UNIQUE INDEX `idx_ide_key`(`BatchNo` ASC,`Name` ASC,`BodyMD5` ASC)");
            sbSql.AppendLine(") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");
            // Same Running-to-Scheduled reset as for received rows.
            sbSql.AppendLine($"UPDATE `{prefix}.published` SET `StatusName`='{nameof(StatusName.Scheduled)}' WHERE `StatusName`='Running';");
            #endregion Published

            return sbSql.ToString().Trim();
        }
    }
}
