/*
 * Checks the MySQL storage against a live database through TestHost. Initialising must create the
 * published and received tables and move rows left Running back to Scheduled, and a received
 * message stored through the storage's own connection must land in the configured database.
 */
using System;
using System.Threading.Tasks;
using DotNetCore.CAP;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace VelraTro.CAP.MySql.Tests
{
    public class StorageTests
    {
        [Fact]
        public async Task InitializeAsync_creates_both_tables_and_puts_running_rows_back()
        {
            using var provider = TestHost.Build();
            Assert.Equal(2, TestHost.Query<int>("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name IN ('cap.published','cap.received')"));

            // Build has already run InitializeAsync, so these rows are set to Running afterwards
            // and the second call below is the one that must reset them.
            var (_, published, received) = await TestHost.StoreBoth(provider);
            TestHost.SetState("cap.received", received.Id, "Running");
            TestHost.SetState("cap.published", published.Id, "Running");
            await provider.GetRequiredService<IStorage>().InitializeAsync(default);

            Assert.Equal(StatusName.Scheduled, TestHost.StatusOf("cap.received", received.Id));
            Assert.Equal(StatusName.Scheduled, TestHost.StatusOf("cap.published", published.Id));
        }

        [Fact]
        public void GetConnection_stores_in_the_configured_database()
        {
            using var provider = TestHost.Build();
            var storage = (MySqlStorage)provider.GetRequiredService<IStorage>();

            var message = TestHost.NewReceived(TestHost.NewContent());
            var id = message.Id;
            storage.GetConnection().StoreReceivedMessage(message);

            // Storing must keep the Id taken from TestHost.NextId, and the count query then finds
            // that Id.
            Assert.Equal(id, message.Id);
            Assert.Equal(1, TestHost.Query<int>("SELECT COUNT(*) FROM `cap.received` WHERE `Id`=@Id", new { Id = id }));
        }
    }
}
