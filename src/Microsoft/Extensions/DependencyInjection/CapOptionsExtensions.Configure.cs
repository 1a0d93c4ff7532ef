using System;
using DotNetCore.CAP;
using VelraTro.CAP;
using Microsoft.EntityFrameworkCore;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection
{
    public static partial class CapOptionsExtensions
    {
        /// <summary>
        /// Configures Cap to use MySql, with the idempotent storage and publisher of this library.
        /// </summary>
        /// <param name="options">The options<see cref="CapOptions"/>.</param>
        /// <param name="configure">The configure<see cref="Action{MySqlOptions}"/>.</param>
        /// <returns>The <see cref="CapOptions"/>.</returns>
        public static CapOptions UseCapMySql(this CapOptions options, Action<MySqlOptions> configure)
        {
            options.UseMySql(configure);

            // Registered after CAP's own extension so that its registrations replace the stock ones.
            options.RegisterExtension(new MySqlCapOptionsExtension());

            return options;
        }

        /// <summary>
        /// applies Cap to use Entity Framework, with the idempotent storage and publisher of this
        /// library.
        /// </summary>
        /// <typeparam name="TContext">The TContext<see cref="DbContext"/>.</typeparam>
        /// <param name="options">The options<see cref="CapOptions"/>.</param>
        /// <param name="configure">The configure<see cref="Action{EFOptions}"/>.</param>
        /// <returns>The <see cref="CapOptions"/>.</returns>
        public static CapOptions UseCapEntityFramework<TContext>(this CapOptions options, Action<EFOptions> configure)
            where TContext : DbContext
        {
            options.UseEntityFramework<TContext>(configure);
            options.RegisterExtension(new MySqlCapOptionsExtension());

            return options;
        }
    }
}
