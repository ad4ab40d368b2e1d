/*
 * Answers Roslyn queries over a Compilation for an editor. It finds class declarations by full
 * name, along with their source base classes up to ComponentBase, or by file path. It lists
 * methods declared in those classes or base-class virtual methods that are not yet overridden, and
 * looks a method up by its display signature. It infers the type of an expression or type name by
 * adding a throwaway method or statement to a copy of the syntax tree and binding it in a new
 * compilation. Methods are identified by strings of the form Name(Type param, ...) built by
 * MethodName, so a lookup only matches when it uses the same minimize setting that produced the
 * name.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Radzen.Design;
using Radzen.Server;

namespace Radzen.Server
{
    public partial class Analyzer
    {
        /// <summary>
        /// Takes at most the first class per syntax tree whose full name equals name, so a partial
        /// class yields one part per file. Before adding a part, it recurses on the part's base
        /// type unless that base is ComponentBase, so base parts come first. For example,
        /// Pages.Index : Pages.IndexBase : ComponentBase returns the IndexBase parts, then the
        /// Index parts.
        /// </summary>
        public static async Task<List<ClassDeclarationSyntax>> GetClassDeclarationSyntax(Compilation compilation, string name)
        {
            var classDeclarations = new List<ClassDeclarationSyntax>();
            foreach (var syntaxTree in compilation.SyntaxTrees)
            {
                var root = await syntaxTree.GetRootAsync();
                var classSyntax = root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault(syntax => 
                {
                    // The bool result of TryGetFullName is ignored; the match uses whatever name
                    // it outputs.
                    syntax.TryGetFullName(out string fullName);

                    return fullName == name;
                });

                if (classSyntax != null)
                {
                    if(classSyntax.BaseList != null && classSyntax.BaseList.Types.Any()) {
                        var symbol = compilation.GetSemanticModel(syntaxTree).GetDeclaredSymbol(classSyntax);

                        // Symbol display strings are fully qualified, so this compares against
                        // Microsoft.AspNetCore.Components.ComponentBase and ends the recursion
                        // there.
                        if (symbol != null && symbol.BaseType.ToString() != typeof(ComponentBase).FullName)
                        {
                            var classes = await GetClassDeclarationSyntax(compilation, symbol.BaseType.ToString());

                            // Each part of a partial class may name the same base; its parts are added once.
                            classDeclarations.AddRange(classes.Except(classDeclarations));
                        }                        
                    }

                    // The derived part follows its bases, so callers that stop at the first match
                    // search base classes before the class itself.
                    classDeclarations.Add(classSyntax);
                }
            }

            return classDeclarations;
        }

        /// <summary>
        /// Lists methods of the class and its source base classes; fileName is used only for parts
        /// whose tree has no file path.
        /// </summary>
        public static async Task<IList<MethodData>> FindMethodsAsync(Compilation compilation, string @class, string fileName)
        {
            var classDeclarations = await GetClassDeclarationSyntax(compilation, @class);

            return GetClassDeclarationMethods(compilation, classDeclarations, fileName);
        }

        /// <summary>
        /// Merges parts from two compilations, pairing each with the compilation it came from so
        /// the caller can bind it with a matching semantic model. Every part found in compilation
        /// is kept; a part from project is added only if its file does not end in .g.cs and no part
        /// from compilation has the same file path.
        /// </summary>
        public static async Task<IEnumerable<(Compilation, ClassDeclarationSyntax)>> GetClassDeclarationsAsync(Compilation project, Compilation compilation, string @class)
        {
            List<(Compilation, ClassDeclarationSyntax)> result = new List<(Compilation, ClassDeclarationSyntax)>();

            var classDeclarationsFromProject = await GetClassDeclarationSyntax(project, @class);
            var classDeclarations = await GetClassDeclarationSyntax(compilation, @class);

            foreach (var classDeclaration in classDeclarations)
            {
                result.Add((compilation, classDeclaration));
            }

            foreach (var fromProject in classDeclarationsFromProject)
            {
                var filePath = fromProject.SyntaxTree.FilePath;

                if (!filePath.EndsWith(".g.cs") && 
                    !classDeclarations.Any(cls => cls.SyntaxTree.FilePath == filePath)) {
                    result.Add((project, fromProject));
                }
            }

            return result;
        }

        /// <summary>
        /// Only the declaration whose own full name equals the class is used; the base parts
        /// returned alongside it are skipped.
        /// </summary>
        public static async Task<IList<MethodData>> FindVirtualMethodsAsync(Compilation compilation, string @class)
        {
            var classDeclarations = await GetClassDeclarationSyntax(compilation, @class);

            // Base class parts come first; the methods are those of the requested class.
            return GetVirtualMethods(compilation, classDeclarations.FirstOrDefault(syntax => syntax.TryGetFullName(out var name) && name == @class));
        }

        /// <summary>
        /// Each class in the file, including nested ones, is compared with its own base chain, and
        /// the results are concatenated.
        /// </summary>
        public static async Task<IList<MethodData>> FindVirtualMethodsInFileAsync(Compilation compilation, string filePath)
        {
            var classDeclarations = await GetClassDeclarationsInFileAsync(compilation, filePath);

            var result = new List<MethodData>() ;

            foreach (var classDeclaration in classDeclarations)
            {
                result.AddRange(GetVirtualMethods(compilation, classDeclaration));
            }

            return result;
        }

        public static async Task<IList<MethodData>> FindMethodsInFileAsync(Compilation compilation, string filePath)
        {
            var classDeclarations = await GetClassDeclarationsInFileAsync(compilation, filePath);

            return GetClassDeclarationMethods(compilation, classDeclarations, filePath);
        }

        /// <summary>
        /// DescendantNodes also reaches methods of nested classes, so their names are listed under
        /// this class too. Each name is built minimized at the method's own position, so it
        /// reflects the usings in scope there.
        /// </summary>
        private static List<MethodData> GetClassDeclarationMethods(Compilation compilation, ClassDeclarationSyntax classDeclaration, string fileName)
        {
            var result = new List<MethodData>();

            // BuildRenderTree and the design-time __RazorDirectiveTokenHelpers__ are excluded
            // because they are generated, not user handlers.
            foreach (var method in classDeclaration.DescendantNodes().OfType<MethodDeclarationSyntax>().Where(method => !CompletionProviderService.DesignTimeHelpers.Contains(method.Identifier.ValueText)))
            {
                // In-memory trees have an empty FilePath, in which case the caller's fileName is
                // reported instead.
                var name = classDeclaration.SyntaxTree.FilePath;

                if (string.IsNullOrEmpty(name))
                {
                    name = fileName;
                }

                result.Add(new MethodData()
                {
                    Name = MethodName(compilation, method),
                    FileName = name
                });
            }

            return result;
        }

        /// <summary>
        /// Yields the chain from the immediate base upward and stops before System.Object, so
        /// Object's virtual members (ToString, Equals, GetHashCode) are never offered.
        /// </summary>
        private static IEnumerable<ITypeSymbol> GetBaseTypes(ITypeSymbol symbol)
        {
            var baseType = symbol.BaseType;
            while (baseType != null && baseType.SpecialType != SpecialType.System_Object)
            {
                yield return baseType;
                baseType = baseType.BaseType;
            }
        }

        /// <summary>
        /// Offers base-class members that the class could still override, with return type and
        /// access keyword, e.g. "protected" for OnInitialized.
        /// </summary>
        private static List<MethodData> GetVirtualMethods(Compilation compilation, ClassDeclarationSyntax classDeclaration)
        {
            var result = new List<MethodData>();

            var model = compilation.GetSemanticModel(classDeclaration.SyntaxTree);
            var symbol = model.GetDeclaredSymbol(classDeclaration);

            // Methods of this class that override something; their OverriddenMethod is compared
            // with each base candidate below.
            var overriddenMethods = symbol.GetMembers().OfType<IMethodSymbol>().Where(m => m.OverriddenMethod != null);

            // IsVirtual is false for abstract and override members, so only members declared
            // virtual in a base type are candidates. A candidate is dropped when some method of
            // this class names it as OverriddenMethod.
            foreach (var method in GetBaseTypes(symbol).SelectMany(t => t.GetMembers()).OfType<IMethodSymbol>().Where(method => method.IsVirtual && !overriddenMethods.Any(m => SymbolEqualityComparer.Default.Equals(m.OverriddenMethod, method))))
            {
                var name = classDeclaration.SyntaxTree.FilePath;

                // Types are shown minimal at the start of the class, so the file's using
                // directives shorten them.
                result.Add(new MethodData()
                {
                    Name = MethodName(model, method, classDeclaration.SpanStart),
                    ReturnType = method.ReturnType.ToMinimalDisplayString(model, classDeclaration.SpanStart),
                    FileName = name,
                    Access = SyntaxFacts.GetText(method.DeclaredAccessibility)
                });
            }

            return result;
        }

        /// <summary>
        /// Concatenates in the given order, so base-class methods precede the derived class's
        /// methods.
        /// </summary>
        private static List<MethodData> GetClassDeclarationMethods(Compilation compilation, IEnumerable<ClassDeclarationSyntax> classDeclarations, string fileName)
        {
            var result = new List<MethodData>();

            foreach (var classDeclaration in classDeclarations)
            {
                result.AddRange(GetClassDeclarationMethods(compilation, classDeclaration, fileName));
            }

            return result;
        }

        /// <summary>
        /// Path comparison is an exact string match, and classes come in document order, with an
        /// outer class before the classes nested in it.
        /// </summary>
        private static async Task<IList<ClassDeclarationSyntax>> GetClassDeclarationsInFileAsync(Compilation compilation, string filePath)
        {
            var classDeclarations = new List<ClassDeclarationSyntax>();

            foreach (var syntaxTree in compilation.SyntaxTrees)
            {
                if (syntaxTree.FilePath == filePath)
                {
                    var root = await syntaxTree.GetRootAsync();

                    classDeclarations.AddRange(root.DescendantNodes().OfType<ClassDeclarationSyntax>());
                }
            }

            return classDeclarations;
        }

        /// <summary>
        /// Resolves the declaration to its symbol and formats it at the method's own position.
        /// </summary>
        private static string MethodName(Compilation compilation, MethodDeclarationSyntax method, bool minimize = true)
		{
			var model = compilation.GetSemanticModel(method.SyntaxTree);
			var symbol = model.GetDeclaredSymbol(method);

			return MethodName(model, symbol, method.SpanStart, minimize);
		}

		/// <summary>
		/// Builds the name, then the parameter types and names, with no return type or modifiers.
		/// For example, OnClick(MouseEventArgs args) with minimize off becomes
		/// OnClick(Microsoft.AspNetCore.Components.Web.MouseEventArgs args). The format below
		/// applies only when minimize is false: it omits global:: and qualifies types with their
		/// namespaces and containing types.
		/// </summary>
		private static string MethodName(SemanticModel model, IMethodSymbol method, int position, bool minimize = true)
        {
			var format = new SymbolDisplayFormat(
				globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
				typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
				genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
                memberOptions: SymbolDisplayMemberOptions.None,
                delegateStyle: SymbolDisplayDelegateStyle.NameOnly,
                extensionMethodStyle: SymbolDisplayExtensionMethodStyle.Default,
                parameterOptions: SymbolDisplayParameterOptions.None,
                propertyStyle: SymbolDisplayPropertyStyle.NameOnly,
                localOptions: SymbolDisplayLocalOptions.None,
                kindOptions: SymbolDisplayKindOptions.None,
                miscellaneousOptions: SymbolDisplayMiscellaneousOptions.None);

			// Parameter names are part of the string, so two declarations whose parameter types
			// match but whose names differ produce different keys.
			var parameters = method.Parameters.Select(parameter => (minimize ? parameter.Type.ToMinimalDisplayString(model, position) : parameter.Type.ToDisplayString(format)) + " " + parameter.Name);

			return method.Name + "(" + string.Join(", ", parameters) + ")";
        }

        /// <summary>
        /// Compares against each method's rebuilt name, so name must be spelled exactly as
        /// MethodName produces it under the same minimize setting.
        /// </summary>
        public static MethodDeclarationSyntax GetMethodDeclarationSyntax(Compilation compilation, ClassDeclarationSyntax classDeclaration, string name, bool minimize = true)
        {
			return classDeclaration.DescendantNodes().OfType<MethodDeclarationSyntax>().FirstOrDefault(method => MethodName(compilation, method, minimize) == name);
		}

        /// <summary>
        /// Searches parts in the order GetClassDeclarationSyntax gives, so when a base and a
        /// derived class both declare the same signature, the base-class declaration is returned.
        /// </summary>
        public static async Task<MethodDeclarationSyntax> FindMethodDeclarationAsync(Compilation compilation, string @class, string method, bool minimize = true)
        {
			var classDeclarations = await GetClassDeclarationSyntax(compilation, @class);

			foreach (var classDeclaration in classDeclarations)
			{
                var result = GetMethodDeclarationSyntax(compilation, classDeclaration, method, minimize);
                
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        public static async Task<MethodDeclarationSyntax> FindMethodDeclarationInFileAsync(Compilation compilation, string fileName, string method, bool minimize = true)
        {
			var classDeclarations = await GetClassDeclarationsInFileAsync(compilation, fileName);

			foreach (var classDeclaration in classDeclarations)
			{
                var result = GetMethodDeclarationSyntax(compilation, classDeclaration, method, minimize);

                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns type shortened as it would read inside the first class of fileName. For example,
        /// System.Collections.Generic.List&lt;Shop.Order&gt; becomes List&lt;Order&gt; when the
        /// file has usings for both namespaces. If the type does not resolve but contains '(', it
        /// is treated as a fully qualified method signature and returned minimized. Otherwise the
        /// input comes back unchanged.
        /// </summary>
        public static async Task<string> Simplify(CSharpCompilation compilation, string defaultNamespace, string fileName, string type)
        {
            var classDeclarations = await GetClassDeclarationsInFileAsync(compilation, fileName);

            var classDeclaration = classDeclarations.FirstOrDefault();

            if (classDeclaration != null)
            {
                var symbol = MemberSerializer.ResolveTypeSymbol(ref compilation, defaultNamespace, type, null);

                // The model comes from the compilation the symbol was resolved in, else names of
                // its source types would not come out minimal.
				var model = compilation.GetSemanticModel(classDeclaration.SyntaxTree);

                if (symbol != null)
                {
                    return symbol.ToMinimalDisplayString(model, classDeclaration.OpenBraceToken.SpanStart);
                }
                else if (type.Contains('('))
                {
                    // Passing false matches the qualified spelling of type; the line below then
                    // returns the same method with minimized parameter types.
                    var method = await FindMethodDeclarationInFileAsync(compilation, fileName, type, false);

                    if (method != null)
                    {
                        return MethodName(compilation, method);
                    }
                }
            }

            return type;
		}

        /// <summary>
        /// Returns the expression's type as it reads inside the file's first class, or null when
        /// the file has no class or binding yields no local.
        /// </summary>
        public static async Task<string> InferAsync(CSharpCompilation compilation, string fileName, string expression)
        {
			var classDeclarations = await GetClassDeclarationsInFileAsync(compilation, fileName);

			var classDeclaration = classDeclarations.FirstOrDefault();

			if (classDeclaration != null)
			{
                var type = Infer(compilation, classDeclaration.SyntaxTree, expression, out var model);

                if (type != null)
				{
					return type.ToMinimalDisplayString(model, classDeclaration.OpenBraceToken.SpanStart);
				}
			}

			return null;
		}

        /// <summary>
        /// For a generic named type this returns its first type argument, e.g. an expression of
        /// type IEnumerable&lt;Order&gt; gives Order. A non-generic named type is returned as is,
        /// and any other kind (such as an array) gives null because the cast fails.
        /// </summary>
        public static async Task<string> InferGenericAsync(CSharpCompilation compilation, string fileName, string expression, string name)
        {
			var classDeclarations = await GetClassDeclarationsInFileAsync(compilation, fileName);

			var classDeclaration = classDeclarations.FirstOrDefault();

			if (classDeclaration != null)
			{
				var type = Infer(compilation, classDeclaration.SyntaxTree, expression, out var model) as INamedTypeSymbol;

				if (type != null)
				{
                    var argumentType = type.TypeArguments.FirstOrDefault();

                    if (argumentType != null)
                    {
					    return argumentType.ToMinimalDisplayString(model, classDeclaration.OpenBraceToken.SpanStart);
                    }
                    else
                    {
                        return type.ToMinimalDisplayString(model, classDeclaration.OpenBraceToken.SpanStart);
                    }
				}
			}

			return null;
		}
		
        /// <summary>
        /// Same inference without the semantic model.
        /// </summary>
        public static ITypeSymbol Infer(CSharpCompilation compilation, SyntaxTree syntaxTree, string expression) => Infer(compilation, syntaxTree, expression, out _);

        /// <summary>
        /// Also answers the model the type was bound in, which displays it minimal at a position of
        /// the class (the added method follows the class's members).
        /// </summary>
        public static ITypeSymbol Infer(CSharpCompilation compilation, SyntaxTree syntaxTree, string expression, out SemanticModel model)
        {
			// Wrapping the expression as the initializer of a var local makes the binder assign
			// the local the expression's type.
			var statement = SyntaxFactory.ParseStatement($"var __x__ = {expression};");

			return InferStatement(compilation, syntaxTree, statement, out model);
		}

		/// <summary>
		/// Adds a void __Infer__ method holding the statement to the first class in the tree, so
		/// the expression sees that class's members and the file's usings. The tree is then swapped
		/// into a new compilation, and the type is read back from the local named __x__. The
		/// compilation passed in is not changed.
		/// </summary>
		private static ITypeSymbol InferStatement(CSharpCompilation compilation, SyntaxTree syntaxTree, StatementSyntax statement, out SemanticModel model)
		{
			var root = syntaxTree.GetRoot();

			var classDeclaration = root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault();

			var method = SyntaxFactory.MethodDeclaration(SyntaxFactory.PredefinedType(SyntaxFactory.Token(SyntaxKind.VoidKeyword)), "__Infer__")
				.WithBody(SyntaxFactory.Block(statement)).NormalizeWhitespace();

			root = root.ReplaceNode(classDeclaration, classDeclaration.AddMembers(method));

			// The model must come from the new compilation, because the edited root belongs to the
			// tree that replaced the original there.
			model = compilation.ReplaceSyntaxTree(syntaxTree, root.SyntaxTree).GetSemanticModel(root.SyntaxTree);

			var variable = root.DescendantNodes().OfType<VariableDeclarationSyntax>().FirstOrDefault(v => v.Variables.Any(variable => variable.Identifier.ValueText == "__x__"));

			if (variable != null)
			{
				// Declarators in a method body bind to local symbols; anything else gives null.
				return model.GetDeclaredSymbol(variable.Variables[0]) is ILocalSymbol symbol ? symbol.Type : null;
			}

			return null;
		}

		/// <summary>
		/// Parsing "T __x__;" makes the binder resolve T with the file's usings and the class's
		/// scope, e.g. List&lt;Order&gt; to the full generic type symbol.
		/// </summary>
		public static ITypeSymbol InferType(CSharpCompilation compilation, SyntaxTree syntaxTree, string type)
		{
			var statement = SyntaxFactory.ParseStatement($"{type} __x__;");

			return InferStatement(compilation, syntaxTree, statement, out _);
		}

        /// <summary>
        /// Walks the compilation's own assembly symbol; onlyPublic is handed to the collector.
        /// </summary>
        public static IEnumerable<string> GetExportedTypes(CSharpCompilation compilation, bool onlyPublic)
        {
            var collector = new ExportedTypesCollector(onlyPublic);

            collector.VisitAssembly(compilation.Assembly);

            return collector.GetExportedTypes();
        }

        /// <summary>
        /// Resolves type with the file's using directives so short names work, then serializes its
        /// properties sorted by name. Returns an empty sequence when the file has no class or the
        /// type does not resolve.
        /// </summary>
        public static async Task<IEnumerable<SymbolData>> GetProperties(CSharpCompilation compilation, string defaultNamespace, string fileName, string type)
        {
            var classDeclarations = await GetClassDeclarationsInFileAsync(compilation, fileName);

            var classDeclaration = classDeclarations.FirstOrDefault();

            var usings = classDeclarations.SelectMany(c => c.SyntaxTree.GetRoot().DescendantNodes().OfType<UsingDirectiveSyntax>()).Select(@using => @using.ToString());

            if (classDeclaration != null)
            {
                var model = compilation.GetSemanticModel(classDeclaration.SyntaxTree);

                var symbol = MemberSerializer.ResolveTypeSymbol(ref compilation, defaultNamespace, type, usings);

                if (symbol != null)
                {
                    var properties = new HashSet<SymbolData>();

                    // The HashSet drops entries that SymbolData considers equal.
                    SymbolSerializer.TraverseSymbols(model, symbol.GetMembers().OfType<IPropertySymbol>().OrderBy(m => m.Name), _ => true, properties, true);

                    return properties.ToList();
                }
            }

            return Enumerable.Empty<SymbolData>();
        }


        /// <summary>
        /// Infers the type of a Razor expression by adding "var ___ = code;" to the end of
        /// BuildRenderTree, where the component's members are in scope. It then lists the
        /// properties of that type, or of its element type for collections.
        /// </summary>
        public static async Task<IEnumerable<SymbolData>> GetProperties(Compilation compilation, SyntaxTree syntaxTree, string code)
        {
            var root = await syntaxTree.GetRootAsync();

            var method = root.DescendantNodes().OfType<MethodDeclarationSyntax>().FirstOrDefault(m => m.Identifier.ValueText == "BuildRenderTree");

            // Every '@' is removed, so a Razor expression such as @orders binds as orders.
            var statement = SyntaxFactory.ParseStatement("var ___ = " + code.Replace("@", "") + ";");

            var newMethod = method.AddBodyStatements(statement);

            root = root.ReplaceNode(method, newMethod);

            var newSyntaxTree = syntaxTree.WithRootAndOptions(root, syntaxTree.Options);

            // Only the local copy is replaced; the caller's compilation stays as it was.
            compilation = compilation.ReplaceSyntaxTree(syntaxTree, newSyntaxTree);

            var model = compilation.GetSemanticModel(newSyntaxTree);

            root = await newSyntaxTree.GetRootAsync();

            var variable = root.DescendantNodes().OfType<VariableDeclaratorSyntax>().FirstOrDefault(v => v.Identifier.ValueText == "___");

			if (model.GetDeclaredSymbol(variable) is ILocalSymbol symbol)
			{
				var type = symbol.Type;

				// Collections are unwrapped to their item type. An array gives its element type,
				// and a generic type that converts implicitly to IEnumerable gives its first type
				// argument. For example, List<Order> gives Order, while Dictionary<string, Order>
				// gives string.
				if (symbol.Type is IArrayTypeSymbol arrayType)
				{
					type = arrayType.ElementType;
                }
				else if (symbol.Type is INamedTypeSymbol namedType)
                {
					if (namedType.IsGenericType)
					{
                        // This metadata name is the non-generic IEnumerable, which generic
                        // collections implement, so the conversion check covers them.
                        var baseType = compilation.GetTypeByMetadataName("System.Collections.IEnumerable");

						if (compilation.ClassifyConversion(namedType, baseType).IsImplicit)
						{
							type = namedType.TypeArguments[0];
                        }
                    }
                }

                var properties = new HashSet<SymbolData>();

                SymbolSerializer.TraverseSymbols(model, type.GetMembers().OfType<IPropertySymbol>().OrderBy(m => m.Name), _ => true, properties, true);

                return properties.ToList();
            }

            return Enumerable.Empty<SymbolData>();
        }
    }
}
