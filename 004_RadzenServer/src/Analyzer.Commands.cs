using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Radzen.Server
{
    /// <summary>
    /// The commands of the older command endpoint, answered from the opened solution.
    /// </summary>
    public partial class Analyzer
    {
        private readonly SolutionFacade facade;

        public Analyzer(SolutionFacade facade)
        {
            this.facade = facade;
        }

        /// <summary>
        /// Opens the project and waits for its build.
        /// </summary>
        public void LoadProject(string projectPath)
        {
            facade.LoadProject(projectPath, flatProject: true).GetAwaiter().GetResult();
        }

        public async Task<IDictionary<string, object>> GetMethods(string fileName, string @namespace, string @class)
        {
            var methods = await FindMethodsAsync(facade.ServerOf(fileName).Context.Compilation, $"{@namespace}.{@class}", fileName);

            return new Dictionary<string, object> { ["methods"] = methods };
        }

        /// <summary>
        /// The type of the expression inside the class, with the usings added; with argsType it is
        /// the result of a lambda of args.
        /// </summary>
        public async Task<IDictionary<string, object>> Infer(string fileName, string @namespace, string @class, string[] usings, string resultType, string argsType, string expression)
        {
            var compilation = facade.ServerOf(fileName).Context.Compilation;
            var tree = (await GetClassDeclarationSyntax(compilation, $"{@namespace}.{@class}")).Last().SyntaxTree;
            var root = (CompilationUnitSyntax)await tree.GetRootAsync();
            var scoped = tree.WithRootAndOptions(root.AddUsings(usings.Select(name => SyntaxFactory.UsingDirective(SyntaxFactory.ParseName(name))).ToArray()), tree.Options);

            compilation = compilation.ReplaceSyntaxTree(tree, scoped);

            var type = string.IsNullOrEmpty(argsType) ? Infer(compilation, scoped, expression) : (Infer(compilation, scoped, $"({argsType} args) => {expression}") as INamedTypeSymbol)?.TypeArguments.Last();

            return new Dictionary<string, object> { ["type"] = type?.ToDisplayString() };
        }

        public Task<IDictionary<string, object>> GetSchemas()
        {
            return Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object> { ["schemas"] = facade.GetEntities() });
        }

        /// <summary>
        /// Completes at the end of the code, written as the body of a method of the class in the
        /// file's current text; the items start with the filter.
        /// </summary>
        public async Task<IDictionary<string, object>> AutoComplete(string fileName, string @namespace, string @class, string[] usings, string code, string filter)
        {
            var source = facade.ServerOf(fileName).Context.ReadFile(fileName);
            var root = (CompilationUnitSyntax)CSharpSyntaxTree.ParseText(source).GetRoot();
            var declaration = root.DescendantNodes().OfType<ClassDeclarationSyntax>().First(syntax => syntax.TryGetFullName(out var name) && name == $"{@namespace}.{@class}");
            var method = $"void __AutoComplete__() {{ {code}";
            var position = declaration.CloseBraceToken.SpanStart + method.Length;
            var text = source.Insert(declaration.CloseBraceToken.SpanStart, method + " }\n");
            var imports = string.Concat(usings.Select(name => $"using {name};\n"));

            var items = await facade.Complete(new CompletionRequest { Uri = fileName, Source = imports + text, Offset = imports.Length + position });

            return new Dictionary<string, object> { ["items"] = items.Where(item => string.IsNullOrEmpty(filter) || item.Label.StartsWith(filter, StringComparison.OrdinalIgnoreCase)).ToList() };
        }
    }
}
