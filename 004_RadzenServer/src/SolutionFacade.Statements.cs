using Microsoft.CodeAnalysis;
using Radzen.Design;

namespace Radzen.Server;

public partial class SolutionFacade
{
    /// <summary>
    /// The statements of the method with the signature /methods gives, from the file's editor
    /// buffer; offsets of a .razor file's @code block are mapped to the .razor text.
    /// </summary>
    public async Task<Method> GetStatements(string fileName, string method)
    {
        var (compilation, codeDocument, tree) = (await WhenReady(ServerOf(fileName))).GetCompilation(fileName);
        var declaration = await Analyzer.FindMethodDeclarationInFileAsync(compilation, fileName, method);
        Func<int, int> offset = position => ProjectServer.MapToRazor(codeDocument, position);
        var reader = new StatementReader(compilation.GetSemanticModel(tree), offset);

        return new Method
        {
            Name = method,
            Statements = declaration.Body != null ? reader.Read(declaration.Body) : reader.Read(declaration.ExpressionBody),
            Offset = offset(declaration.SpanStart),
            Length = declaration.Span.Length
        };
    }
}
