/*
 * Builds a static Configure(IServiceCollection services, IConfiguration configuration) method,
 * with Roslyn, from the service registrations in an app's startup code. The Find methods locate
 * the source of those registrations: a class named Program and its Main, top-level global
 * statements, a Startup class with ConfigureServices, or a static class with a method returning
 * MauiApp. CreateConfigureMethod is the shared core. It keeps statements that touch
 * IServiceCollection, passes them through MainRewriter and StatementSanitizer, adds the local
 * variables and WebApplication builder they need, and wraps them in the method. The two
 * AppendConfigureMethod overloads and RewriteConfigure place that method in a new RadzenProgram
 * class, in Program, or in place of ConfigureServices. Each returns a new, whitespace-normalized
 * root, since Roslyn trees are immutable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.CodeAnalysis.CSharp;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Radzen.Server
{
    public static class ProgramRewriter
    {
        /// <summary>
        /// Name of the class created around Configure when the app uses top-level statements
        /// instead of a Program class.
        /// </summary>
        public const string ClassName = "RadzenProgram";

        /// <summary>
        /// Returns the first class named Program anywhere under root, nested classes included, or
        /// null when there is none; only the name is compared.
        /// </summary>
        public static ClassDeclarationSyntax FindProgram(SyntaxNode root)
        {
            return root.DescendantNodes().OfType<ClassDeclarationSyntax>()
                    .Where(cls => cls.Identifier.ValueText == "Program").FirstOrDefault();
        }

        /// <summary>
        /// Matches a static class containing a static method whose return type is written exactly
        /// as MauiApp. The comparison is on source text, so a qualified
        /// Microsoft.Maui.Hosting.MauiApp does not match. Methods of nested classes also count,
        /// because DescendantNodes is searched.
        /// </summary>
        public static ClassDeclarationSyntax FindMauiProgram(SyntaxNode root)
        {
            return root.DescendantNodes().OfType<ClassDeclarationSyntax>()
                .Where(cls => cls.Modifiers.Any(m => m.ValueText == "static") && cls.DescendantNodes().OfType<MethodDeclarationSyntax>()
                .Any(method => method.Modifiers.Any(modifier => modifier.ValueText == "static") && method.ReturnType.ToString() == "MauiApp")).FirstOrDefault();
        }

        public static ClassDeclarationSyntax FindStartup(SyntaxNode root)
        {
            return root.DescendantNodes().OfType<ClassDeclarationSyntax>()
                    .Where(cls => cls.Identifier.ValueText == "Startup").FirstOrDefault();
        }

        /// <summary>
        /// Searches the trees in compilation order and returns the first Program class with its
        /// root, or (null, null) when no tree has one, so callers must check for null.
        /// </summary>
        public static async Task<(SyntaxNode root, ClassDeclarationSyntax program)> FindProgram(Microsoft.CodeAnalysis.Compilation compilation)
        {
            foreach (var tree in compilation.SyntaxTrees)
            {
                var root = await tree.GetRootAsync();

                var program = FindProgram(root);
                if (program != null)
                {
                    return (root, program);
                }
            }

            return (null, null);
        }

        /// <summary>
        /// Returns the first tree that has top-level statements, or (null, null). The statements
        /// are a lazy sequence over that root and are re-enumerated each time they are read.
        /// </summary>
        public static async Task<(CompilationUnitSyntax root, IEnumerable<GlobalStatementSyntax> globalStatements)> FindGlobalStatements(Microsoft.CodeAnalysis.Compilation compilation)
        {
	        foreach (var tree in compilation.SyntaxTrees)
            {
                var root = await tree.GetRootAsync();

                var globalStatements = FindGlobalStatements(root);
                if (globalStatements.Any())
                {
                    return (root as CompilationUnitSyntax, globalStatements);
                }
            }

            return (null, null);
        }

        /// <summary>
        /// Picks the first method named Main by name alone, without checking that it is static or
        /// what parameters it has; null if none.
        /// </summary>
        public static MethodDeclarationSyntax FindMain(ClassDeclarationSyntax program)
        {
            return program.DescendantNodes().OfType<MethodDeclarationSyntax>()
                .Where(method => method.Identifier.ValueText == "Main")
                .FirstOrDefault();
        }

        /// <summary>
        /// Unlike FindMauiProgram, neither the class nor the method has to be static here.
        /// </summary>
        public static MethodDeclarationSyntax FindCreateMauiApp(ClassDeclarationSyntax cls)
        {
            return cls.DescendantNodes().OfType<MethodDeclarationSyntax>()
                .Where(method => method.ReturnType.ToString() == "MauiApp")
                .FirstOrDefault();
        }

        public static MethodDeclarationSyntax FindConfigureServices(ClassDeclarationSyntax startup)
        {
            return startup.DescendantNodes().OfType<MethodDeclarationSyntax>()
                .Where(method => method.Identifier.ValueText == "ConfigureServices")
                .FirstOrDefault();
        }

        public static IEnumerable<GlobalStatementSyntax> FindGlobalStatements(SyntaxNode root)
        {
            return root.DescendantNodes()
                .OfType<GlobalStatementSyntax>();
        }

        /// <summary>
        /// Used for top-level statements. The generated Configure is wrapped in a new RadzenProgram
        /// class added at the end of the compilation unit, which keeps it after the top-level
        /// statements as C# requires. root must be a tree of compilation, because the semantic
        /// model is requested for it.
        /// </summary>
        public static SyntaxNode AppendConfigureMethod(Compilation compilation, CompilationUnitSyntax root, IEnumerable<GlobalStatementSyntax> globalStatements, bool overrideLifeCycle)
        {
            var model = compilation.GetSemanticModel(root.SyntaxTree);

            var statements = globalStatements.Select(s => s.Statement);

            var configureServices = CreateConfigureMethod(compilation, model, statements, overrideLifeCycle);

            var newClass = SyntaxFactory.ClassDeclaration(ClassName)
                .AddMembers(configureServices).NormalizeWhitespace();

            // NormalizeWhitespace reformats the whole returned tree, not just the added class.
            return root.AddMembers(newClass).NormalizeWhitespace();
        }

        /// <summary>
        /// Keeps a statement when any member access or argument in it has a type implicitly
        /// convertible to one of knownTypes, or when it uses a member named RegisterLicense. For
        /// builder.Services.AddScoped&lt;Foo&gt;(); the receiver builder.Services is an
        /// IServiceCollection, so the statement is kept. For app.UseRouting(); nothing converts, so
        /// it is dropped.
        /// </summary>
        static bool ValidStatement(Compilation compilation, SemanticModel model, IEnumerable<ITypeSymbol> knownTypes, StatementSyntax statement)
        {
            var memberAccesses = statement.DescendantNodesAndSelf().OfType<MemberAccessExpressionSyntax>();

            bool IsKnownType(ITypeSymbol source)
            {
                foreach (var target in knownTypes)
                {
                    // Implicit conversions include identity, so both the interface itself and any
                    // implementing type such as ServiceCollection count as known. With an empty
                    // knownTypes this always returns false.
                    if (compilation.ClassifyConversion(source, target).IsImplicit)
                    {
                        return true;
                    }
                }

                return false;
            }

            bool IsKnownMemberAccess(MemberAccessExpressionSyntax memberAccess)
            {
                // Matched by name only, without the semantic model, so any member called
                // RegisterLicense keeps its statement whatever its type.
                if (memberAccess.Name.Identifier.ValueText == "RegisterLicense")
                {
                    return true;
                }

                var expressionType = model.GetTypeInfo(memberAccess.Expression).Type;
                if (expressionType != null && IsKnownType(expressionType))
                {
                    return true;
                }

                // This catches properties whose own type is known, such as Services in
                // builder.Services.
                var nameType = model.GetTypeInfo(memberAccess.Name).Type;

                if (nameType != null && IsKnownType(nameType))
                {
                    return true;
                }

                return false;
            }

            bool IsKnownArgument(ArgumentSyntax argument)
            {
                var type = model.GetTypeInfo(argument.Expression).Type;

                if (type != null && IsKnownType(type))
                {
                    return true;
                }

                return false;
            }

            return memberAccesses.Any(IsKnownMemberAccess) || statement.DescendantNodesAndSelf().OfType<ArgumentSyntax>().Any(IsKnownArgument);
        }

        /// <summary>
        /// The body is, in order: the WebApplication builder declaration if present, the local
        /// declarations that the kept statements refer to, then the kept expression statements, so
        /// each name is declared before it is used.
        /// </summary>
        public static MethodDeclarationSyntax CreateConfigureMethod(Compilation compilation, SemanticModel model, IEnumerable<StatementSyntax> statements, bool overrideLifeCycle)
        {
            var knownTypes = new List<ITypeSymbol>();

            var iServiceCollection = compilation.GetTypeByMetadataName("Microsoft.Extensions.DependencyInjection.IServiceCollection");
            // If IServiceCollection cannot be resolved in the compilation, knownTypes stays empty
            // and only RegisterLicense statements pass the filter.
            if (iServiceCollection != null)
            {
                knownTypes.Add(iServiceCollection);
            }

            // Only expression statements are kept, so declarations and compound statements such as
            // if are dropped even when valid; when statements came from DescendantNodes, their
            // inner expression statements are still seen on their own. The regex is an unanchored
            // substring test on the rewritten text. Any statement that still contains builder.,
            // GetService, GetRequiredService, AddDefaultIdentity or AddOData after both rewriters
            // is removed.
            var services = statements.Where(statement => ValidStatement(compilation, model, knownTypes, statement))
                    .OfType<ExpressionStatementSyntax>()
                    .Select(statement => MainRewriter.Accept(statement, overrideLifeCycle))
                    .Select(statement => StatementSanitizer.Accept(statement, overrideLifeCycle))
                    .Where(statement => !System.Text.RegularExpressions.Regex.IsMatch(statement.ToString(), @"builder\.|GetService|GetRequiredService|AddDefaultIdentity|AddOData"))
                    .ToList();

            // A local declaration is brought along when one of its declared names appears as an
            // identifier in a kept statement. For example, var options = new Foo(); is kept when a
            // kept statement mentions options. Source order is preserved.
            var variables = statements
                .OfType<LocalDeclarationStatementSyntax>()
                .Where(variable => services.Any(service => service.DescendantNodes().OfType<IdentifierNameSyntax>().Any(identifier => variable.Declaration.Variables.Any(declarator => declarator.Identifier.ValueText == identifier.Identifier.ValueText))))
                .Select(variable => MainRewriter.Accept(variable, overrideLifeCycle))
                .ToList();

            var statementsCollection = new List<StatementSyntax>();

            // Only the first declarator of each declaration is checked for the name builder.
            StatementSyntax webApplicationBuilder = statements
                .OfType<LocalDeclarationStatementSyntax>()
                .FirstOrDefault(variable => variable.Declaration.Variables[0].Identifier.ValueText == "builder");

            // The Contains test is on source text, so var builder =
            // WebApplication.CreateBuilder(args); qualifies. The plain text replace turns it into
            // WebApplication.CreateBuilder(new string [] {}), since Configure has no args
            // parameter. Every occurrence of the substring args in the statement is replaced.
            if (webApplicationBuilder != null && webApplicationBuilder.ToString().Contains("WebApplication"))
            {
                webApplicationBuilder = SyntaxFactory.ParseStatement(webApplicationBuilder.ToString().Replace("args", "new string [] {}"));
                statementsCollection.Add(webApplicationBuilder);
            }

            statementsCollection.AddRange(variables);
            statementsCollection.AddRange(services);

            var body = SyntaxFactory.Block(statementsCollection);
            var modifiers = SyntaxFactory.TokenList(SyntaxFactory.Token(SyntaxKind.PublicKeyword), SyntaxFactory.Token(SyntaxKind.StaticKeyword));
            // Parameter types are written fully qualified, so the generated method needs no added
            // using directives.
            var parameterList = SyntaxFactory.ParameterList(SyntaxFactory.SeparatedList(new[]{
                SyntaxFactory.Parameter(SyntaxFactory.Identifier("services")).WithType(SyntaxFactory.ParseTypeName("Microsoft.Extensions.DependencyInjection.IServiceCollection")),
                SyntaxFactory.Parameter(SyntaxFactory.Identifier("configuration")).WithType(SyntaxFactory.ParseTypeName("Microsoft.Extensions.Configuration.IConfiguration"))
            }));

            return SyntaxFactory.MethodDeclaration(SyntaxFactory.PredefinedType(SyntaxFactory.Token(SyntaxKind.VoidKeyword)), SyntaxFactory.Identifier("Configure"))
                .WithModifiers(modifiers)
                .WithParameterList(parameterList)
                .WithBody(body)
                .NormalizeWhitespace();
        }

        /// <summary>
        /// Used for a Program class with Main, where the generated Configure is added as a new
        /// member of program. program must be a node of root for ReplaceNode to find it.
        /// </summary>
        public static SyntaxNode AppendConfigureMethod(Compilation compilation, SyntaxNode root, ClassDeclarationSyntax program, MethodDeclarationSyntax main, bool overrideLifeCycle)
        {
            var model = compilation.GetSemanticModel(root.SyntaxTree);

            // DescendantNodes includes nested statements, such as those inside blocks, lambdas or
            // if bodies, not only the top-level statements of the body. An expression-bodied
            // method has a null Body, so its expression body is searched instead.
            var statements = ((SyntaxNode)main.Body ?? main.ExpressionBody).DescendantNodes().OfType<StatementSyntax>();

            var configureServices = CreateConfigureMethod(compilation, model, statements, overrideLifeCycle);

            return root.ReplaceNode(program, program.AddMembers(configureServices)).NormalizeWhitespace();
        }

        public static SyntaxNode RewriteConfigure(Compilation compilation, SyntaxNode root, ClassDeclarationSyntax startup, MethodDeclarationSyntax configureServices, bool overrideLifeCycle)
        {
            var model = compilation.GetSemanticModel(root.SyntaxTree);

            // Statements are gathered the same way as for Main, nested ones included.
            var statements = ((SyntaxNode)configureServices.Body ?? configureServices.ExpressionBody).DescendantNodes().OfType<StatementSyntax>();

            // The result keeps the original modifiers and the name ConfigureServices. It takes the
            // generated void return type, the (services, configuration) parameters and the
            // filtered body, so the method's parameter list changes.
            var newMethod = CreateConfigureMethod(compilation, model, statements, overrideLifeCycle).WithModifiers(configureServices.Modifiers).WithIdentifier(SyntaxFactory.Identifier("ConfigureServices"));

            // configureServices must lie inside startup, and startup inside root, for the nested
            // ReplaceNode calls to find them.
            return root.ReplaceNode(startup, startup.ReplaceNode(configureServices, newMethod)).NormalizeWhitespace();
        }
    }
}
