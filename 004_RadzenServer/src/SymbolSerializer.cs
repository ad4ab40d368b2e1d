/*
 * Produces completion and binding data for a Roslyn semantic model. The public `TraverseSymbols`
 * overload flattens locals, parameters, properties, fields and methods into `Design.SymbolData`
 * records. It keeps only those whose type passes a caller-supplied predicate, and gives each
 * supported non-method symbol one level of member children. The private overload decides where and
 * in which container to look, either walking a dotted token or listing everything in scope at an
 * offset. `GetSymbolsAsync` drives it over a class's declarations. `GetCollectionSymbolsAsync`
 * applies it to services registered in startup code to find collection-returning methods, and
 * `GetCandidates` suggests variable names from an inferred type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Editing;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.DependencyInjection;

namespace Radzen.Server
{
    public static class SymbolSerializer
    {
        /// <summary>
        /// Returns false for bool, int, long, decimal, double, float and string, so their members
        /// (Length, CompareTo and so on) are never offered as children; every other type, including
        /// arrays and user classes, is expanded.
        /// </summary>
        private static bool ShouldSerializeChildren(ITypeSymbol type)
        {
            switch (type.SpecialType)
            {
                case SpecialType.System_Boolean:
                case SpecialType.System_Int32:
                case SpecialType.System_Int64:
                case SpecialType.System_Decimal:
                case SpecialType.System_Double:
                case SpecialType.System_Single:
                case SpecialType.System_String:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Converts each looked-up symbol into a `SymbolData` and adds it to `result`, whose
        /// comparer drops duplicates. When `traverse` is true, a supported non-method symbol of a
        /// non-primitive type gets its type's members as children via one recursive call made with
        /// `traverse` false. That inner call never looks anything up, so expansion stops after one
        /// level.
        /// </summary>
        public static void TraverseSymbols(SemanticModel model, IEnumerable<ISymbol> symbols, Func<ITypeSymbol, bool> hasImplicitConversion, HashSet<Design.SymbolData> result, bool traverse)
        {
            foreach (var s in symbols)
            {
                // Skips members declared on a type named Object, such as ToString, Equals and
                // GetHashCode, which every lookup on a class would otherwise return.
                if (s.ContainingType?.Name == "Object")
                {
                    continue;
                }

                // Stays an UnsupportedSymbol when the symbol is not one of the five handled kinds
                // or its type fails `hasImplicitConversion`, and such symbols are filtered out
                // after the switch.
                Design.SymbolData symbol = new Design.UnsupportedSymbol();

                if (!result.Contains(symbol))
                {
                    switch (s)
                    {
                        case ILocalSymbol localSymbol:
                            {
                                if (hasImplicitConversion(localSymbol.Type))
                                {
                                    var children = new HashSet<Design.SymbolData>(new Design.SymbolDataEqualityComparer());

                                    if (traverse && ShouldSerializeChildren(localSymbol.Type))
                                    {
                                        // Position 0 is used for member lookup inside the symbol's
                                        // type, so the result does not depend on the cursor
                                        // position.
                                        var typeSymbols = model.LookupSymbols(0, localSymbol.Type);

                                        TraverseSymbols(model, typeSymbols,
                                            hasImplicitConversion, children,
                                            false);
                                    }

                                    // At the top level (`traverse` true), Children is always a
                                    // set, possibly empty. In the nested call children stays empty
                                    // and `traverse` is false, so nested entries get null. For
                                    // example, a local `order` of type Order yields Children
                                    // containing Order's members, each with Children null.
                                    symbol = new Design.VariableSymbol()
                                    {
                                        Name = localSymbol.Name,
                                        Children = children.Any() || traverse ? children : null,
                                        Type = localSymbol.Type.ToString()
                                    };
                                }

                                break;
                            }
                        case IParameterSymbol parameterSymbol:
                            {
                                if (hasImplicitConversion(parameterSymbol.Type))
                                {
                                    var children = new HashSet<Design.SymbolData>(new Design.SymbolDataEqualityComparer());

                                    if (traverse && ShouldSerializeChildren(parameterSymbol.Type))
                                    {
                                        var typeSymbols = model.LookupSymbols(0, parameterSymbol.Type);

                                        TraverseSymbols(model, typeSymbols,
                                            hasImplicitConversion, children,
                                            false);
                                    }

                                    symbol = new Design.ParameterSymbol()
                                    {
                                        Name = parameterSymbol.Name,
                                        Children = children.Any() || traverse ? children : null,
                                        Type = parameterSymbol.Type.ToString()
                                    };
                                }

                                break;
                            }
                        case IPropertySymbol propertySymbol:
                            {
                                if (hasImplicitConversion(propertySymbol.Type))
                                {
                                    // Marks properties carrying an attribute whose class is named
                                    // InjectAttribute, matched by simple name only and not by
                                    // namespace.
                                    var injected = propertySymbol.GetAttributes().Any(attribute => attribute.AttributeClass.Name == "InjectAttribute");

                                    var children = new HashSet<Design.SymbolData>(new Design.SymbolDataEqualityComparer());

                                    if (traverse && ShouldSerializeChildren(propertySymbol.Type))
                                    {
                                        var typeSymbols = model.LookupSymbols(0, propertySymbol.Type);

                                        TraverseSymbols(model, typeSymbols,
                                            hasImplicitConversion, children,
                                            false);
                                    }

                                    symbol = new Design.PropertySymbol()
                                    {
                                        Name = propertySymbol.Name,
                                        Children = children.Any() || traverse ? children : null,
                                        Type = propertySymbol.Type.ToString(),
                                        Injected = injected
                                    };
                                }

                                break;
                            }
                        case IFieldSymbol fieldSymbol:
                            {
                                if (hasImplicitConversion(fieldSymbol.Type))
                                {
                                    var children = new HashSet<Design.SymbolData>(new Design.SymbolDataEqualityComparer());

                                    if (traverse && ShouldSerializeChildren(fieldSymbol.Type))
                                    {
                                        var typeSymbols = model.LookupSymbols(0, fieldSymbol.Type);

                                        TraverseSymbols(model, typeSymbols,
                                            hasImplicitConversion, children,
                                            false);
                                    }

                                    symbol = new Design.FieldSymbol()
                                    {
                                        Name = fieldSymbol.Name,
                                        Children = children.Any() || traverse ? children : null,
                                        Type = fieldSymbol.Type.ToString()
                                    };
                                }

                                break;
                            }
                        // Methods are filtered on their return type, not on parameter types, and
                        // get no children; their signature is flattened into type parameters and
                        // parameters instead.
                        case IMethodSymbol methodSymbol:
                            {
                                if (hasImplicitConversion(methodSymbol.ReturnType))
                                {
                                    symbol = new Design.MethodSymbol()
                                    {
                                        Name = methodSymbol.Name,
                                        Result = methodSymbol.ReturnType.ToString(),
                                        TypeParameters = methodSymbol.TypeParameters.Select(parameter => new Design.TypeParameterSymbol { Name = parameter.Name }).ToList(),
                                        Parameters = methodSymbol.Parameters.Select(parameter => new Design.ParameterSymbol()
                                        {
                                            Name = parameter.Name,
                                            Optional = parameter.HasExplicitDefaultValue,
                                            Type = parameter.Type.ToString()
                                        }).ToList()
                                    };
                                }

                                break;
                            }
                    }

                    if (symbol.Kind != Design.SymbolKind.Unsupported)
                    {
                        // Stores the enum name, for example "Public" or "Private".
                        symbol.Accessibility = s.DeclaredAccessibility.ToString();

                        // Drops any symbol whose name begins with one of the design-time helper
                        // prefixes, so those helpers never appear in the output.
                        if (!CompletionProviderService.DesignTimeHelpers.Any(symbol.Name.StartsWith))
                        {
                            result.Add(symbol);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Resolves where to list symbols. With no token it lists everything visible at `offset`,
        /// or the members of `typeSymbol` when `restrict` is set. With a dotted token such as
        /// "order.Customer" it walks each segment to a type and then lists that type's members.
        /// `restrict` false means the first segment is looked up in scope (locals, parameters,
        /// members) rather than inside `typeSymbol`.
        /// </summary>
        private static void TraverseSymbols(SemanticModel model, ITypeSymbol typeSymbol, int offset, string token, Func<ITypeSymbol, bool> hasImplicitConversion, HashSet<Design.SymbolData> result, bool restrict)
        {
            if (token != null)
            {
                if (!restrict)
                {
                    typeSymbol = null;
                }

                // Each segment is looked up inside the type found for the previous one, and only
                // the first match is used. A segment that is not found, or that resolves to a
                // method or another kind, leaves `typeSymbol` unchanged, so the walk continues
                // from the last resolved type.
                foreach (var part in token.Split("."))
                {
                    var symbols = model.LookupSymbols(offset, typeSymbol, part);

                    if (symbols.Length > 0)
                    {
                        switch (symbols[0])
                        {
                            case IPropertySymbol symbol:
                                {
                                    typeSymbol = symbol.Type;

                                    break;
                                }
                            case IFieldSymbol symbol:
                                {
                                    typeSymbol = symbol.Type;

                                    break;
                                }
                            case IParameterSymbol symbol:
                                {
                                    typeSymbol = symbol.Type;

                                    break;
                                }
                            case ILocalSymbol symbol:
                                {
                                    typeSymbol = symbol.Type;

                                    break;
                                }
                        }
                    }
                }

                // Nothing is added when the token resolves to a primitive type from
                // `ShouldSerializeChildren`, or when `restrict` was false and no segment resolved
                // at all.
                if (typeSymbol != null && ShouldSerializeChildren(typeSymbol))
                {
                    var symbols = model.LookupSymbols(offset, typeSymbol);

                    TraverseSymbols(model, symbols, hasImplicitConversion, result, true);
                }
            }
            else
            {
                var symbols = model.LookupSymbols(offset, restrict ? typeSymbol : null);

                TraverseSymbols(model, symbols, hasImplicitConversion, result, true);
            }
        }

        /// <summary>
        /// Maps each service type registered in startup code to its methods that return a
        /// collection, keyed by the type's display string. Every returned method is tagged as a
        /// Collection service.
        /// </summary>
        public static async Task<IDictionary<string, IEnumerable<Design.MethodSymbol>>> GetCollectionSymbolsAsync(CSharpCompilation compilation)
        {
            var serviceMethods = new string[] { "AddScoped", "AddSingleton", "AddTransient" };

            var startup = compilation.FindStartup();

            var enumerable = compilation.GetSpecialType(SpecialType.System_Collections_IEnumerable);

            // Null when the Radzen assembly is not referenced. The OData check is then skipped, and
            // only the IEnumerable test decides.
            var odata = compilation.GetTypeByMetadataName("Radzen.ODataServiceResult`1");

            var model = compilation.GetSemanticModel(startup);

            var root = await startup.GetRootAsync();

            // Finds calls written as member access named AddScoped, AddSingleton or AddTransient,
            // keeps those that bind to generic methods, and takes the first type argument. For
            // `services.AddScoped<IMyService, MyService>()` that is IMyService; non-generic
            // overloads are ignored.
            var serviceTypes = root.DescendantNodes().OfType<MemberAccessExpressionSyntax>().Where(node => serviceMethods.Contains(node.Name.Identifier.ValueText)).ToList().ConvertAll(node => model.GetSymbolInfo(node).Symbol).OfType<IMethodSymbol>().Where(symbol => symbol.IsGenericMethod).Select(symbol => symbol.TypeArguments[0]).ToList();

            var result = new Dictionary<string, IEnumerable<Design.MethodSymbol>>();

            foreach (var serviceType in serviceTypes)
            {
                var members = new HashSet<Design.SymbolData>(new Design.SymbolDataEqualityComparer());

                // Offset 0 with `restrict` true lists the service type's members at the top of the
                // startup tree. Only the method entries are used below.
                TraverseSymbols(model, serviceType, 0, null, type =>
                {
                    // The predicate unwraps one Task<T> or ValueTask<T> level, then requires a
                    // named type with exactly one type argument that converts implicitly to
                    // IEnumerable or, when available, to ODataServiceResult<T>.
                    // Task<IQueryable<Order>> passes, while Task<int>, non-generic Task and arrays
                    // such as Order[] all return false.
                    var target = type as INamedTypeSymbol;

                    if (type.Name == "Task" || type.Name == "ValueTask")
                    {
                        if (target.TypeArguments.Length == 1)
                        {
                            target = target.TypeArguments[0] as INamedTypeSymbol;
                        }
                    }

                    if (target == null || target.TypeArguments.Length != 1)
                    {
                        return false;
                    }

                    // The OData test compares generic definitions, so any ODataServiceResult<X>
                    // matches regardless of X.
                    return compilation.ClassifyConversion(target, enumerable).IsImplicit || (odata != null && compilation.ClassifyConversion(target.OriginalDefinition, odata).IsImplicit);
                }, members, true);

                var methods = members.OfType<Design.MethodSymbol>().ToList();

                // Services with no qualifying methods get no entry. A type registered twice
                // overwrites its earlier entry with an equal list.
                if (methods.Any())
                {
                    foreach (var method in methods)
                    {
                        method.ServiceType = Design.ServiceType.Collection;
                    }

                    result[serviceType.ToString()] = methods;
                }
            }

            return result;
        }

        public static async Task<IList<Design.SymbolData>> GetSymbolsAsync(CSharpCompilation project, CSharpCompilation source, string defaultNamespace, string @class, string token = null, string targetType = null, string fileName = null, int offset = 0)
        {
            var classes = await Analyzer.GetClassDeclarationsAsync(project, source, @class);

            var result = new HashSet<Design.SymbolData>(new Design.SymbolDataEqualityComparer());

            Func<ITypeSymbol, bool> hasImplicitConversion = new Func<ITypeSymbol, bool>(_ => true);

            if (targetType != null)
            {
                // Both compilations are passed by ref, and the conversion lambda below captures
                // `source` as it stands after this call.
                var target = MemberSerializer.ResolveTargetType(ref source, ref project, defaultNamespace, targetType);

                if (target != null)
                {
                    hasImplicitConversion = new Func<ITypeSymbol, bool>(destination => source.ClassifyConversion(destination, target).IsImplicit);
                }
            }

            foreach (var (compilation, classDeclaration) in classes)
            {
                var model = compilation.GetSemanticModel(classDeclaration.SyntaxTree);

                var typeSymbol = model.GetDeclaredSymbol(classDeclaration);

                // Cursor-based lookup only runs for the declaration in the edited file and only
                // when a positive offset was given. It uses `restrict` false, so locals and
                // parameters in scope at the cursor are included.
                if (classDeclaration.SyntaxTree.FilePath == fileName && offset > 0)
                {
                    // A token means member completion after a dot. Results from earlier
                    // declarations are discarded and the answer returns immediately, without
                    // adding class-level members.
                    if (token != null)
                    {
                        result.Clear();
                    }

                    TraverseSymbols(model, typeSymbol, offset, token, hasImplicitConversion, result, false);

                    if (token != null)
                    {
                        return result.OrderBy(s => s.Name).ToList();
                    }
                }

                // Without an early return, every declaration also contributes the class's members
                // as seen at its opening brace, so partial classes spread over several files are
                // merged into one set.
                TraverseSymbols(model, typeSymbol, classDeclaration.OpenBraceToken.SpanStart, token, hasImplicitConversion, result, true);
            }

            return result.OrderBy(s => s.Name).ToList();
        }

        /// <summary>
        /// Suggests variable names for a value of the type described by `type`. A name derived from
        /// the inferred type comes first when inference succeeds, followed by camel-cased `name`
        /// and that name with a Result suffix. As an iterator, none of this work, including
        /// building the service provider, runs until the sequence is enumerated.
        /// </summary>
        public static IEnumerable<string> GetCandidates(CSharpCompilation compilation, SyntaxTree tree, string name, string type)
        {
            // Builds an Entity Framework design-time service container solely to obtain its
            // IPluralizer. The scaffolder registrations are part of the same container setup.
            var services = new ServiceCollection().AddEntityFrameworkDesignTimeServices()
                .AddSingleton<Microsoft.EntityFrameworkCore.Scaffolding.IReverseEngineerScaffolder, Microsoft.EntityFrameworkCore.Scaffolding.Internal.ReverseEngineerScaffolder>()
                .AddSingleton<Microsoft.EntityFrameworkCore.Scaffolding.IScaffoldingModelFactory, Microsoft.EntityFrameworkCore.Scaffolding.Internal.RelationalScaffoldingModelFactory>()
                .BuildServiceProvider();

            var pluralizer = services.GetService<IPluralizer>();

            var serviceType = Analyzer.InferType(compilation, tree, type);

            if (serviceType != null)
            {
                bool isCollection = false;

                if (serviceType is INamedTypeSymbol namedType)
                {
                    // Unwraps one Task or ValueTask level. Then any named type with exactly one
                    // type argument is treated as a collection of that argument, so
                    // Task<List<Order>> ends as Order with `isCollection` true.
                    if (serviceType.Name == "Task" || serviceType.Name == "ValueTask")
                    {
                        if (namedType.TypeArguments.Length == 1)
                        {
                            serviceType = namedType.TypeArguments[0];
                        }
                    }

                    if (serviceType is INamedTypeSymbol collectionNamedType)
                    {
                        if (collectionNamedType.TypeArguments.Length == 1)
                        {
                            serviceType = collectionNamedType.TypeArguments[0];

                            isCollection = true;
                        }
                    }
                }

                // Arrays are unwrapped to their element type and treated as collections too. An
                // element type of Order is pluralized and then camel-cased, while a single Order
                // is only camel-cased.
                if (serviceType is IArrayTypeSymbol arrayType)
                {
                    serviceType = arrayType.ElementType;

                    isCollection = true;
                }

                if (serviceType != null)
                {
                    if (isCollection)
                    {
                        yield return pluralizer.Pluralize(serviceType.Name).ToCamelCase();
                    }
                    else
                    {
                        yield return serviceType.Name.ToCamelCase();
                    }
                }
            }

            // These two names are always yielded, even when type inference returned null.
            var camelName = name.ToCamelCase();

            yield return camelName;
            yield return camelName + "Result";
        }
    }
}
