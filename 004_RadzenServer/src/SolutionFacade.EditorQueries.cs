using Microsoft.CodeAnalysis;
using Radzen.Design;

namespace Radzen.Server;

public partial class SolutionFacade
{
    // Filled by the editor queries issue (5).
    public Task<string> MinimizeType(string fileName, string type) => throw new NotImplementedException();
    public Task<string> InferType(string fileName, string value) => throw new NotImplementedException();
    public Task<string> InferGeneric(string fileName, string value, string name) => throw new NotImplementedException();
    public Task<IEnumerable<SymbolData>> GetSymbols(string fileName, string token, string filter, int offset, string source) => throw new NotImplementedException();
    public Task<IEnumerable<SymbolData>> GetSymbols(string type) => throw new NotImplementedException();
    public Task<IDictionary<string, IEnumerable<MethodSymbol>>> GetCollectionSymbols(string fileName) => throw new NotImplementedException();
    public Task<IEnumerable<MethodData>> GetMethods(string fileName) => throw new NotImplementedException();
    public Task<IEnumerable<MethodData>> GetOverrides(string fileName) => throw new NotImplementedException();
    public Task<IEnumerable<Member>> GetMembers(string fileName, string filter) => throw new NotImplementedException();
    public Task<IEnumerable<SymbolData>> GetProperties(string fileName, string type) => throw new NotImplementedException();
    public Task<IEnumerable<SymbolData>> GetExpressionProperties(string fileName, string expression) => throw new NotImplementedException();
    public IEnumerable<string> GetCandidates(string fileName, string name, string type) => throw new NotImplementedException();
}
