/*
 * Checks the storage transaction against rows written by TestHost.StoreBoth. One test updates both
 * messages in a single transaction and reads the committed columns back over a separate
 * connection. The other drives IsSucceededAsync through a claim sequence on a Scheduled published
 * row and a Failed received row.
 */
using System;
using System.Threading.Tasks;
using DotNetCore.CAP;
using DotNetCore.CAP.Models;
using Microsoft.Extensions.DependencyInjection;
using VelraTro.CAP.Abstractions;
using Xunit;

namespace VelraTro.CAP.MySql.Tests
{
    public class StorageTransactionTests
    {
        [Fact]
        public async Task UpdateMessageAsync_writes_the_message_state()
        {
            using var provider = TestHost.Build();
            var (connection, published, received) = await TestHost.StoreBoth(provider);
            // The value is in whole seconds, so the comparison after the round trip does not
            // depend on how the column stores fractions.
            var expiresAt = new DateTime(2030, 1, 2, 3, 4, 5);
            published.Retries = received.Retries = 3;
            published.Content = received.Content = "{\"Done\":true}";
            published.ExpiresAt = received.ExpiresAt = expiresAt;
            published.StatusName = received.StatusName = StatusName.Succeeded;
            received.Cost = 120;

            using (var transaction = connection.CreateTransaction())
            {
                await transaction.UpdateMessageAsync(published);
                await transaction.UpdateMessageAsync(received);
                // Query opens its own connection, so the asserts below only see the new values
                // after this commit.
                await transaction.CommitAsync();
            }

            Assert.Equal((3, "{\"Done\":true}", expiresAt, StatusName.Succeeded), TestHost.Query<(int, string, DateTime, string)>("SELECT `Retries`,`Content`,`ExpiresAt`,`StatusName` FROM `cap.published` WHERE `Id`=@Id", new { published.Id }));
            Assert.Equal((3, "{\"Done\":true}", expiresAt, 120L, StatusName.Succeeded), TestHost.Query<(int, string, DateTime, long, string)>("SELECT `Retries`,`Content`,`ExpiresAt`,`Cost`,`StatusName` FROM `cap.received` WHERE `Id`=@Id", new { received.Id }));
        }

        [Fact]
        public async Task IsSucceededAsync_claims_a_scheduled_or_failed_message()
        {
            using var provider = TestHost.Build();
            var (connection, published, received) = await TestHost.StoreBoth(provider);
            // Making the received row Failed with a nonzero Cost covers the second claimable
            // state, and the Cost check below shows that the claim zeroed it.
            TestHost.Execute("UPDATE `cap.received` SET `StatusName`=@StatusName,`Cost`=7 WHERE `Id`=@Id", new { received.Id, StatusName = StatusName.Failed });

            using var transaction = (StorageTransactionBase)connection.CreateTransaction();
            await AssertClaimed("cap.published", published.Id, () => transaction.IsSucceededAsync(published));
            await AssertClaimed("cap.received", received.Id, () => transaction.IsSucceededAsync(received));
            Assert.Equal(0, TestHost.Query<long>("SELECT `Cost` FROM `cap.received` WHERE `Id`=@Id", new { received.Id }));
        }

        /// <summary>
        /// For one row, the first claim returns false and marks the row Running. A second claim on
        /// the Running row returns true, and once the row is Succeeded the claim also returns true.
        /// </summary>
        private static async Task AssertClaimed(string table, long id, Func<Task<bool>> claim)
        {
            Assert.False(await claim());
            Assert.Equal("Running", TestHost.StatusOf(table, id));

            Assert.True(await claim());
            Assert.Equal("Running", TestHost.StatusOf(table, id));

            TestHost.SetState(table, id, StatusName.Succeeded);
            Assert.True(await claim());
        }
    }
}
