using Microsoft.CodeAnalysis;
using Radzen.Design;

namespace Radzen.Server;

public partial class SolutionFacade
{
    // Filled by the databases issue (10).
    public Task<IEnumerable<Database>> GetDatabases(string fileName) => throw new NotImplementedException();
    public InferDatabaseResult InferDatabase(DatabaseService databaseService, InferDatabaseRequest request) => throw new NotImplementedException();
    public IEnumerable<Entity> GetEntities() => throw new NotImplementedException();
    public Task<IEnumerable<string>> GetRoles() => throw new NotImplementedException();
}
