/*
 * Returns the given connection string re-serialized with AllowUserVariables switched on, keeping
 * its other parsed settings.
 */
using MySql.Data.MySqlClient;

namespace Jiaowu.Api.Infrastructure.Persistence;

public static class MySqlConnectionStringPolicy
{
    public static string ForApplication(string connectionString)
    {
        return new MySqlConnectionStringBuilder(connectionString)
        {
            AllowUserVariables = true
        }.ConnectionString;
    }
}
