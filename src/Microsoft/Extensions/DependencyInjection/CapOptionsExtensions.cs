using DotNetCore.CAP;
using VelraTro.CAP;
using Microsoft.EntityFrameworkCore;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection
{
    public static partial class CapOptionsExtensions
    {
        /// <summary>
        /// Configures Cap to use MySql with the given connection string.
        /// </summary>
        /// <param name="options">The options<see cref="CapOptions"/>.</param>
        /// <param name="connectionString">The connectionString<see cref="string"/>.</param>
        /// <returns>The <see cref="CapOptions"/>.</returns>
        public static CapOptions UseCapMySql(this CapOptions options, string connectionString)
        {
            // Overload with a fixed connection string; every other MySQL option stays at the
            // default set by the delegate overload.
            return options.UseCapMySql(opt => { opt.ConnectionString = connectionString; });
        }

        /// <summary>
        /// applies Cap to use Entity Framework.
        /// </summary>
        /// <typeparam name="TContext">The TContext<see cref="DbContext"/>.</typeparam>
        /// <param name="options">The options<see cref="CapOptions"/>.</param>
        /// <returns>The <see cref="CapOptions"/>.</returns>
        public static CapOptions UseCapEntityFramework<TContext>(this CapOptions options)
            where TContext : DbContext
        {
            // The empty delegate keeps all EF options at their defaults, so only the context type
            // is registered.
            return options.UseCapEntityFramework<TContext>(opt =>
            {
            });
        }
    }
}
