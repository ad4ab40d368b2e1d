/*
 * Enumerates five database kinds; member order fixes their numeric values.
 */
namespace Radzen.Design;

public enum DatabaseType
{
    MSSQL,
    MySQL,
    Postgre,
    Oracle,
    SQLite
}
