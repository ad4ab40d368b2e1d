using System.Data.Common;
using Radzen.Design;

namespace Radzen.Server;

/// <summary>
/// Reads database servers through the driver of each DatabaseType.
/// </summary>
public class DatabaseService
{
    // Filled by the databases issue (10).
    public IEnumerable<string> GetDatabases(GetDatabasesRequest request) => throw new NotImplementedException();

    public static void ExecuteReader(DatabaseType type, string connectionString, string sql, Action<DbDataReader> read) => throw new NotImplementedException();
}
