/*
 * Database tests of how received messages are stored. A repeat with the same batch, name, body and
 * group reuses the open row. Another group gets its own row, and a row that has ended makes the
 * repeat's Id 0. The tests also check that null messages throw ArgumentNullException in the
 * storage connection, the callback publisher and the storage transaction.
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
    public class ReceivedTests
    {
        [Fact]
        public void StoreReceivedMessage_keeps_one_row_per_batch_name_and_body_until_it_ends()
        {
            using var provider = TestHost.Build();
            var connection = provider.GetRequiredService<IStorageConnection>();
            var content = TestHost.NewContent();
            var first = TestHost.NewReceived(content);
            connection.StoreReceivedMessage(first);
            // Different content makes a different message, so its Id is left as generated.
            var other = TestHost.NewReceived(TestHost.NewContent());
            var otherId = other.Id;
            connection.StoreReceivedMessage(other);

            Assert.Equal(otherId, other.Id);
            // The stored UserId is read from the content that NewContent produced.
            Assert.Equal("user-1", TestHost.Query<string>("SELECT `UserId` FROM `cap.received` WHERE `Id`=@Id", new { first.Id }));

            var repeat = TestHost.NewReceived(content);
            connection.StoreReceivedMessage(repeat);
            // Same content and group: no new row is made, and the repeat takes the stored row's
            // Id.
            Assert.Equal(first.Id, repeat.Id);

            // The same message delivered to another group is that group's own row.
            var otherGroup = TestHost.NewReceived(content);
            otherGroup.Group = "other-tests";
            var otherGroupId = otherGroup.Id;
            connection.StoreReceivedMessage(otherGroup);
            Assert.Equal((otherGroupId, "other-tests"), (otherGroup.Id, otherGroup.Group));

            // Once the row has ended, as the end cases set it, a repeat comes back with Id 0 and
            // empty Content; while it is still open, the repeat takes the row.
            foreach (var (retries, statusName, taken) in TestHost.EndCases)
            {
                TestHost.SetState("cap.received", first.Id, statusName, retries);
                repeat = TestHost.NewReceived(content);
                connection.StoreReceivedMessage(repeat);

                Assert.Equal(taken ? first.Id : 0, repeat.Id);
                Assert.Equal(taken ? content : string.Empty, repeat.Content);
            }
        }

        [Fact]
        public async Task A_null_message_throws()
        {
            using var provider = TestHost.Build();
            var connection = provider.GetRequiredService<IStorageConnection>();
            Assert.Throws<ArgumentNullException>(() => connection.StoreReceivedMessage(null));

            using var scope = provider.CreateScope();
            await Assert.ThrowsAsync<ArgumentNullException>(() => scope.ServiceProvider.GetRequiredService<ICallbackPublisher>().PublishCallbackAsync(null));

            // The cast is needed because IsSucceededAsync is declared only on
            // StorageTransactionBase.
            using var transaction = (StorageTransactionBase)connection.CreateTransaction();
            await Assert.ThrowsAsync<ArgumentNullException>(() => transaction.UpdateMessageAsync((CapPublishedMessage)null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => transaction.UpdateMessageAsync((CapReceivedMessage)null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => transaction.IsSucceededAsync((CapPublishedMessage)null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => transaction.IsSucceededAsync((CapReceivedMessage)null));
        }
    }
}
