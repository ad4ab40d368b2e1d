/*
 * Lists the databases on a server and reads one database's tables, views and, for SQL Server,
 * stored procedures into Table, Column, Relation and Parameter objects. GetDatabases runs one
 * catalog query per DatabaseType through ExecuteReader, which opens a connection with the matching
 * driver. GetTables builds EF Core design-time services for the type and reverse-engineers the
 * database into a scaffolded model. It then maps each entity type back to its database table in
 * two passes: columns first, then relations, which need every table to exist. Unique keeps the
 * navigation names it hands out from clashing with names already on an entity.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.Scaffolding.Internal;
using Microsoft.EntityFrameworkCore.Scaffolding.Metadata;
using Microsoft.EntityFrameworkCore.SqlServer.Metadata.Internal;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Radzen.Design;

namespace Radzen.Server;

/// <summary>
/// Reads database servers through the driver of each DatabaseType, and database schemas through
/// EF Core's scaffolding.
/// </summary>
public class DatabaseService
{
    public IEnumerable<string> GetDatabases(GetDatabasesRequest request)
    {
        // Filled inside the reader callback; if the query fails partway, the partly filled list is
        // dropped along with the exception.
        var result = new List<string>();

        // Oracle lists its users (schemas); SQLite, a file, lists the databases of the connection.
        var sql = request.Type switch
        {
            DatabaseType.MSSQL => "SELECT name FROM sys.databases ORDER BY name",
            DatabaseType.MySQL => "SHOW DATABASES",
            DatabaseType.Postgre => "SELECT datname FROM pg_database WHERE NOT datistemplate ORDER BY datname",
            DatabaseType.Oracle => "SELECT username FROM all_users ORDER BY username",
            _ => "SELECT name FROM pragma_database_list"
        };

        // Any driver failure, from opening the connection to reading a row, is rethrown as an
        // ApplicationException that keeps the message and carries the original as its inner
        // exception.
        try
        {
            ExecuteReader(request.Type, request.ConnectionString, sql, reader =>
            {
                while (reader.Read())
                {
                    // Only the first column is read, as a string; each query above selects a
                    // single name column.
                    result.Add(reader.GetString(0));
                }
            });
        }
        catch (Exception ex)
        {
            throw new ApplicationException(ex.Message, ex);
        }

        return result;
    }

    /// <summary>
    /// Any type without its own case, SQLite included, gets a SqliteConnection. The reader is valid
    /// only inside read: the using declarations dispose reader, command and connection as soon as
    /// read returns, so the callback must consume every row it needs.
    /// </summary>
    public static void ExecuteReader(DatabaseType type, string connectionString, string sql, Action<DbDataReader> read)
    {
        using DbConnection connection = type switch
        {
            DatabaseType.MSSQL => new SqlConnection(connectionString),
            DatabaseType.MySQL => new MySqlConnection(connectionString),
            DatabaseType.Postgre => new NpgsqlConnection(connectionString),
            DatabaseType.Oracle => new OracleConnection(connectionString),
            _ => new SqliteConnection(connectionString)
        };

        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = sql;

        using var reader = command.ExecuteReader();

        read(reader);
    }

    /// <summary>
    /// The tables and views of a database, named by the request's flags, and for MSSQL its stored
    /// procedures. Navigations take EF Core's names with UseEFNaming; otherwise a reference is named
    /// after the principal table and a collection after the dependent set (with PrefixNavigation
    /// both start with the foreign key's names), and a digit is added where a name is taken.
    /// </summary>
    public IEnumerable<Table> GetTables(InferDatabaseRequest request)
    {
        // Disposed when GetTables returns, together with every service resolved from it.
        using var services = DesignTimeServices(request.Type);

        // The database model is the raw schema as the provider reads it. The scaffolding model
        // built from it adds CLR names, shaped by the request's UseDatabaseNames and NoPluralize
        // flags.
        var database = services.GetRequiredService<IDatabaseModelFactory>().Create(request.ConnectionString, new DatabaseModelFactoryOptions());
        var model = services.GetRequiredService<IScaffoldingModelFactory>().Create(database, new ModelReverseEngineerOptions { UseDatabaseNames = request.UseDatabaseNames, NoPluralize = request.NoPluralize });
        var code = services.GetRequiredService<ICSharpHelper>();

        // Materialized so that IndexOf can find a principal's position. The tables list is built
        // in the same order, so an index into entityTypes is also an index into tables.
        var entityTypes = model.GetEntityTypes().ToList();
        // For each entity type, the member names already in use: its properties and its own name.
        // Unique adds each navigation name it hands out.
        var names = new Dictionary<IEntityType, HashSet<string>>();

        var tables = entityTypes.Select(entityType =>
        {
            // Views are matched by view name and view schema, and an entity type with no schema
            // falls back to the database's default schema. First throws if no database table
            // matches.
            var table = database.Tables.First(t => t.Name == (entityType.GetTableName() ?? entityType.GetViewName()) && t.Schema == (entityType.GetSchema() ?? entityType.GetViewSchema() ?? database.DefaultSchema));
            var key = entityType.FindPrimaryKey();

            // The entity's own name is reserved because a C# member may not share the name of its
            // enclosing type.
            names[entityType] = entityType.GetProperties().Select(p => p.Name).Append(entityType.Name).ToHashSet();

            // Where an entity has no temporal annotation, the indexer gives null, so IsTemporal is
            // false and the four names are null. GetById joins the key properties: an OrderDetail
            // keyed by OrderId and ProductId gets GetOrderDetailByOrderIdAndProductId, and a
            // keyless entity gets null.
            return new Table
            {
                Name = table.Name,
                Schema = table.Schema,
                ClrName = entityType.Name,
                EntitySetName = entityType.GetDbSetName(),
                IsView = table is DatabaseView,
                IsTemporal = entityType[SqlServerAnnotationNames.IsTemporal] is true,
                HistoryTableName = (string)entityType[SqlServerAnnotationNames.TemporalHistoryTableName],
                HistoryTableSchema = (string)entityType[SqlServerAnnotationNames.TemporalHistoryTableSchema],
                PeriodStartPropertyName = (string)entityType[SqlServerAnnotationNames.TemporalPeriodStartPropertyName],
                PeriodEndPropertyName = (string)entityType[SqlServerAnnotationNames.TemporalPeriodEndPropertyName],
                GetById = key != null ? $"Get{entityType.Name}By{string.Join("And", key.Properties.Select(p => p.Name))}" : null,
                Parameters = new List<Parameter>(),
                Columns = table.Columns.Select(column => (column, property: entityType.GetProperties().FirstOrDefault(p => p.GetColumnName() == column.Name))).Where(c => c.property != null).Select(c =>
                {
                    // Only columns paired with a property by column name reach here; a column with
                    // no matching property in the scaffolded model is left out of the table.
                    var (column, property) = c;

                    // Identity means the column's value is generated on add; Navigation marks a
                    // property that is part of a foreign key.
                    return new Column
                    {
                        Name = column.Name,
                        Type = column.StoreType,
                        Key = property.IsPrimaryKey(),
                        ClrName = property.Name,
                        ClrType = code.Reference(property.ClrType),
                        DefaultValueSql = column.DefaultValueSql,
                        ComputedColumnSql = column.ComputedColumnSql,
                        Identity = column.ValueGenerated == ValueGenerated.OnAdd,
                        Computed = column.ComputedColumnSql != null,
                        Timestamp = property.IsConcurrencyToken,
                        Precision = property.GetPrecision(),
                        Scale = property.GetScale(),
                        Required = !column.IsNullable,
                        Nullable = column.IsNullable,
                        Navigation = property.IsForeignKey()
                    };
                }).ToList()
            };
        }).ToList();

        // Relations are filled in a second pass because a foreign key's principal may be any
        // table, including one built after this one or this table itself.
        foreach (var (entityType, table) in entityTypes.Zip(tables))
        {
            table.Relations = entityType.GetForeignKeys().Select(foreignKey =>
            {
                var principal = tables[entityTypes.IndexOf(foreignKey.PrincipalEntityType)];
                // With PrefixNavigation, a key CustomerId gives the reference CustomerIdCustomer
                // on the dependent and the collection CustomerIdOrders on the principal, for a
                // dependent set named Orders. Without the flag the prefix is empty.
                var prefix = request.PrefixNavigation ? string.Concat(foreignKey.Properties.Select(p => p.Name)) : "";

                // The reference name must be unique among the dependent's members and the
                // collection name among the principal's, so each is checked against that entity's
                // name set. With UseEFNaming the scaffolded navigation names are taken as they are
                // and may be null.
                return new Relation
                {
                    ClrName = request.UseEFNaming ? foreignKey.DependentToPrincipal?.Name : Unique(prefix + principal.ClrName, names[entityType]),
                    NavigationClrName = request.UseEFNaming ? foreignKey.PrincipalToDependent?.Name : Unique(prefix + table.EntitySetName, names[foreignKey.PrincipalEntityType]),
                    ClrType = principal.ClrName,
                    ForeignKeys = foreignKey.Properties.Select(p => p.Name).ToList(),
                    PrincipalKeys = foreignKey.PrincipalKey.Properties.Select(p => p.Name).ToList(),
                    TableClrName = table.ClrName,
                    PrincipalTableClrName = principal.ClrName
                };
            }).ToList();
        }

        // Stored procedures become tables with no relations. Their result columns get identifiers
        // made from the result names, and a parameter with no size gets -1.
        if (request.Type == DatabaseType.MSSQL)
        {
            tables.AddRange(StoredProcedures.GetStoredProcedures(request.ConnectionString, request.StoredProcedures).Select(procedure => new Table
            {
                Name = procedure.Name,
                Schema = procedure.Schema,
                ClrName = procedure.SchemaAndName,
                EntitySetName = procedure.SchemaAndName,
                Parameters = procedure.Parameters.Select(p => new Parameter { Name = p.Name, ClrType = code.Reference(p.ClrType), Nullable = p.Nullable, Output = p.Output, Input = p.Input, SqlDbTypeName = p.SqlDbTypeName, Size = p.Size ?? -1 }).ToList(),
                Columns = (procedure.Result ?? new List<StoredProcedureResultProperty>()).Select(r => new Column { Name = r.Name, ClrName = Template.ToCandidateIdentifier(r.Name), Type = r.Type, ClrType = code.Reference(r.ClrType) }).ToList(),
                Relations = new List<Relation>()
            }));
        }

        return tables;
    }

    /// <summary>
    /// Tries name, then name1, name2 and so on until one can be added to taken; adding it reserves
    /// it for later calls. With taken holding Id, Customer and Order, Unique("Order") fails once
    /// and returns Order1, and a second call returns Order2.
    /// </summary>
    private static string Unique(string name, HashSet<string> taken)
    {
        var result = name;

        for (var i = 1; !taken.Add(result); i++)
        {
            result = name + i;
        }

        return result;
    }

    /// <summary>
    /// EF Core's design-time services with the provider of type. MySQL, which has no EF Core 10
    /// provider here, reads its model with MySqlDatabaseModelFactory on SQLite's services.
    /// </summary>
    private static ServiceProvider DesignTimeServices(DatabaseType type)
    {
        var services = new ServiceCollection().AddEntityFrameworkDesignTimeServices();

        if (type == DatabaseType.MySQL)
        {
            // These registrations go into the same collection that the SQLite provider's
            // design-time services are configured on below.
            services.AddSingleton<IDatabaseModelFactory, MySqlDatabaseModelFactory>().AddSingleton<IScaffoldingTypeMapper, MySqlScaffoldingTypeMapper>();
        }

        // Any type without its own case, MySQL included, configures SQLite's design-time services.
        IDesignTimeServices provider = type switch
        {
            DatabaseType.MSSQL => new Microsoft.EntityFrameworkCore.SqlServer.Design.Internal.SqlServerDesignTimeServices(),
            DatabaseType.Postgre => new Npgsql.EntityFrameworkCore.PostgreSQL.Design.Internal.NpgsqlDesignTimeServices(),
            DatabaseType.Oracle => new Oracle.EntityFrameworkCore.Design.Internal.OracleDesignTimeServices(),
            _ => new Microsoft.EntityFrameworkCore.Sqlite.Design.Internal.SqliteDesignTimeServices()
        };

        provider.ConfigureDesignTimeServices(services);

        // The caller owns the returned provider and must dispose it.
        return services.BuildServiceProvider();
    }
}
