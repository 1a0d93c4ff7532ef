/*
 * Checks the services that UseCapMySql and UseCapEntityFramework register: the library's storage,
 * connection and packer are resolved from the root, while the publisher and transaction holder are
 * resolved per scope.
 */
using DotNetCore.CAP;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using VelraTro.CAP.Abstractions;
using Xunit;

namespace VelraTro.CAP.MySql.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void UseCapMySql_replaces_storage_and_publisher()
        {
            using var provider = TestHost.Build();
            Assert.IsType<MySqlStorage>(provider.GetService<IStorage>());
            Assert.IsType<MySqlStorageConnection>(provider.GetService<IStorageConnection>());
            Assert.IsType<JsonMessagePacker>(provider.GetService<IMessagePacker>());

            using var scope = provider.CreateScope();
            var publisher = Assert.IsType<MySqlPublisher>(scope.ServiceProvider.GetService<ICapPublisher>());
            // Within one scope the same publisher instance serves both ICapPublisher and
            // ICallbackPublisher.
            Assert.Same(publisher, scope.ServiceProvider.GetService<ICallbackPublisher>());
            var transaction = Assert.IsType<MySqlCapTransaction>(scope.ServiceProvider.GetService<CapTransactionBase>());
            // Because the holder is the publisher's AsyncLocal value, a DbTransaction set on the
            // scoped holder reaches the publish, as PublishTests relies on.
            Assert.Same(transaction, publisher.Transaction.Value);
        }

        [Fact]
        public void UseCapEntityFramework_reads_the_connection_string_of_the_context()
        {
            using var provider = TestHost.BuildWithDbContext();
            using var scope = provider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<TestDbContext>();

            var options = provider.GetRequiredService<IOptions<MySqlOptions>>().Value;
            Assert.Equal(typeof(TestDbContext), options.DbContextType);
            // MySqlOptionsExtension reads this connection string from a context it resolves in its
            // own scope, so the value comes from the DbContext configuration, not from the
            // configure callback.
            Assert.Equal(context.Database.GetDbConnection().ConnectionString, options.ConnectionString);
        }
    }
}
