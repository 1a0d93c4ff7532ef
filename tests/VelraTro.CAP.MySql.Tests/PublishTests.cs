/*
 * Database tests of publishing through the registered publisher. They check that publishing is
 * deduplicated by batch, name and body hash, and that a callback publish of a repeat reuses the
 * stored row until that row ends. They also check that a publish joins the caller's ADO.NET or EF
 * Core transaction, and that with a MySqlDBHelper registered the row is written so that it
 * outlives a rollback. Each test uses fresh GUID names so that rows from other runs do not affect
 * the counts.
 */
using System;
using System.Threading.Tasks;
using DotNetCore.CAP;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using VelraTro.DataAccess.MySql;
using Xunit;

namespace VelraTro.CAP.MySql.Tests
{
    public class PublishTests
    {
        [Fact]
        public async Task PublishAsync_stores_one_row_per_batch_name_and_body()
        {
            using var provider = TestHost.Build();
            using var scope = provider.CreateScope();
            var publisher = scope.ServiceProvider.GetRequiredService<ICapPublisher>();
            var name = "order." + Guid.NewGuid();
            var batchNo = Guid.NewGuid().ToString();

            // The first two calls serialize to identical content, so their batch, name and body
            // hash match and only one row is stored; the third call differs in BatchNo and adds a
            // second row, which gives the count of 2 below.
            await publisher.PublishAsync(name, new { BatchNo = batchNo, Delay = 1500 });
            await publisher.PublishAsync(name, new { BatchNo = batchNo, Delay = 1500 });
            await publisher.PublishAsync(name, new { BatchNo = Guid.NewGuid().ToString(), Delay = 1500 });

            Assert.Equal(2, CountPublished(name));
            // The column holds 1500, the content's Delay in milliseconds.
            Assert.Equal(1500, TestHost.Query<long>("SELECT `Delay` FROM `cap.published` WHERE `Name`=@Name AND `BatchNo`=@BatchNo", new { Name = name, BatchNo = batchNo }));
        }

        [Fact]
        public async Task PublishCallbackAsync_repeat_takes_the_stored_row_until_it_ends()
        {
            using var provider = TestHost.Build();
            using var scope = provider.CreateScope();
            var callback = scope.ServiceProvider.GetRequiredService<ICallbackPublisher>();
            var content = TestHost.NewContent();
            var first = TestHost.NewPublished(content);
            await callback.PublishCallbackAsync(first);

            // Each end case sets the first row to a given status and retry count, then publishes a
            // repeat with the same content.
            foreach (var (retries, statusName, taken) in TestHost.EndCases)
            {
                TestHost.SetState("cap.published", first.Id, statusName, retries);
                var repeat = TestHost.NewPublished(content);
                await callback.PublishCallbackAsync(repeat);

                // A taken repeat takes over the first row's Id and keeps its content; otherwise
                // its Id becomes 0 and its Content becomes empty, which tells the caller to skip
                // it.
                Assert.Equal(taken ? first.Id : 0, repeat.Id);
                Assert.Equal(taken ? content : string.Empty, repeat.Content);
            }
        }

        [Fact]
        public async Task PublishAsync_joins_the_callers_ado_transaction()
        {
            using var provider = TestHost.Build();
            // Without a helper the row is written on the caller's transaction, so a rollback
            // leaves no row.
            await AssertPublishInTransaction(provider, BeginAdoTransaction, rowOutlivesRollback: false);
        }

        [Fact]
        public async Task PublishAsync_joins_the_callers_ef_transaction()
        {
            using var provider = TestHost.BuildWithDbContext();
            await AssertPublishInTransaction(provider, scoped =>
            {
                // The object handed to the publisher here is the EF Core transaction, not an
                // ADO.NET one.
                var transaction = scoped.GetRequiredService<TestDbContext>().Database.BeginTransaction();
                return (transaction, commit =>
                {
                    if (commit) transaction.Commit(); else transaction.Rollback();
                });
            }, rowOutlivesRollback: false);
        }

        [Fact]
        public async Task PublishAsync_writes_through_a_registered_db_helper()
        {
            // With a MySqlDBHelper singleton registered, the test expects the row to stay after
            // the caller rolls back, so the row is written outside that transaction.
            using var provider = TestHost.Build(services => services.AddSingleton(new MySqlDBHelper(TestHost.ConnectionString)));
            await AssertPublishInTransaction(provider, BeginAdoTransaction, rowOutlivesRollback: true);
        }

        /// <summary>
        /// Opens its own connection and transaction and returns them with a callback that commits
        /// or rolls back and then disposes the connection.
        /// </summary>
        private static (object, Action<bool>) BeginAdoTransaction(IServiceProvider scoped)
        {
            var connection = new MySqlConnection(TestHost.ConnectionString);
            connection.Open();
            var transaction = connection.BeginTransaction();
            return (transaction, commit =>
            {
                if (commit) transaction.Commit(); else transaction.Rollback();
                connection.Dispose();
            });
        }

        /// <summary>
        /// Runs rollback first, then commit, each in a fresh scope with a new name, so one case's
        /// row cannot count toward the other's. The publish happens before end(commit), and the
        /// expected count is 1 after a commit, or after a rollback when the row outlives it, and 0
        /// otherwise.
        /// </summary>
        private static async Task AssertPublishInTransaction(ServiceProvider provider, Func<IServiceProvider, (object, Action<bool>)> begin, bool rowOutlivesRollback)
        {
            foreach (var commit in new[] { false, true })
            {
                using var scope = provider.CreateScope();
                var (transaction, end) = begin(scope.ServiceProvider);
                // The scope's CapTransactionBase is the publisher's Transaction.Value (see
                // RegistrationTests), and the publisher passes it on only when DbTransaction is
                // set.
                scope.ServiceProvider.GetRequiredService<CapTransactionBase>().DbTransaction = transaction;
                var name = "order." + Guid.NewGuid();

                await scope.ServiceProvider.GetRequiredService<ICapPublisher>().PublishAsync(name, new { OrderId = 1 });
                end(commit);

                Assert.Equal(commit || rowOutlivesRollback ? 1 : 0, CountPublished(name));
            }
        }

        /// <summary>
        /// Counts rows by Name across all batches and bodies.
        /// </summary>
        private static int CountPublished(string name)
        {
            return TestHost.Query<int>("SELECT COUNT(*) FROM `cap.published` WHERE `Name`=@Name", new { Name = name });
        }
    }
}
