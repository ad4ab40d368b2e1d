/*
 * Finds the data contexts of the opened solution by scanning every syntax tree of each built
 * project for AddDbContext<T> registrations, then uses them to list databases, describe a
 * database's schema, build entities and read identity roles. DataContexts yields each context's
 * type, its database kind and its connection-string name. DbSets lists the sets of a context, and
 * ConfigurationOf the project resolves connection names. A data source's name is the context
 * type's name without a trailing "Context". Nothing is cached, so every public call rescans the
 * trees.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Radzen.Design;

namespace Radzen.Server;

public partial class SolutionFacade
{
    /// <summary>
    /// Maps the provider call made inside AddDbContext to its database kind; a registration that
    /// calls none of these keys yields no data context.
    /// </summary>
    private static readonly Dictionary<string, DatabaseType> UseDatabase = new()
    {
        ["UseSqlServer"] = DatabaseType.MSSQL,
        ["UseMySql"] = DatabaseType.MySQL,
        ["UseNpgsql"] = DatabaseType.Postgre,
        ["UseOracle"] = DatabaseType.Oracle,
        ["UseSqlite"] = DatabaseType.SQLite,
    };

    /// <summary>
    /// The data contexts of the opened solution's projects, each once.
    /// </summary>
    public Task<IEnumerable<Database>> GetDatabases(string fileName)
    {
        // Name drops a trailing Context, so ShopContext gives Shop; the connection name may be
        // null when no constant GetConnectionString argument was found.
        var databases = DataProjects().SelectMany(project => DataContexts(project).Select(context => new Database
        {
            Name = DataSourceName(context.Type),
            ConnectionString = ConfigurationOf(project).GetConnectionString(context.Connection),
            Type = context.DatabaseType,
            Identity = IsIdentity(context.Type)
        }));

        // ToList runs the whole scan here, so the returned task is already complete.
        return Task.FromResult<IEnumerable<Database>>(databases.Distinct(new DatabaseEqualityComparer()).ToList());
    }

    /// <summary>
    /// The schema of the request's database; Selection lists the tables of the opened project's
    /// data source of that name, and CascadeDelete tells whether its data context cascades deletes.
    /// </summary>
    public InferDatabaseResult InferDatabase(DatabaseService databaseService, InferDatabaseRequest request)
    {
        IEnumerable<Table> tables;

        try
        {
            tables = databaseService.GetTables(request);
        }
        catch (Exception ex)
        {
            // Any failure while reading the schema reaches the caller as an ApplicationException
            // with the provider's message and the original exception inside.
            throw new ApplicationException(ex.Message, ex);
        }

        // When no context's data source name equals request.Name exactly, FirstOrDefault gives a
        // default tuple with a null Type, which the checks below handle.
        var context = DataProjects().SelectMany(project => DataContexts(project).Select(context => (project, context.Type))).FirstOrDefault(c => DataSourceName(c.Type) == request.Name);

        // CascadeDelete is a text search over the source of every declaration of the context type,
        // including partial declarations.
        return new InferDatabaseResult
        {
            Name = request.Name,
            Tables = tables,
            Selection = context.Type == null ? null : DbSets(context.project, context.Type).Select(set => set.MetadataName).ToList(),
            CascadeDelete = context.Type?.DeclaringSyntaxReferences.Any(r => r.GetSyntax().ToString().Contains("DeleteBehavior.Cascade")) == true
        };
    }

    /// <summary>
    /// The entities of the data contexts' sets that their data service (ShopContext's is
    /// ShopService) reads with Get{Set}, then those of the OData services.
    /// </summary>
    public IEnumerable<Entity> GetEntities()
    {
        return DataProjects().SelectMany(project =>
        {
            // Service is the context's data source name plus Service, so every set of ShopContext
            // is looked up on ShopService.
            var entities = DataContexts(project).SelectMany(context => DbSets(project, context.Type)).Select(set =>
            {
                var service = project.Compilation.GetSymbolsWithName(set.Service, SymbolFilter.Type).OfType<INamedTypeSymbol>().FirstOrDefault();

                // A set is dropped when its entity type has no source (Model is null) or the
                // service has no Get{Name} member, as in Orders without ShopService.GetOrders.
                if (set.Model == null || service?.GetMembers("Get" + set.Name).Any() != true)
                {
                    return null;
                }

                var entity = ODataParser.ParseEntity(set.Model, (INamedTypeSymbol)set.Type);

                entity.EntitySetName = set.Name;
                entity.Service = ODataParser.GetService(service, entity, ServiceType.Database, "Get" + set.Name);

                return entity;
            }).Where(entity => entity != null).ToList();

            // Only the database entities pass through Link; the OData entities are appended after
            // them.
            return ODataParser.Link(entities).Concat(new ODataParser().GetEntities(project.Compilation, ConfigurationOf(project)));
        }).ToList();
    }

    /// <summary>
    /// The role names in the AspNetRoles table of each identity data context's database. A SQLite
    /// file is found from the project's folder, as the app finds it.
    /// </summary>
    public Task<IEnumerable<string>> GetRoles()
    {
        var roles = new List<string>();

        foreach (var project in DataProjects())
        {
            foreach (var context in DataContexts(project).Where(context => IsIdentity(context.Type)))
            {
                var connectionString = ConfigurationOf(project).GetConnectionString(context.Connection);

                if (context.DatabaseType == DatabaseType.SQLite)
                {
                    // A relative SQLite Data Source is resolved against the project folder;
                    // Path.Combine keeps an absolute one unchanged.
                    var builder = new SqliteConnectionStringBuilder(connectionString);
                    builder.DataSource = Path.Combine(project.ProjectPath, builder.DataSource);
                    connectionString = builder.ToString();
                }

                // MySQL quotes identifiers with backticks and the other providers with double
                // quotes.
                var sql = context.DatabaseType == DatabaseType.MySQL ? "SELECT `Name` FROM `AspNetRoles` ORDER BY `Name`" : "SELECT \"Name\" FROM \"AspNetRoles\" ORDER BY \"Name\"";

                DatabaseService.ExecuteReader(context.DatabaseType, connectionString, sql, reader =>
                {
                    while (reader.Read())
                    {
                        roles.Add(reader.GetString(0));
                    }
                });
            }
        }

        // Each database's names arrive sorted and are concatenated; Distinct keeps the first
        // occurrence of a role found in several databases.
        return Task.FromResult<IEnumerable<string>>(roles.Distinct().ToList());
    }

    /// <summary>
    /// A null list counts as no projects, and projects without a compilation are skipped.
    /// </summary>
    private IEnumerable<ProjectContext> DataProjects() => (Context.GetProjectContexts() ?? []).Where(project => project.Compilation != null);

    private static string DataSourceName(INamedTypeSymbol context) => context.Name.EndsWith("Context") ? context.Name[..^"Context".Length] : context.Name;

    private static bool IsIdentity(INamedTypeSymbol context)
    {
        // Walks the whole base chain, so indirect subclasses count; Name carries no type
        // arguments, so IdentityDbContext<TUser> also matches.
        for (var type = context.BaseType; type != null; type = type.BaseType)
        {
            if (type.Name == "IdentityDbContext")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The data contexts the project registers with AddDbContext&lt;T&gt;(o =&gt;
    /// o.UseX(...GetConnectionString("N"))), or with o.UseX(local) where the local's initializer
    /// calls GetConnectionString("N"): T, the database type of UseX, and N.
    /// </summary>
    private static IEnumerable<(INamedTypeSymbol Type, DatabaseType DatabaseType, string Connection)> DataContexts(ProjectContext project)
    {
        foreach (var tree in project.Compilation.SyntaxTrees)
        {
            var model = project.Compilation.GetSemanticModel(tree);

            foreach (var invocation in tree.GetRoot().DescendantNodes().OfType<InvocationExpressionSyntax>())
            {
                // Matches any member call named AddDbContext with a type argument, such as
                // services.AddDbContext<ShopContext>(...), when that argument binds to a named
                // type.
                if (invocation.Expression is MemberAccessExpressionSyntax { Name: GenericNameSyntax { Identifier.Text: "AddDbContext" } name } && model.GetTypeInfo(name.TypeArgumentList.Arguments[0]).Type is INamedTypeSymbol type)
                {
                    var calls = Calls(invocation.ArgumentList).ToList();
                    // The first provider call found among the invocations nested in the arguments
                    // decides the database kind.
                    var use = calls.Select(call => call.name).FirstOrDefault(name => name != null && UseDatabase.ContainsKey(name));
                    // Handles var cs = config.GetConnectionString("Shop"); o.UseSqlServer(cs): the
                    // local's declaration is collected so that its invocations are scanned too.
                    var locals = calls.Where(call => call.name == use).SelectMany(call => call.call.ArgumentList.Arguments).Select(argument => model.GetSymbolInfo(argument.Expression).Symbol).OfType<ILocalSymbol>().SelectMany(local => local.DeclaringSyntaxReferences).ToList();
                    calls.AddRange(locals.SelectMany(reference => Calls(reference.GetSyntax())));
                    // The first GetConnectionString call supplies the name; a non-constant
                    // argument gives null.
                    var connection = calls.Where(call => call.name == "GetConnectionString").Select(call => model.GetConstantValue(call.call.ArgumentList.Arguments[0].Expression).Value as string).FirstOrDefault();

                    // Registrations with no recognized provider call are skipped, even when a
                    // connection name was found.
                    if (use != null)
                    {
                        yield return (type, UseDatabase[use], connection);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The invocations within a node, each with the name of the member it calls.
    /// </summary>
    private static IEnumerable<(InvocationExpressionSyntax call, string name)> Calls(SyntaxNode node)
    {
        // The name is null for invocations that are not member accesses, such as a plain Foo().
        return node.DescendantNodes().OfType<InvocationExpressionSyntax>().Select(call => (call, (call.Expression as MemberAccessExpressionSyntax)?.Name.Identifier.Text));
    }

    /// <summary>
    /// The DbSet properties of a data context; MetadataName is the table of the set's entity
    /// ([Table] or the set's name).
    /// </summary>
    private static IEnumerable<DbSet> DbSets(ProjectContext project, INamedTypeSymbol context)
    {
        // GetMembers returns only members declared on the context itself, and only properties
        // typed DbSet with one type argument qualify.
        return context.GetMembers().OfType<IPropertySymbol>().Where(p => p.Type is INamedTypeSymbol { Name: "DbSet", TypeArguments.Length: 1 }).Select(p =>
        {
            var type = ((INamedTypeSymbol)p.Type).TypeArguments[0];
            // Entity types from referenced assemblies have no source, which leaves SyntaxReference
            // and Model null.
            var reference = type.DeclaringSyntaxReferences.FirstOrDefault();

            // MetadataName is the first constructor argument of [Table] on the entity, as in
            // [Table("Orders")], or the property name when the attribute is absent.
            return new DbSet
            {
                Name = p.Name,
                MetadataName = type.GetAttributes().FirstOrDefault(a => a.AttributeClass?.Name == "TableAttribute")?.ConstructorArguments[0].Value as string ?? p.Name,
                Type = type,
                Service = DataSourceName(context) + "Service",
                SyntaxReference = reference,
                Model = reference != null ? project.Compilation.GetSemanticModel(reference.SyntaxTree) : null
            };
        });
    }
}
