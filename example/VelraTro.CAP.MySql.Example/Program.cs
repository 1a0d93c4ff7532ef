/*
 * Runs the path a CAP host would take against MySQL, as a console program. It registers CAP with
 * this library's storage and publisher, runs the storage's table setup, and publishes the JSON
 * given on the command line. It then stores a received message with the same content and claims it
 * through the storage transaction, marking it Succeeded only when the claim says not to skip.
 * Last, it looks both rows up by the message's idempotence fields and prints them. The received
 * row is printed only when storing did not turn its Id into 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using DotNetCore.CAP;
using DotNetCore.CAP.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MySql.Data.MySqlClient;
using VelraTro.CAP.Abstractions;

namespace VelraTro.CAP.MySql.Example
{
    /// <summary>
    /// Plays the host's part that CAP would play: registers this library, publishes a message,
    /// receives the same content, claims it and marks it Succeeded, then prints the stored rows.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Name and content are required and the group is optional; a missing argument ends the
            // program with exit code 2 before any database work.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: VelraTro.CAP.MySql.Example <name> <json content> [group]");
                return 2;
            }

            // The environment variable wins; the literal is only a local default.
            var connectionString = Environment.GetEnvironmentVariable("CAP_MYSQL_CONNECTION")
                ?? "Server=localhost;Database=cap_test;Uid=cap;Pwd=cap;";
            var services = new ServiceCollection().AddLogging();
            services.AddCap(x => x.UseCapMySql(connectionString));
            using var provider = services.BuildServiceProvider();
            // The tables must exist before the publish and store calls below write to them.
            await provider.GetRequiredService<IStorage>().InitializeAsync(default);

            var name = args[0];
            // args[1] must be valid JSON or this throws before anything is published.
            var body = JsonSerializer.Deserialize<JsonElement>(args[1]);
            using (var scope = provider.CreateScope())
            {
                // The publisher is resolved from a scope because it shares that scope's
                // transaction holder, as RegistrationTests checks.
                await scope.ServiceProvider.GetRequiredService<ICapPublisher>().PublishAsync(name, body);
            }

            // The content as the publisher stored it, so that both rows carry the same body hash.
            var content = JsonSerializer.Serialize(body);
            // StoreReceivedMessage may rewrite this Id: to the Id of a matching row that is still
            // open, or to 0 when that row has ended (see ReceivedTests). Scheduled is a state that
            // IsSucceededAsync can claim.
            var received = new CapReceivedMessage
            {
                Id = DateTime.UtcNow.Ticks,
                Name = name,
                Group = args.Length > 2 ? args[2] : "example",
                Content = content,
                Added = DateTime.Now,
                StatusName = StatusName.Scheduled,
            };
            var storageConnection = provider.GetRequiredService<IStorageConnection>();
            storageConnection.StoreReceivedMessage(received);

            // Id 0 means the stored message already ended, so it is neither claimed nor updated.
            if (received.Id != 0)
            {
                using var transaction = (StorageTransactionBase)storageConnection.CreateTransaction();
                // IsSucceededAsync sets a Scheduled or Failed row to Running and returns true when
                // the message must be skipped; only a message this call claimed is marked
                // Succeeded.
                if (!await transaction.IsSucceededAsync(received))
                {
                    received.StatusName = StatusName.Succeeded;
                    await transaction.UpdateMessageAsync(received);
                }

                await transaction.CommitAsync();
            }

            // Example: content {"BatchNo":"b-1"} gives BatchNo "b-1"; content without a top-level
            // BatchNo gives the all-zero GUID. The BodyMD5 is the hash of the whole content, so
            // together with Name it finds the row the publisher stored.
            var idempotence = provider.GetRequiredService<IMessagePacker>().Unpack(content);
            // With the default prefix "cap", the whole `cap.published` is quoted as one table name
            // and is not read as a schema and table.
            var prefix = provider.GetRequiredService<IOptions<MySqlOptions>>().Value.TableNamePrefix;
            using var connection = new MySqlConnection(connectionString);
            Print("published", connection.QueryFirstOrDefault(
                $"SELECT `Id`,`Name`,`BatchNo`,`BodyMD5`,`Delay`,`StatusName` FROM `{prefix}.published` WHERE `BatchNo`=@BatchNo AND `Name`=@Name AND `BodyMD5`=@BodyMD5",
                new { idempotence.BatchNo, Name = name, idempotence.BodyMD5 }));

            if (received.Id == 0)
            {
                Console.WriteLine("received: skipped, the message already succeeded (Id 0)");
            }
            else
            {
                Print("received", connection.QueryFirstOrDefault(
                    $"SELECT `Id`,`Name`,`BatchNo`,`BodyMD5`,`UserId`,`StatusName` FROM `{prefix}.received` WHERE `Id`=@Id",
                    new { received.Id }));
            }

            return 0;
        }

        /// <summary>
        /// Dapper's dynamic rows can be cast to IDictionary&lt;string, object&gt;, which gives
        /// output such as "published: Id=..., Name=...".
        /// </summary>
        private static void Print(string label, dynamic row)
        {
            var fields = (IDictionary<string, object>)row;
            Console.WriteLine($"{label}: " + string.Join(", ", fields.Select(x => $"{x.Key}={x.Value}")));
        }
    }
}
