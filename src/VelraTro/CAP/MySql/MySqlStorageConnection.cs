/*
 * Concrete storage connection that adds nothing to its base; MySqlStorage returns it and the
 * container registers it.
 */
using DotNetCore.CAP;
using VelraTro.CAP.Abstractions;
using VelraTro.CAP.MySql.Abstractions;
using Microsoft.Extensions.Options;

namespace VelraTro.CAP.MySql
{
    public class MySqlStorageConnection : MySqlStorageConnectionBase
    {
        public MySqlStorageConnection(IOptions<MySqlOptions> options, IOptions<CapOptions> capOptions, IMessagePacker msgPacker)
            : base(options, capOptions, msgPacker)
        {
        }
    }
}
