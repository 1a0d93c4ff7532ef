/*
 * Registers the MySQL implementations. It replaces any existing IStorage, IStorageConnection,
 * ICapPublisher and CapTransactionBase registrations, and adds the JSON packer only if no packer
 * is registered yet.
 */
using DotNetCore.CAP;
using VelraTro.CAP.MySql;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace VelraTro.CAP
{
    internal class MySqlCapOptionsExtension : ICapOptionsExtension
    {
        public void AddServices(IServiceCollection services)
        {
            services.TryAddSingleton<Abstractions.IMessagePacker, JsonMessagePacker>();

            services.RemoveAll<DotNetCore.CAP.IStorage>();
            services.AddSingleton<DotNetCore.CAP.IStorage, MySqlStorage>();

            services.RemoveAll<DotNetCore.CAP.IStorageConnection>();
            services.AddSingleton<IStorageConnection, MySqlStorageConnection>();

            services.RemoveAll<DotNetCore.CAP.ICapPublisher>();
            services.AddScoped<ICapPublisher, MySqlPublisher>();

            // Resolves to the same scoped MySqlPublisher instance as ICapPublisher; the cast holds
            // only while ICapPublisher stays MySqlPublisher.
            services.AddScoped<ICallbackPublisher>(provider => (MySqlPublisher)provider.GetService<ICapPublisher>());

            services.RemoveAll<CapTransactionBase>();
            services.AddScoped<CapTransactionBase, MySqlCapTransaction>();
        }
    }
}
