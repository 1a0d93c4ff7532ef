using System;
using Microsoft.Extensions.DependencyInjection;

namespace VelraTro.DataAccess
{
    public static class ServiceProviderExtensions
    {
        /// <summary>
        /// Gets the registered database helper of type T, or null when none is registered.
        /// </summary>
        public static T GetDBHelper<T>(this IServiceProvider provider)
            where T : class
        {
            return provider.GetService<T>();
        }
    }
}
