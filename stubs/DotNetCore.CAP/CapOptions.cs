// Stand-in for the CAP 2.x API, which the registry here does not serve: the options, their
// extensions and the registration that the host calls (AddCap).
using System;
using System.Collections.Generic;
using DotNetCore.CAP;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace DotNetCore.CAP
{
    /// <summary>
    /// CAP's options; extensions registered here add their services in AddCap.
    /// </summary>
    public class CapOptions
    {
        internal List<ICapOptionsExtension> Extensions { get; } = new List<ICapOptionsExtension>();

        public string Version { get; set; } = "v1";

        public int FailedRetryCount { get; set; } = 50;

        public void RegisterExtension(ICapOptionsExtension extension)
        {
            Extensions.Add(extension);
        }
    }

    public interface ICapOptionsExtension
    {
        void AddServices(IServiceCollection services);
    }

    public class EFOptions
    {
        public Type DbContextType { get; set; }
    }

    public class MySqlOptions : EFOptions
    {
        public string ConnectionString { get; set; }

        public string TableNamePrefix { get; set; } = "cap";
    }

    public static class StatusName
    {
        public const string Scheduled = nameof(Scheduled);
        public const string Succeeded = nameof(Succeeded);
        public const string Failed = nameof(Failed);
    }

    /// <summary>
    /// Configures MySqlOptions; with a DbContext type, the connection string is read from that
    /// context.
    /// </summary>
    internal class MySqlOptionsExtension : ICapOptionsExtension
    {
        private readonly Action<MySqlOptions> _configure;

        public MySqlOptionsExtension(Action<MySqlOptions> configure)
        {
            _configure = configure;
        }

        public void AddServices(IServiceCollection services)
        {
            services.Configure(_configure);
            services.AddSingleton<IConfigureOptions<MySqlOptions>>(provider => new ConfigureOptions<MySqlOptions>(options =>
            {
                if (options.DbContextType == null)
                {
                    return;
                }

                using var scope = provider.CreateScope();
                var context = (DbContext)scope.ServiceProvider.GetRequiredService(options.DbContextType);
                options.ConnectionString = context.Database.GetDbConnection().ConnectionString;
            }));
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class CapServiceCollectionExtensions
    {
        /// <summary>
        /// Configures CAP, then adds the services of every registered extension in the order they
        /// were registered.
        /// </summary>
        public static IServiceCollection AddCap(this IServiceCollection services, Action<CapOptions> setupAction)
        {
            var options = new CapOptions();
            setupAction(options);
            services.AddSingleton(Options.Options.Create(options));

            foreach (var extension in options.Extensions)
            {
                extension.AddServices(services);
            }

            return services;
        }
    }

    public static class CapMySqlOptionsExtensions
    {
        public static CapOptions UseMySql(this CapOptions options, Action<MySqlOptions> configure)
        {
            options.RegisterExtension(new MySqlOptionsExtension(configure));
            return options;
        }

        public static CapOptions UseEntityFramework<TContext>(this CapOptions options, Action<EFOptions> configure)
            where TContext : DbContext
        {
            return options.UseMySql(x =>
            {
                configure(x);
                x.DbContextType = typeof(TContext);
            });
        }
    }
}
