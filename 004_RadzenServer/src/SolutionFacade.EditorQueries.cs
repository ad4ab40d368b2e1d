using Microsoft.CodeAnalysis;
using Radzen.Design;

namespace Radzen.Server;

/// <summary>
/// What the property grid and the event editors ask of a page's code: types, symbols, methods and
/// members, from the file's editor buffer (a .razor file as its design-time generated C#).
/// </summary>
public partial class SolutionFacade
{
    public async Task<string> MinimizeType(string fileName, string type)
    {
        var server = await WhenReady(ServerOf(fileName));

        return await Analyzer.Simplify(server.GetCompilation(fileName).compilation, server.Context.DefaultRootNamespace, fileName, type);
    }

    public async Task<string> InferType(string fileName, string value) => await Analyzer.InferAsync((await WhenReady(ServerOf(fileName))).GetCompilation(fileName).compilation, fileName, value);

    public async Task<string> InferGeneric(string fileName, string value, string name) => await Analyzer.InferGenericAsync((await WhenReady(ServerOf(fileName))).GetCompilation(fileName).compilation, fileName, value, name);

    /// <summary>
    /// The symbols of the file's class from the unsaved source; with an offset (in the source) also
    /// the locals and parameters in scope there.
    /// </summary>
    public async Task<IEnumerable<SymbolData>> GetSymbols(string fileName, string token, string filter, int offset, string source)
    {
        var server = await WhenReady(ServerOf(fileName));
        var (compilation, codeDocument, tree) = server.GetCompilation(fileName, source);

        if (codeDocument != null && offset > 0)
        {
            CompletionProviderService.TryMapToProjectedDocumentPosition(codeDocument, offset, out offset);
        }

        return await SymbolSerializer.GetSymbolsAsync(server.Context.Compilation, compilation, server.Context.DefaultRootNamespace, ProjectServer.ClassOf(tree), token, filter, fileName, offset);
    }

    /// <summary>
    /// The public members of the type, from the first project that knows it.
    /// </summary>
    public async Task<IEnumerable<SymbolData>> GetSymbols(string type)
    {
        var result = new HashSet<SymbolData>(new SymbolDataEqualityComparer());

        foreach (var server in servers)
        {
            var compilation = (await WhenReady(server)).Context.Compilation;
            var symbol = MemberSerializer.ResolveTypeSymbol(ref compilation, server.Context.DefaultRootNamespace, type);

            if (symbol != null && symbol.TypeKind != TypeKind.Error)
            {
                var model = compilation.GetSemanticModel(compilation.SyntaxTrees.First());

                SymbolSerializer.TraverseSymbols(model, model.LookupSymbols(0, symbol), _ => true, result, true);

                break;
            }
        }

        return result.OrderBy(symbol => symbol.Name).ToList();
    }

    public async Task<IDictionary<string, IEnumerable<MethodSymbol>>> GetCollectionSymbols(string fileName) => await SymbolSerializer.GetCollectionSymbolsAsync((await WhenReady(ServerOf(fileName))).Context.Compilation);

    /// <summary>
    /// The methods of the page, .razor and .razor.cs alike, each with the file that declares it.
    /// </summary>
    public async Task<IEnumerable<MethodData>> GetMethods(string fileName)
    {
        var (compilation, _, tree) = (await WhenReady(ServerOf(fileName))).GetCompilation(fileName);

        return await Analyzer.FindMethodsAsync(compilation, ProjectServer.ClassOf(tree), fileName);
    }

    public async Task<IEnumerable<MethodData>> GetOverrides(string fileName) => await Analyzer.FindVirtualMethodsInFileAsync((await WhenReady(ServerOf(fileName))).GetCompilation(fileName).compilation, fileName);

    public async Task<IEnumerable<Member>> GetMembers(string fileName, string filter) => await (await WhenReady(ServerOf(fileName))).GetMembers(fileName, filter);

    public async Task<IEnumerable<SymbolData>> GetProperties(string fileName, string type)
    {
        var server = await WhenReady(ServerOf(fileName));

        return await Analyzer.GetProperties(server.GetCompilation(fileName).compilation, server.Context.DefaultRootNamespace, fileName, type);
    }

    /// <summary>
    /// The properties of the expression's type (of its element type for a collection), bound in
    /// the page's render method.
    /// </summary>
    public async Task<IEnumerable<SymbolData>> GetExpressionProperties(string fileName, string expression)
    {
        var (compilation, _, tree) = (await WhenReady(ServerOf(fileName))).GetCompilation(ProjectServer.RazorOf(fileName));

        return await Analyzer.GetProperties(compilation, tree, expression);
    }

    public async Task<IEnumerable<string>> GetCandidates(string fileName, string name, string type)
    {
        var (compilation, _, tree) = (await WhenReady(ServerOf(fileName))).GetCompilation(fileName);

        return SymbolSerializer.GetCandidates(compilation, tree, name, type);
    }
}
