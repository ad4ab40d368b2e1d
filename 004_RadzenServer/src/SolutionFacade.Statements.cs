using Microsoft.CodeAnalysis;
using Radzen.Design;

namespace Radzen.Server;

public partial class SolutionFacade
{
    // Filled by the statements issue (7).
    public Task<IEnumerable<Statement>> GetStatements(string fileName, string method) => throw new NotImplementedException();
}
