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
    /// the Program class with Main, else the top-level statements (the SDK generates a Program
    /// class without Main for them).
    /// </summary>
    public static SyntaxTree FindStartup(this Compilation compilation)
    {
        var roots = compilation.SyntaxTrees.Select(tree => tree.GetRoot()).ToList();

        var root = roots.FirstOrDefault(root => ProgramRewriter.FindStartup(root) is ClassDeclarationSyntax startup && ProgramRewriter.FindConfigureServices(startup) != null)
            ?? roots.FirstOrDefault(root => ProgramRewriter.FindProgram(root) is ClassDeclarationSyntax program && ProgramRewriter.FindMain(program) != null)
            ?? roots.FirstOrDefault(root => ProgramRewriter.FindGlobalStatements(root).Any());

        return root?.SyntaxTree;
    }

    /// <summary>
    /// The type of the DefaultLayout given to the router, e.g. Layout.MainLayout of
    /// typeof(Layout.MainLayout), or null. The parameter is named by a literal or, in the source
    /// generator's code, by nameof, and the typeof may be wrapped in a type check.
    /// </summary>
    public static SyntaxNode FindMainLayout(this SyntaxNode root)
    {
        return root.DescendantNodes().OfType<ArgumentListSyntax>()
            .Where(list => list.Arguments.Any(argument => argument.Expression is LiteralExpressionSyntax literal && literal.Token.ValueText == "DefaultLayout"
                || argument.Expression is InvocationExpressionSyntax { Expression: IdentifierNameSyntax { Identifier.ValueText: "nameof" } } nameOf && nameOf.ArgumentList.GetLastToken().GetPreviousToken().ValueText == "DefaultLayout"))
            .SelectMany(list => list.Arguments.SelectMany(argument => argument.Expression.DescendantNodesAndSelf().OfType<TypeOfExpressionSyntax>()))
            .Select(type => type.Type)
            .FirstOrDefault();
    }

    public static bool IsEquivalentToWithoutWhiteSpace(this SyntaxNode node, SyntaxNode other)
    {
        return SyntaxFactory.AreEquivalent(node, other);
    }

    /// <summary>
    /// The name of the router's DefaultLayout type, e.g. MainLayout, or null.
    /// </summary>
    public static string FindMainLayout(this Compilation compilation)
    {
        foreach (var tree in compilation.SyntaxTrees)
        {
            var layout = tree.GetRoot().FindMainLayout();

            if (layout != null)
            {
                return compilation.GetSemanticModel(tree).GetTypeInfo(layout).Type?.Name;
            }
        }

        return null;
    }

    /// <summary>
    /// Removes every statement equivalent to one of the code's statements, with its line.
    /// </summary>
    public static SyntaxTree DeleteCode(this SyntaxTree tree, string code)
    {
        var text = tree.GetText();
        var changes = ParseStatements(code).SelectMany(statement => tree.FindStatements(statement))
            .Select(statement => new Microsoft.CodeAnalysis.Text.TextChange(Microsoft.CodeAnalysis.Text.TextSpan.FromBounds(text.Lines.GetLineFromPosition(statement.SpanStart).Start, statement.FullSpan.End), ""))
            .Distinct().ToList();

        return changes.Any() ? tree.WithChangedText(text.WithChanges(changes)) : tree;
    }

    /// <summary>
    /// Replaces every statement equivalent to the value with the replacement code.
    /// </summary>
    public static SyntaxTree ReplaceCode(this SyntaxTree tree, string value, string replacement)
    {
        var text = tree.GetText();
        var changes = tree.FindStatements(SyntaxFactory.ParseStatement(value))
            .Select(statement => new Microsoft.CodeAnalysis.Text.TextChange(statement.Span, replacement.Trim().Replace("\n", "\n" + Indent(text, statement))))
            .ToList();

        return changes.Any() ? tree.WithChangedText(text.WithChanges(changes)) : tree;
    }

    /// <summary>
    /// Adds a service registration after the last statement that names the selector or, without
    /// one, the last that uses an IServiceCollection; unchanged when the code is there already.
    /// </summary>
    public static SyntaxTree AddConfigure(this SyntaxTree tree, SemanticModel model, string code, string selector)
    {
        var anchor = tree.TopStatements().LastOrDefault(statement => selector != null ? statement.ToString().Contains(selector) :
            statement.DescendantNodes().OfType<ExpressionSyntax>().Any(expression => model.GetTypeInfo(expression).Type?.Name == "IServiceCollection"));

        return tree.Contains(code) || anchor == null ? tree : tree.InsertLines(anchor, code, true);
    }

    /// <summary>
    /// Adds a middleware call after the statement that has the after text, before the one that has
    /// the before text or, without either, after the last call that answers an IApplicationBuilder.
    /// </summary>
    public static SyntaxTree AddUse(this SyntaxTree tree, SemanticModel model, string code, string before, string after)
    {
        var statements = tree.TopStatements();

        if (tree.Contains(code))
        {
            return tree;
        }

        if (after != null || before != null)
        {
            var anchor = statements.FirstOrDefault(statement => statement.ToString().Contains(after ?? before));

            return anchor == null ? tree : tree.InsertLines(anchor, code, after != null);
        }

        var last = statements.OfType<ExpressionStatementSyntax>().LastOrDefault(statement => model.GetTypeInfo(statement.Expression).Type is ITypeSymbol type &&
            (type.Name == "IApplicationBuilder" || type.AllInterfaces.Any(i => i.Name == "IApplicationBuilder")));

        return last == null ? tree : tree.InsertLines(last, code, true);
    }

    /// <summary>
    /// Adds the code before the anchor statement; unchanged without the anchor.
    /// </summary>
    public static SyntaxTree AddCode(this SyntaxTree tree, string code, string anchor)
    {
        var statement = tree.FindStatements(SyntaxFactory.ParseStatement(anchor)).FirstOrDefault();

        return statement == null ? tree : tree.InsertLines(statement, code, false);
    }

    public static SyntaxTree AddImport(this SyntaxTree tree, string @namespace)
    {
        var root = (CompilationUnitSyntax)tree.GetRoot();

        if (root.Usings.Any(u => u.Name.ToString() == @namespace))
        {
            return tree;
        }

        var position = root.Usings.Any() ? root.Usings.Last().FullSpan.End : 0;

        return tree.WithChangedText(tree.GetText().Replace(position, 0, $"using {@namespace};\n"));
    }

    static IEnumerable<StatementSyntax> ParseStatements(string code)
    {
        return ((CompilationUnitSyntax)CSharpSyntaxTree.ParseText(code).GetRoot()).Members.OfType<GlobalStatementSyntax>().Select(statement => statement.Statement);
    }

    static IEnumerable<StatementSyntax> FindStatements(this SyntaxTree tree, StatementSyntax statement)
    {
        return tree.GetRoot().DescendantNodes().OfType<StatementSyntax>().Where(node => node.IsEquivalentToWithoutWhiteSpace(statement));
    }

    static bool Contains(this SyntaxTree tree, string code)
    {
        return ParseStatements(code).All(statement => tree.FindStatements(statement).Any());
    }

    /// <summary>
    /// The statements of a method body or of the top-level program, not those nested in them.
    /// </summary>
    static IEnumerable<StatementSyntax> TopStatements(this SyntaxTree tree)
    {
        return tree.GetRoot().DescendantNodes().OfType<StatementSyntax>().Where(statement => statement.Parent is GlobalStatementSyntax || statement.Parent is BlockSyntax { Parent: MethodDeclarationSyntax });
    }

    static string Indent(Microsoft.CodeAnalysis.Text.SourceText text, SyntaxNode node)
    {
        var line = text.Lines.GetLineFromPosition(node.SpanStart).ToString();

        return line.Substring(0, line.Length - line.TrimStart().Length);
    }

    /// <summary>
    /// Puts the code on lines of its own before or after the anchor, with the anchor's indent.
    /// </summary>
    static SyntaxTree InsertLines(this SyntaxTree tree, SyntaxNode anchor, string code, bool after)
    {
        var text = tree.GetText();
        var indent = Indent(text, anchor);
        var position = after ? text.Lines.GetLineFromPosition(anchor.Span.End).EndIncludingLineBreak : text.Lines.GetLineFromPosition(anchor.SpanStart).Start;
        var lines = indent + code.Trim().Replace("\n", "\n" + indent) + "\n";

        return tree.WithChangedText(text.Replace(position, 0, position == text.Length && !text.ToString().EndsWith('\n') ? "\n" + lines : lines));
    }
}
