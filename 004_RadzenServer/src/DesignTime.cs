/*
 * Rewrites Roslyn syntax trees of Blazor component classes so they can be compiled and run at
 * design time. CompilationPreparator strips lifecycle methods and single-line doc comments, and
 * also strips Parameter and CascadingParameter attributes unless told not to.
 * PrepareForCompilation and RemoveLifeCycleMethods each run it over a whole tree.
 * InitializeMembers then adds empty lifecycle overrides and an injected _Generator_ property, and
 * fills OnInitializedAsync with one assignment per eligible field or property, each taking a value
 * from _Generator_.Instantiate<T>(). Members are gathered from the component's symbol and its base
 * classes up to ComponentBase, filtered, and ordered so that those whose declarations mention
 * fewer other members come first.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using System.Collections.Generic;

namespace Radzen.Server;

public static class DesignTime
{
    /// <summary>
    /// Reduces a possibly qualified name to its rightmost simple part, so Parameter,
    /// Microsoft.AspNetCore.Components.Parameter and global::Parameter all yield Parameter.
    /// </summary>
    private static SimpleNameSyntax AsSimpleNameSyntax(this NameSyntax node)
    {
        return node as IdentifierNameSyntax ?? (node as QualifiedNameSyntax)?.Right ?? (node as AliasQualifiedNameSyntax).Name;
    }

    /// <summary>
    /// Runs the full rewriter, which removes lifecycle methods, Parameter and CascadingParameter
    /// attributes and single-line doc comments; the tree keeps its original parse options.
    /// </summary>
    public static SyntaxTree PrepareForCompilation(SyntaxTree tree)
    {
        var visitor = new CompilationPreparator();

        var root = tree.GetRoot();
        root = visitor.Visit(root);

        tree = tree.WithRootAndOptions(root, tree.Options);

        return tree;
    }

    /// <summary>
    /// Runs the same pass with removeLifeCycleOnly set, so attributes survive, while lifecycle
    /// methods and single-line doc comments are still removed.
    /// </summary>
    public static SyntaxTree RemoveLifeCycleMethods(SyntaxTree tree)
    {
        var visitor = new CompilationPreparator(true);
        var root = tree.GetRoot();
        root = visitor.Visit(root);
        tree = tree.WithRootAndOptions(root, tree.Options);

        return tree;
    }

    public static async Task<SyntaxTree> InitializeMembers(SyntaxTree syntaxTree, Compilation compilation)
    {
        var root = await syntaxTree.GetRootAsync();
        // Only the first class in document order is treated as the component; later or nested
        // classes are ignored, and a tree with no class throws from First.
        var component = root.DescendantNodes().OfType<ClassDeclarationSyntax>().First();

        component.TryGetNamespace(out var @namespace);
        var initializer = CreateComponentInitializer(component, compilation, @namespace);

        var modifiers = SyntaxFactory.TokenList(
            SyntaxFactory.ParseToken("protected"),
            SyntaxFactory.ParseToken("override")
            );

        // Each override is an empty stub, and the Task ones return Task.CompletedTask. All six
        // names are in LifecycleMethods, which CompilationPreparator strips, so running that pass
        // first leaves no clashing declarations; SetParametersAsync is stripped there but not
        // re-added here.
        var initializedMethod = CreateVoidMethod("OnInitialized", modifiers);

        // The initializer block replaces the stub body, so OnInitializedAsync assigns every
        // eligible member and then returns Task.CompletedTask.
        var initializedAsyncMethod = CreateTaskMethod("OnInitializedAsync", modifiers)
            .WithBody(
                SyntaxFactory.Block(initializer)
                ).NormalizeWhitespace();

        // The bool firstRender parameter matches the ComponentBase signature, so the override
        // keyword binds to the right base method.
        var afterRenderAsyncMethod = CreateTaskMethod("OnAfterRenderAsync", modifiers)
            .WithParameterList(
                SyntaxFactory.ParameterList(SyntaxFactory.SingletonSeparatedList(SyntaxFactory.Parameter(SyntaxFactory.Identifier("firstRender"))
                    .WithType(SyntaxFactory.PredefinedType(SyntaxFactory.Token(SyntaxKind.BoolKeyword)))))
            ).NormalizeWhitespace();

        var afterRenderMethod = CreateVoidMethod("OnAfterRender", modifiers)
            .WithParameterList(
                SyntaxFactory.ParameterList(SyntaxFactory.SingletonSeparatedList(SyntaxFactory.Parameter(SyntaxFactory.Identifier("firstRender"))
                    .WithType(SyntaxFactory.PredefinedType(SyntaxFactory.Token(SyntaxKind.BoolKeyword)))))
            ).NormalizeWhitespace();

        var paramsSetMethod = CreateVoidMethod("OnParametersSet", modifiers);

        var paramsSetAsyncMethod = CreateTaskMethod("OnParametersSetAsync", modifiers);

        // Declares [Inject] Radzen.Server.Generator _Generator_ { get; set; }, with the type fully
        // qualified; the generated assignments call Instantiate<T>() on it. Inject is written
        // unqualified and resolves through the component's own usings.
        var generator = SyntaxFactory.PropertyDeclaration(
            type: SyntaxFactory.QualifiedName(SyntaxFactory.QualifiedName(
                SyntaxFactory.IdentifierName("Radzen"),
                SyntaxFactory.IdentifierName("Server")),
                SyntaxFactory.IdentifierName("Generator")),
            identifier: SyntaxFactory.Identifier("_Generator_"))
            .WithAttributeLists(SyntaxFactory.SingletonList(SyntaxFactory.AttributeList(SyntaxFactory.SingletonSeparatedList(
                SyntaxFactory.Attribute(SyntaxFactory.IdentifierName("Inject"))))))
            .WithAccessorList(SyntaxFactory.AccessorList(SyntaxFactory.List(
                new[]
                {
                    SyntaxFactory.AccessorDeclaration(SyntaxKind.GetAccessorDeclaration).WithSemicolonToken (SyntaxFactory.Token(SyntaxKind.SemicolonToken)),
                    SyntaxFactory.AccessorDeclaration(SyntaxKind.SetAccessorDeclaration).WithSemicolonToken (SyntaxFactory.Token(SyntaxKind.SemicolonToken))
                })))
            ;


        // AddMembers returns a new node, so the original component reference is still needed to
        // locate the old node in root for ReplaceNode.
        var newComponent = component.AddMembers(
            initializedMethod,
            initializedAsyncMethod,
            afterRenderAsyncMethod,
            afterRenderMethod,
            paramsSetMethod,
            paramsSetAsyncMethod,
            generator
            );

        root = root.ReplaceNode(component, newComponent);
        // root.SyntaxTree is a fresh tree for the edited root, and WithRootAndOptions puts the
        // caller's parse options back on it.
        syntaxTree = root.SyntaxTree.WithRootAndOptions(root, syntaxTree.Options);

        return syntaxTree;
    }

    private static IEnumerable<IMemberSymbol> GetMembers(ClassDeclarationSyntax component, string @namespace, Compilation compilation)
    {
        var componentName = component.Identifier.ValueText;
        // Builds the lookup name from the namespace and the class identifier, e.g. App.Pages and
        // Counter give App.Pages.Counter.
        var fullComponentName = componentName.Contains('.') ? componentName : @namespace + "." + componentName;

        var type = compilation.FindSymbol(fullComponentName);

        // Private own members, protected members and parameter properties are all requested; base
        // classes contribute no private members.
        var members = GetOwnAndBaseMembers(type, true, true, true);

        // OrderBy is stable, so members with equal counts keep discovery order. Fields always
        // score zero and land ahead of any property whose declaration names other members. For
        // example, a property whose getter reads fields a and b scores 2 and is assigned after
        // both.
        return members.OrderBy(m => m.GetDependencyCount(members));
    }

    private static List<StatementSyntax> CreateComponentInitializer(ClassDeclarationSyntax component,
        Compilation compilation, string @namespace)
    {
        var statements = new List<StatementSyntax>();

        var members = GetMembers(component, @namespace, compilation);

        var componentType = compilation.GetTypeByMetadataName("Microsoft.AspNetCore.Components.ComponentBase");

        foreach (var member in members)
        {
            // Members whose type converts implicitly to ComponentBase, i.e. child components, get
            // no assignment. Every other member gets Member = _Generator_.Instantiate<T>(), with T
            // parsed from the symbol's display string.
            if (!compilation.ClassifyConversion(member.Type, componentType).IsImplicit)
            {
                var statement = SyntaxFactory.ExpressionStatement(
                    SyntaxFactory.AssignmentExpression(
                        SyntaxKind.SimpleAssignmentExpression,
                        SyntaxFactory.IdentifierName(member.Name),
                        SyntaxFactory.InvocationExpression(
                            SyntaxFactory.MemberAccessExpression(
                                SyntaxKind.SimpleMemberAccessExpression,
                                SyntaxFactory.IdentifierName("_Generator_"),
                                SyntaxFactory.GenericName(
                                        SyntaxFactory.Identifier("Instantiate"))
                                    .WithTypeArgumentList(
                                        SyntaxFactory.TypeArgumentList(
                                            SyntaxFactory.SingletonSeparatedList<TypeSyntax>(
                                                SyntaxFactory.ParseTypeName(member.Type.ToString(),0, null, true))))))));

                statements.Add(statement);
            }
        }

        // The block ends with a fully qualified return of Task.CompletedTask, as the body of a
        // Task-returning override must return a Task.
        var returnStatement = SyntaxFactory.ReturnStatement(
            SyntaxFactory.MemberAccessExpression(
                SyntaxKind.SimpleMemberAccessExpression,
                SyntaxFactory.MemberAccessExpression(
                    SyntaxKind.SimpleMemberAccessExpression,
                    SyntaxFactory.MemberAccessExpression(
                        SyntaxKind.SimpleMemberAccessExpression,
                        SyntaxFactory.MemberAccessExpression(
                            SyntaxKind.SimpleMemberAccessExpression,
                            SyntaxFactory.IdentifierName("System"),
                            SyntaxFactory.IdentifierName("Threading")),
                        SyntaxFactory.IdentifierName("Tasks")),
                    SyntaxFactory.IdentifierName("Task")),
                SyntaxFactory.IdentifierName("CompletedTask")));
        statements.Add(returnStatement);


        return statements;
    }

    private static MethodDeclarationSyntax CreateVoidMethod(string name, SyntaxTokenList modifiers)
    {
        // NormalizeWhitespace is needed because factory-built nodes carry no trivia and would
        // otherwise render as run-together tokens.
        return SyntaxNodeExtensions.NormalizeWhitespace(SyntaxFactory.MethodDeclaration(
            returnType: SyntaxFactory.PredefinedType(SyntaxFactory.Token(SyntaxKind.VoidKeyword)),
            identifier: name)
            .WithModifiers(modifiers)
            .WithBody(SyntaxFactory.Block()));
    }

    /// <summary>
    /// Same as CreateVoidMethod but returns System.Threading.Tasks.Task, with a body that only
    /// returns Task.CompletedTask until a caller replaces it through WithBody.
    /// </summary>
    private static MethodDeclarationSyntax CreateTaskMethod(string name, SyntaxTokenList modifiers)
    {
        return SyntaxNodeExtensions.NormalizeWhitespace(SyntaxFactory.MethodDeclaration(
            returnType: SyntaxFactory.ParseTypeName("System.Threading.Tasks.Task"),
            identifier: name)
            .WithModifiers(modifiers)
            .WithBody(SyntaxFactory.Block(
                SyntaxFactory.ParseStatement("return System.Threading.Tasks.Task.CompletedTask;"))));
    }

    private static IEnumerable<IMemberSymbol> GetOwnAndBaseMembers(
        INamedTypeSymbol type,
        bool includePrivate,
        bool includeProtected,
        bool includeParameters
    )
    {
        // A failed symbol lookup yields no members, so the initializer then holds only the return
        // statement.
        if (type == null)
            return Enumerable.Empty<IMemberSymbol>();

        // Keyed by member name, and the first entry wins. A derived-class member therefore hides a
        // base member with the same name, and only one member per name is kept.
        var members = new Dictionary<string, IMemberSymbol>();

        GetMembers(type, members, includePrivate, includeProtected, includeParameters);

        // Walks up the inheritance chain, stopping before a type named ComponentBase (matched by
        // simple name) or at a type with no base, so ComponentBase's own members are never
        // collected.
        while (type.BaseType != null && type.BaseType.Name != "ComponentBase")
        {
            // Base classes pass includePrivate as false, so their private members are never
            // gathered, whatever the caller asked for.
            GetMembers(type.BaseType, members, false, includeProtected, includeParameters);
            type = type.BaseType;
        }

        return members.Values;
    }

    private static void GetMembers(
        INamedTypeSymbol type,
        IDictionary<string, IMemberSymbol> members,
        bool includePrivate,
        bool includeProtected,
        bool includeParameters
    )
    {
        foreach (var symbol in type.GetMembers())
        {
            // Accessibility is checked first for every member kind; methods and events pass this
            // check, but neither branch below adds them.
            if (!IsAccessible(symbol.DeclaredAccessibility, includePrivate, includeProtected))
                continue;

            if (symbol is IPropertySymbol property)
            {
                var propValid = IsPropertyValid(
                    property,
                    includePrivate,
                    includeProtected,
                    includeParameters
                );

                if (propValid && !members.ContainsKey(property.Name))
                {
                    members.Add(property.Name, new PropertySymbol(property));
                }
            }

            if (symbol is IFieldSymbol field && IsFieldValid(field) && !members.ContainsKey(field.Name))
            {
                members.Add(field.Name, new FieldSymbol(field));
            }
        }
    }

    /// <summary>
    /// Only exact Private, Protected and Public are recognised; internal, protected internal and
    /// private protected always return false, whatever the flags.
    /// </summary>
    private static bool IsAccessible(
        Accessibility accessibility,
        bool includePrivate,
        bool includeProtected
    )
    {
        if (accessibility == Accessibility.Private)
            return includePrivate;

        if (accessibility == Accessibility.Protected)
            return includeProtected;

        return accessibility == Accessibility.Public;
    }

    private static bool IsPropertyValid(
        IPropertySymbol property,
        bool includePrivate,
        bool includeProtected,
        bool includeParameters
    )
    {
        // IsReadOnly means there is no setter, so get-only properties are dropped; this also makes
        // SetMethod non-null for the next check.
        if (property.IsStatic || property.IsReadOnly)
            return false;

        // The setter is checked apart from the property, so public int X { get; private set; }
        // passes only when private members are included.
        if (!IsAccessible(property.SetMethod.DeclaredAccessibility, includePrivate, includeProtected))
            return false;

        if (!IsTypeValid(property.Type))
            return false;

        ImmutableArray<AttributeData> attributes = property.GetAttributes();

        // Injected services are skipped; matching uses the attribute class's simple name, not its
        // namespace.
        if (attributes.Any(attribute => attribute.AttributeClass.Name == "InjectAttribute"))
            return false;

        // When parameters are excluded the method returns here. The initializer check below
        // therefore runs only when includeParameters is true, as it is for every call from
        // GetOwnAndBaseMembers.
        if (!includeParameters)
        {
            var hasParameterAttribute = attributes.Any(
                attribute => attribute.AttributeClass.Name == "ParameterAttribute" ||
                attribute.AttributeClass.Name == "CascadingParameterAttribute"
            );

            return !hasParameterAttribute;
        }

        // Properties with an initializer such as = new(); already hold a value and are not
        // overwritten.
        if (property.DeclaringSyntaxReferences.Any(IsInitialized))
            return false;

        return true;
    }

    private static bool IsAutoProperty(IPropertySymbol propertySymbol)
    {
        return propertySymbol.ContainingType.GetMembers()
            .OfType<IFieldSymbol>()
            .Any(field => SymbolEqualityComparer.Default.Equals(field.AssociatedSymbol, propertySymbol));
    }

    private static bool IsTypeValid(ITypeSymbol type)
    {
        // Rejects abstract classes, delegates and enums; interfaces are abstract too but are let
        // through explicitly.
        if ((type.IsAbstract && type.TypeKind != TypeKind.Interface) ||
             type.TypeKind == TypeKind.Delegate ||
             type.TypeKind == TypeKind.Enum)
            return false;

        // A class qualifies only if it has at least one public instance constructor, while
        // structs, interfaces and other kinds pass.
        if (type.TypeKind == TypeKind.Class &&
            type is INamedTypeSymbol namedType)
        {
            return namedType.InstanceConstructors.Any(
                constructor => constructor.DeclaredAccessibility == Accessibility.Public
            );
        }

        return true;
    }

    private static bool IsInitialized(SyntaxReference reference)
    {
        // Fields are declared by a VariableDeclaratorSyntax, as in int x = 5;, and properties by a
        // PropertyDeclarationSyntax. Any other declaring syntax counts as uninitialized.
        if (reference.GetSyntax() is VariableDeclaratorSyntax variableSyntax)
        {
            return variableSyntax.Initializer != null;
        }

        if (reference.GetSyntax() is PropertyDeclarationSyntax propertySyntax)
        {
            return propertySyntax.Initializer != null;
        }

        return false;
    }

    private static bool IsFieldValid(IFieldSymbol field)
    {
        if (field.IsStatic || field.IsReadOnly || field.IsConst)
            return false;

        if (!IsTypeValid(field.Type))
            return false;

        if (field.DeclaringSyntaxReferences.Any(IsInitialized))
            return false;

        // Compiler-generated fields such as auto-property backing fields cannot be referenced by
        // name, so this drops them while the property itself is still considered.
        return field.CanBeReferencedByName;
    }

    /// <summary>
    /// Adapts a property symbol to IMemberSymbol; its dependency count drives the assignment order.
    /// </summary>
    private class PropertySymbol : IMemberSymbol
    {
        private readonly IPropertySymbol symbol;

        public PropertySymbol(IPropertySymbol symbol) => this.symbol = symbol;

        public string Name => symbol.Name;

        public ITypeSymbol Type => symbol.Type;

        /// <summary>
        /// Counts the distinct member names that appear as identifiers anywhere in a declaration,
        /// including accessor bodies and initializers, and sums over all declarations. For int
        /// Total { get =&gt; a + b; set =&gt; a = value; } with members a and b, the count is 2,
        /// since a is counted once.
        /// </summary>
        public int GetDependencyCount(IEnumerable<IMemberSymbol> members)
        {
            var dependencyCount = 0;

            foreach (var reference in symbol.DeclaringSyntaxReferences)
            {
                var referencedMembers = reference.GetSyntax()
                    .DescendantNodes()
                    .OfType<IdentifierNameSyntax>()
                    .Where(identifier => members.Any(member => member.Name == identifier.Identifier.ValueText))
                    .Select(identifier => identifier.Identifier.ValueText).Distinct();

                dependencyCount += referencedMembers.Count();
            }

            return dependencyCount;
        }
    }

    private class FieldSymbol : IMemberSymbol
    {
        private readonly IFieldSymbol symbol;

        public FieldSymbol(IFieldSymbol symbol) => this.symbol = symbol;

        public string Name => symbol.Name;

        public ITypeSymbol Type => symbol.Type;

        /// <summary>
        /// Fields are never scored, so they sort ahead of properties that reference other members.
        /// </summary>
        public int GetDependencyCount(IEnumerable<IMemberSymbol> members) => 0;
    }

    /// <summary>
    /// Common view over fields and properties, used for filtering, deduplication by name and
    /// ordering.
    /// </summary>
    private interface IMemberSymbol
    {
        string Name { get; }
        ITypeSymbol Type { get; }
        int GetDependencyCount(IEnumerable<IMemberSymbol> members);
    }

    /// <summary>
    /// Syntax rewriter shared by PrepareForCompilation and RemoveLifeCycleMethods; returning null
    /// from a visit removes that node from its parent.
    /// </summary>
    public class CompilationPreparator : CSharpSyntaxRewriter
    {
        /// <summary>
        /// Matched against the attribute's simple name, so [Parameter] is removed but
        /// [ParameterAttribute] is not.
        /// </summary>
        private static readonly ISet<string> AttributesToRemove = new HashSet<string>
        {
            "Parameter",
            "CascadingParameter"
        };

        public static readonly ISet<string> LifecycleMethods = new HashSet<string>
        {
            "OnAfterRender",
            "OnAfterRenderAsync",
            "OnInitialized",
            "OnInitializedAsync",
            "OnParametersSet",
            "SetParametersAsync",
            "OnParametersSetAsync",
        };

        private readonly bool removeLifeCycleOnly;

        /// <summary>
        /// base(true) makes the rewriter descend into structured trivia such as documentation
        /// comments.
        /// </summary>
        public CompilationPreparator(bool removeLifeCycleOnly = false) : base(true)
        {
            this.removeLifeCycleOnly = removeLifeCycleOnly;
        }

        public override SyntaxNode VisitAttribute(AttributeSyntax node)
        {
            if (!removeLifeCycleOnly)
            {
                if (AttributesToRemove.Contains(node.Name.AsSimpleNameSyntax().Identifier.ValueText))
                {
                    return null;
                }
            }
            return node;
        }

        public override SyntaxTrivia VisitTrivia(SyntaxTrivia trivia)
        {
            if (trivia.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia))
            {
                return default(SyntaxTrivia);
            }

            return trivia;
        }

        public override SyntaxNode VisitMethodDeclaration(MethodDeclarationSyntax node)
        {
            // Matches by name alone, in any class in the tree, whatever the signature or overload;
            // other methods go through the base call so their contents are still visited.
            if (LifecycleMethods.Contains(node.Identifier.ValueText))
            {
                return null;
            }

            return base.VisitMethodDeclaration(node);
        }
    }
}
