using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySql.Data.MySqlClient;

namespace VelraTro.DataAccess.MySql
{
    /// <summary>
    /// Runs queries on its own MySQL connection to the given database.
    /// </summary>
    public class MySqlDBHelper
    {
        private readonly string _connectionString;

        public MySqlDBHelper(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Returns the first row of the query, or null.
        /// </summary>
        public async Task<T> GetAsync<T>(string sql, object param, CancellationToken cancellationToken)
        {
            using var connection = new MySqlConnection(_connectionString);

            return await connection.QueryFirstOrDefaultAsync<T>(new CommandDefinition(sql, param, cancellationToken: cancellationToken));
        }
    }
}
