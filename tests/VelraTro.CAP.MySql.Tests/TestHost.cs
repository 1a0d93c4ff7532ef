using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using DotNetCore.CAP;
using DotNetCore.CAP.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using Xunit;

// The tests share the CAP tables, and initialising them resets every Running row.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelraTro.CAP.MySql.Tests
{
    /// <summary>
    /// Builds CAP with this library as a host does, on the database that CAP_MYSQL_CONNECTION names.
    /// </summary>
    internal static class TestHost
    {
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("CAP_MYSQL_CONNECTION")
            ?? "Server=localhost;Database=cap_test;Uid=cap;Pwd=cap;";

        private static long _lastId = DateTime.UtcNow.Ticks;

        public static ServiceProvider Build(Action<IServiceCollection> configure = null, Action<CapOptions> cap = null)
        {
            var services = new ServiceCollection().AddLogging();
            configure?.Invoke(services);
            services.AddCap(cap ?? (x => x.UseCapMySql(ConnectionString)));

            var provider = services.BuildServiceProvider();
            provider.GetRequiredService<IStorage>().InitializeAsync(default).GetAwaiter().GetResult();

            return provider;
        }

        /// <summary>
        /// CAP registered through EF Core, with a DbContext on the same database.
        /// </summary>
        public static ServiceProvider BuildWithDbContext()
        {
            return Build(
                services => services.AddDbContext<TestDbContext>(x => x.UseMySql(ConnectionString, new MariaDbServerVersion(new Version(10, 11)))),
                x => x.UseCapEntityFramework<TestDbContext>());
        }

        public static long NextId()
        {
            return Interlocked.Increment(ref _lastId);
        }

        /// <summary>
        /// Cases that end a stored message's repeats: Succeeded, or Failed with the retries used up;
        /// a Failed row with retries left is taken again.
        /// </summary>
        public static readonly (int Retries, string StatusName, bool Taken)[] EndCases =
        {
            (0, StatusName.Succeeded, false),
            (49, StatusName.Failed, true),
            (50, StatusName.Failed, false),
        };

        public static string NewContent()
        {
            return JsonSerializer.Serialize(new { BatchNo = Guid.NewGuid().ToString(), UserId = "user-1" });
        }

        public static CapPublishedMessage NewPublished(string content)
        {
            return new CapPublishedMessage { Id = NextId(), Name = "test.published", Content = content, Added = DateTime.Now, StatusName = StatusName.Scheduled };
        }

        public static CapReceivedMessage NewReceived(string content)
        {
            return new CapReceivedMessage { Id = NextId(), Name = "test.received", Group = "tests", Content = content, Added = DateTime.Now, StatusName = StatusName.Scheduled };
        }

        /// <summary>
        /// Stores a new received message and publishes a new callback message, both Scheduled.
        /// </summary>
        public static async Task<(IStorageConnection, CapPublishedMessage, CapReceivedMessage)> StoreBoth(ServiceProvider provider)
        {
            var connection = provider.GetRequiredService<IStorageConnection>();
            var received = NewReceived(NewContent());
            connection.StoreReceivedMessage(received);

            var published = NewPublished(NewContent());
            using var scope = provider.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ICallbackPublisher>().PublishCallbackAsync(published);

            return (connection, published, received);
        }

        public static T Query<T>(string sql, object param = null)
        {
            using var connection = new MySqlConnection(ConnectionString);
            return connection.QueryFirstOrDefault<T>(sql, param);
        }

        /// <summary>
        /// Sets a stored message's Retries and StatusName, as an earlier run would leave them.
        /// </summary>
        public static void SetState(string table, long id, string statusName, int retries = 0)
        {
            Execute($"UPDATE `{table}` SET `Retries`=@Retries,`StatusName`=@StatusName WHERE `Id`=@Id", new { Id = id, Retries = retries, StatusName = statusName });
        }

        public static string StatusOf(string table, long id)
        {
            return Query<string>($"SELECT `StatusName` FROM `{table}` WHERE `Id`=@Id", new { Id = id });
        }

        public static void Execute(string sql, object param = null)
        {
            using var connection = new MySqlConnection(ConnectionString);
            connection.Execute(sql, param);
        }
    }

    public class TestDbContext : DbContext
    {
        public TestDbContext(DbContextOptions<TestDbContext> options) : base(options)
        {
        }
    }
}
