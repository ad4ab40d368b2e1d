using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Radzen.Server;

/// <summary>
/// Finds the places of an app that code generation and the design canvas edit or read.
/// </summary>
public static class CompilationExtensions
{
    public static INamedTypeSymbol FindSymbol(this Compilation compilation, string fullName)
    {
        return compilation.GetTypeByMetadataName(fullName);
    }

    /// <summary>
    /// The tree that registers the app's services: the Startup class with ConfigureServices, else
    /// the Program class, else the top-level statements.
    /// </summary>
    public static SyntaxTree FindStartup(this Compilation compilation)
    {
        var roots = compilation.SyntaxTrees.Select(tree => tree.GetRoot()).ToList();

        var root = roots.FirstOrDefault(root => ProgramRewriter.FindStartup(root) is ClassDeclarationSyntax startup && ProgramRewriter.FindConfigureServices(startup) != null)
            ?? roots.FirstOrDefault(root => ProgramRewriter.FindProgram(root) != null)
            ?? roots.FirstOrDefault(root => ProgramRewriter.FindGlobalStatements(root).Any());

        return root?.SyntaxTree;
    }

    /// <summary>
    /// The type of the DefaultLayout given to the router, e.g. Layout.MainLayout of
    /// typeof(Layout.MainLayout), also inside the TypeCheck call Razor code wraps it in, or null.
    /// </summary>
    public static SyntaxNode FindMainLayout(this SyntaxNode root)
    {
        return root.DescendantNodes().OfType<ArgumentListSyntax>()
            .Where(list => list.Arguments.Any(argument => argument.Expression is LiteralExpressionSyntax literal && literal.Token.ValueText == "DefaultLayout"))
            .SelectMany(list => list.Arguments.SelectMany(argument => argument.Expression.DescendantNodesAndSelf()).OfType<TypeOfExpressionSyntax>())
            .Select(type => type.Type)
            .FirstOrDefault();
    }

    public static bool IsEquivalentToWithoutWhiteSpace(this SyntaxNode node, SyntaxNode other)
    {
        return SyntaxFactory.AreEquivalent(node, other);
    }

    // Filled by the templates issue (8).
    public static string FindMainLayout(this Compilation compilation) => throw new NotImplementedException();
    public static SyntaxTree DeleteCode(this SyntaxTree tree, string code) => throw new NotImplementedException();
    public static SyntaxTree ReplaceCode(this SyntaxTree tree, string value, string replacement) => throw new NotImplementedException();
    public static SyntaxTree AddConfigure(this SyntaxTree tree, SemanticModel model, string code, string selector) => throw new NotImplementedException();
    public static SyntaxTree AddUse(this SyntaxTree tree, SemanticModel model, string code, string before, string after) => throw new NotImplementedException();
    public static SyntaxTree AddCode(this SyntaxTree tree, string code, string anchor) => throw new NotImplementedException();
    public static SyntaxTree AddImport(this SyntaxTree tree, string @namespace) => throw new NotImplementedException();
}
