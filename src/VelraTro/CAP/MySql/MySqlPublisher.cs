/*
 * Concrete publisher that, when built, places the scoped CapTransactionBase from the provider into
 * the inherited Transaction.
 */
using System;
using DotNetCore.CAP;
using VelraTro.CAP;
using Microsoft.Extensions.DependencyInjection;

namespace VelraTro.CAP.MySql
{
    public class MySqlPublisher : MySqlPublisherBase
    {
        public MySqlPublisher(IServiceProvider provider) : base(provider)
        {
            Transaction.Value = provider.GetService<CapTransactionBase>();
        }
    }
}
