using Microsoft.CodeAnalysis;
using Radzen.Design;

namespace Radzen.Server;

public partial class SolutionFacade
{
    // Filled by the code editor issue (6).
    public Task<IEnumerable<CompletionItem>> Complete(CompletionRequest request) => throw new NotImplementedException();
    public Task<CompletionItem> Resolve(ResolveRequest request) => throw new NotImplementedException();
    public Task<QuickInfoResponse> QuickInfo(SignatureRequest request) => throw new NotImplementedException();
    public Task<object> Signature(SignatureRequest request) => throw new NotImplementedException();
    public Task<IEnumerable<string>> GetActions(string fileName, string source, TextRange range) => throw new NotImplementedException();
    public Task<object> Action(string fileName, string source, TextRange range, string action) => throw new NotImplementedException();
    public Task<object> GetDiagnostics(Request request) => throw new NotImplementedException();
}
